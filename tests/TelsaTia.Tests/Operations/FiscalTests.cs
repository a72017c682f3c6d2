/*
 * Tests e-invoice submission to MyInvois through an in-process stub on a loopback port. Two
 * completed sales are captured into the fiscal outbox and delivered. The stub accepts the sale
 * without a buyer and rejects the one whose buyer TIN is invalid, and the rejection reason is
 * kept. A third sale left in Submitting, as a stopped run would leave it, ends Accepted after its
 * claim lapses.
 */
using Microsoft.EntityFrameworkCore;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Fiscal;
using TelsaTia.Application.Fiscal.MyInvois;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Fiscal;
using TelsaTia.Domain.Sales;
using TelsaTia.Stubs.MyInvois;

namespace TelsaTia.Tests.Operations;

public class FiscalTests
{
    [Fact]
    public async Task A_sale_is_submitted_to_MyInvois_and_its_status_read_back_and_a_rejected_one_keeps_its_reason()
    {
        await using var stub = MyInvoisStub.Build([]);
        // Port 0 lets the stub bind any free port. Urls.First() is read after StartAsync to build
        // the API address in the config.
        stub.Urls.Add("http://127.0.0.1:0");
        await stub.StartAsync();
        await using var h = await OpsHost.StartAsync(HostRole.Cloud);

        var config = new MyInvoisConfig
        {
            ApiUrl = stub.Urls.First(), ClientId = "client", Brn = "202001000001", Msic = "47190",
            AddressLine1 = "1 Jalan Ops", PostalCode = "50000", City = "Kuala Lumpur", StateCode = "14", Phone = "+60312345678",
        }.ToJson();
        // Turns fiscal submission on in Live mode with the MyInvois provider code, the JSON config
        // built above, and a client secret.
        await h.RunAsync<FiscalService>(f => f.SaveSettingsAsync(new FiscalSettingsEdit(true, "Dev", "C12345678901", "", FiscalMode.Live,
            "", 24, 0, "", MyInvoisProvider.Code, config, "secret")));

        var buyer = new Customer { Name = "Bad TIN Sdn Bhd", TaxNo = "X-1", Address = "2 Jalan Buyer" };
        await h.RunAsync<IAppDbContext>(async db =>
        {
            db.Customers.Add(buyer);
            // INV-1 has no customer. INV-2 carries the buyer with TaxNo 'X-1', the value the
            // rejection message quotes.
            foreach (var (no, customer) in new[] { ("INV-1", (Guid?)null), ("INV-2", buyer.Id) })
            {
                var sale = new Sale { BranchId = h.Branch.Id, DocumentNo = no, TerminalId = Guid.NewGuid(), CustomerId = customer,
                    OccurredAtUtc = h.Clock.UtcNow.AddSeconds(1) };
                // Two Tea at 5 come to 10, which the single cash payment of 10 covers before
                // Complete.
                sale.AddLine(Guid.NewGuid(), null, "Tea", 2, 5m, 0, 0, 1m);
                sale.AddPayment(PaymentMethod.Cash, 10m);
                sale.Complete(false);
                db.Sales.Add(sale);
            }
            await db.SaveChangesAsync();
        });

        // Capture turns both completed sales into outbox rows.
        Assert.Equal(2, await h.RunAsync<FiscalService, int>(f => f.CaptureAsync()));
        await h.RunAsync<FiscalService>(f => f.DeliverAsync());
        // The result of the first pass is not checked. The clock then moves two minutes so that a
        // second pass is due, and that pass reports 1.
        h.Clock.UtcNow = h.Clock.UtcNow.AddMinutes(2);
        Assert.Equal(1, await h.RunAsync<FiscalService, int>(f => f.DeliverAsync()));

        var rows = await h.RunAsync<FiscalService, IReadOnlyList<FiscalRow>>(f => f.ListAsync(null));
        var ok = rows.Single(r => r.InvoiceNo == "INV-1");
        Assert.Equal(FiscalStatus.Accepted, ok.Status);
        // The accepted row carries the validation link returned by the stub.
        Assert.Contains("/share/LONG", ok.ValidationUrl);
        var bad = rows.Single(r => r.InvoiceNo == "INV-2");
        Assert.Equal(FiscalStatus.Rejected, bad.Status);
        Assert.Contains("Buyer TIN 'X-1' is not a valid TIN", bad.LastError);
        var dash = await h.RunAsync<FiscalService, FiscalDashboard>(f => f.DashboardAsync());
        // The dashboard counts the accepted row as sent and the rejected row as needing attention.
        Assert.Equal((1, 1), (dash.Sent, dash.NeedsAttention));

        // A run that stopped while submitting INV-3 left it claimed; once the claim runs out the
        // next runs ask after it and send it.
        await h.RunAsync<IAppDbContext>(async db =>
        {
            // INV-3 is the only sale not yet captured, so the next capture returns 1.
            var sale = new Sale { BranchId = h.Branch.Id, DocumentNo = "INV-3", TerminalId = Guid.NewGuid(), OccurredAtUtc = h.Clock.UtcNow };
            sale.AddLine(Guid.NewGuid(), null, "Tea", 1, 5m, 0, 0, 1m);
            sale.AddPayment(PaymentMethod.Cash, 5m);
            sale.Complete(false);
            db.Sales.Add(sale);
            await db.SaveChangesAsync();
        });
        Assert.Equal(1, await h.RunAsync<FiscalService, int>(f => f.CaptureAsync()));
        await h.RunAsync<IAppDbContext>(async db =>
        {
            // Forces the state a stopped run leaves behind: Submitting, one attempt spent, and a
            // claim that ends 30 seconds from now.
            var claimed = await db.FiscalOutbox.SingleAsync(f => f.InvoiceNo == "INV-3");
            (claimed.Status, claimed.Attempts, claimed.NextAttemptUtc) = (FiscalStatus.Submitting, 1, h.Clock.UtcNow.AddSeconds(30));
            await db.SaveChangesAsync();
        });
        // Each of the three passes runs 15 minutes after the last, so all of them fall well after
        // the claim's 30 seconds.
        for (var i = 0; i < 3; i++)
        {
            h.Clock.UtcNow = h.Clock.UtcNow.AddMinutes(15);
            await h.RunAsync<FiscalService>(f => f.DeliverAsync());
        }
        Assert.Equal(FiscalStatus.Accepted, (await h.RunAsync<FiscalService, IReadOnlyList<FiscalRow>>(f => f.ListAsync(null))).Single(r => r.InvoiceNo == "INV-3").Status);
    }
}
