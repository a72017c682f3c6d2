using Microsoft.EntityFrameworkCore;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Sales;
using TelsaTia.Contracts;
using TelsaTia.Domain.Sales;
using TelsaTia.Infrastructure.Persistence;
using TelsaTia.Tests.Inventory;

namespace TelsaTia.Tests.Sales;

public class SalesDocumentTests
{
    [Fact]
    public async Task A_credit_invoice_moves_stock_and_is_owed_until_the_customer_pays_and_a_quotation_converts_to_an_invoice()
    {
        var (cloud, main, tea) = await StockTests.ShopWithTeaAsync();
        await using var _ = cloud;
        var customer = await cloud.Get<CustomerService>().QuickAddAsync(new QuickCustomerRequest("Dina", "0771234567", "dina@mail.test"));
        var invoices = cloud.Get<InvoiceService>();
        // The back office sells through the owner's browser till, in a shift of its own.
        cloud.Context.TerminalId = (await cloud.Get<TerminalService>().EnsureBrowserTerminalAsync(cloud.Context.UserId!.Value, main)).Id;
        await cloud.Get<ShiftService>().OpenAsync(0);

        await Assert.ThrowsAsync<AppException>(() => invoices.CreateAsync(new InvoiceRequest(main, null, [new InvoiceLineInput(tea, 1, null, 0)], PaymentMethod.Credit)));
        var invoice = await invoices.CreateAsync(new InvoiceRequest(main, customer.Id, [new InvoiceLineInput(tea, 2, null, 0)], PaymentMethod.Credit));
        Assert.Equal(7.00m, invoice.GrandTotal);
        Assert.Equal(8, await StockTests.OnHandAsync(cloud, main, tea));
        var receivables = cloud.Get<ReceivablesService>();
        Assert.Equal(7.00m, await receivables.BalanceAsync(customer.Id));

        await receivables.ReceivePaymentAsync(new ReceiptRequest(customer.Id, main, cloud.Clock.Today, PaymentMethod.Cash, 7, null, null, true, null));
        Assert.Equal(0, await receivables.BalanceAsync(customer.Id));
        Assert.Equal(0, await receivables.InvoiceOutstandingAsync(customer.Id, invoice.SaleId));

        var quotations = cloud.Get<QuotationService>();
        var quote = await quotations.SaveAsync(new QuotationRequest(null, main, customer.Id, cloud.Clock.Today.AddDays(7), null, [new QuotationLineInput(tea, 3, 3.00m, 0)]));
        var sale = await quotations.ConvertAsync(quote, new ConvertQuotationRequest(PaymentMethod.Cash));
        Assert.Equal(9.00m, sale.GrandTotal);
        Assert.Equal(5, await StockTests.OnHandAsync(cloud, main, tea));
        await Assert.ThrowsAsync<AppException>(() => quotations.ConvertAsync(quote, new ConvertQuotationRequest(PaymentMethod.Cash)));
    }
}
