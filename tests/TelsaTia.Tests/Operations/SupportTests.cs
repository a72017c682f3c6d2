/*
 * Tests fault and audit recording on a cloud host. The same exception at the same place twice
 * becomes one fault with two occurrences and one reference, and the critical fault queues one
 * alert email. The audit entry records the context's user name. Resolving the fault removes it
 * from the list.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Support;
using TelsaTia.Domain.Support;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Tests.Operations;

public class SupportTests
{
    [Fact]
    public async Task Faults_and_audit_entries_are_recorded_listed_and_counted_in_the_status()
    {
        await using var h = await OpsHost.StartAsync(HostRole.Cloud);
        var where = new ErrorContext(ErrorSource.Web, "/pos/pay", Severity: ErrorSeverity.Critical);
        var first = await h.RunAsync<ErrorReporter, string>(e => e.RecordAsync(new InvalidOperationException("Drawer jammed"), where));
        var again = await h.RunAsync<ErrorReporter, string>(e => e.RecordAsync(new InvalidOperationException("Drawer jammed"), where));
        // The repeat is folded into the first fault: both calls return the same reference.
        Assert.Equal(first, again);
        await h.RunAsync<AuditLogService>(a => a.LogAsync("Till.Open", "Terminal", null, "Opened the drawer."));

        var faults = await h.RunAsync<SupportService, IReadOnlyList<ErrorRow>>(s => s.ListAsync());
        Assert.Equal((first, 2), (faults.Single().Reference, faults.Single().Occurrences));
        var status = await h.RunAsync<SupportService, SystemStatus>(s => s.StatusAsync());
        Assert.True(status.DatabaseOk);
        // One fault with two occurrences counts once among the open errors of the last 24 hours.
        Assert.Equal(1, status.OpenErrors24h);
        var audit = await h.RunAsync<AuditLogService, IReadOnlyList<AuditRow>>(a => a.ListAsync(new AuditQuery(Action: "Till.Open")));
        Assert.Equal(("tester", "Opened the drawer."), (audit.Single().UserName, audit.Single().Summary));
        // Only one alert email is queued, even though the fault occurred twice.
        Assert.Equal(1, await h.RunAsync<IAppDbContext, int>(db => db.EmailMessages.CountAsync(m => m.Category == "alert")));

        // Once resolved, the fault no longer appears in the default ListAsync result.
        await h.RunAsync<SupportService>(s => s.ResolveAsync(faults.Single().Id, "Drawer fixed"));
        Assert.Empty(await h.RunAsync<SupportService, IReadOnlyList<ErrorRow>>(s => s.ListAsync()));
    }
}
