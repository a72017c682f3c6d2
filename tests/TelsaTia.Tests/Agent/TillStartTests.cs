/*
 * Starts a bare test till and checks two things: a fresh, unactivated till sends pages to Setup
 * and says it is not activated, and an activated till passes a receipt posted to /hw/receipt on to
 * a network printer. The printer is a local TestPrinter listening on a loopback port, and the test
 * waits for the bytes of its first job.
 */
using System.Net;
using System.Net.Http.Json;
using TelsaTia.Agent.Hardware;
using TelsaTia.Contracts;

namespace TelsaTia.Tests.Agent;

public class TillStartTests
{
    [Fact]
    public async Task A_fresh_till_sends_every_page_to_Setup_and_reports_itself_not_activated()
    {
        await using var till = await TestTill.StartAsync();

        var root = await till.Http.GetAsync("/");
        Assert.Equal(HttpStatusCode.Redirect, root.StatusCode);
        Assert.Equal("/Setup", root.Headers.Location?.OriginalString);
        Assert.Contains("name=\"Code\"", await till.Http.GetStringAsync("/Setup"));
        Assert.Contains("\"activated\":false", await till.Http.GetStringAsync("/agent/status"));
    }

    [Fact]
    public async Task A_receipt_posted_to_hw_receipt_reaches_the_network_printer()
    {
        using var printer = new TestPrinter();
        await using var till = await TestTill.StartAsync(c =>
        {
            // Unlike the fresh till above, this one is given a terminal id and a token before it
            // starts, and its receipt printer points at the local TestPrinter's port.
            c.TerminalId = Guid.NewGuid(); c.ProtectedToken = "activated";
            c.ReceiptPrinter = new() { Mode = PrinterMode.Network, Host = "127.0.0.1", Port = printer.Port };
        });

        // The receipt holds one line of two green teas at 3.50 for 7.00, paid with 10 in cash,
        // leaving 3.00 change.
        var receipt = new ReceiptDto("Tax invoice", ["Corner Shop"], "INV-0007", DateTime.UtcNow, "Ana", null,
            [new ReceiptLineDto("Green tea", 2, 3.50m, 0, 7.00m, null)], 7.00m, 0, 0, 7.00m,
            [new ReceiptPaymentDto("Cash", 10m)], 3.00m, "Thank you", "MYR", false, true);
        var res = await till.Http.PostAsJsonAsync("/hw/receipt", receipt, JsonDefaults.Options);

        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        // The wait is capped at ten seconds, so a job that never arrives fails the test rather
        // than hanging it.
        var bytes = await printer.Job.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains("INV-0007", bytes);
        Assert.Contains("Green tea", bytes);
        Assert.Contains("7.00", bytes);
        Assert.Contains("Thank you", bytes);
    }
}
