/*
 * Drives the till's Settings page as a logged-in manager. It posts printer, sync and network
 * settings, then reads agent.json back from disk to check what was stored. Finally it asks for a
 * receipt test page and waits for it to arrive on a loopback TestPrinter.
 */
using TelsaTia.Agent;
using TelsaTia.Agent.Hardware;
using TelsaTia.Domain.Tenancy;
using Microsoft.Extensions.DependencyInjection;

namespace TelsaTia.Tests.Agent;

public class SettingsPageTests
{
    [Fact]
    public async Task A_manager_points_the_printers_at_the_network_saves_the_sync_interval_and_a_test_page_prints()
    {
        using var printer = new TestPrinter();
        await using var till = await TestTill.StartAsync(c => { c.TenantId = Guid.NewGuid(); c.BranchId = Guid.NewGuid(); c.TerminalId = Guid.NewGuid(); });
        // Gives the stored config a protected token before any page is used, as the other till
        // tests do after starting.
        till.App.Services.GetRequiredService<AgentConfigStore>().Update(c => c.ProtectedToken = "sealed");
        await till.LoginAsync(await till.AddUserAsync(UserRole.Manager, "2222"), "2222");

        // Receipt.Mode "1" is expected back as PrinterMode.Network, aimed at the TestPrinter's
        // loopback port. The kitchen printer is left in mode 0.
        var saved = await till.PostFormAsync("/Settings",
            ("Receipt.Mode", "1"), ("Receipt.Host", "127.0.0.1"), ("Receipt.Port", printer.Port.ToString()), ("Receipt.Columns", "32"), ("Receipt.Cut", "true"),
            ("Kitchen.Mode", "0"), ("Kitchen.Port", "9100"), ("Kitchen.Columns", "42"), ("SyncIntervalSeconds", "2"), ("ListenOnLan", "true"));
        Assert.Contains("Saved.", await saved.Content.ReadAsStringAsync());
        // A new store on the same data folder reads the file again, so this checks what was
        // written to disk, not the running app's copy.
        var stored = new AgentConfigStore(till.DataDir).Current;   // read back from agent.json
        // The sync interval posted as "2" is expected back as 5.
        Assert.Equal((PrinterMode.Network, 32, 5, true), (stored.ReceiptPrinter.Mode, stored.ReceiptPrinter.Columns, stored.SyncIntervalSeconds, stored.ListenOnLan));

        // kitchen=false sends the test page to the receipt printer, which is the network printer
        // saved above.
        var test = await till.PostFormAsync("/Settings?handler=Test", ("kitchen", "false"));
        Assert.Contains("Test page sent.", await test.Content.ReadAsStringAsync());
        // Waits at most ten seconds for the printer's first job and needs some text in it.
        Assert.True((await printer.Job.WaitAsync(TimeSpan.FromSeconds(10))).Length > 0);
    }
}
