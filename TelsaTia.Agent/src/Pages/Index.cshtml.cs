/*
 * Shows the till's config and sync status, and lists the outbox messages that need attention.
 * Retry puts every Rejected message back to Pending, saves, and asks sync to run at once. The
 * plain Sync post only asks sync to run. Both posts redirect, so refreshing the page does not
 * repeat them.
 */
using TelsaTia.Agent.Hardware;
using TelsaTia.Agent.Sync;
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Sync;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Agent.Pages;

/// <summary>
/// The till's settings and a place to see how sync is getting on.
/// </summary>
public sealed class IndexModel(AgentConfigStore store, SyncStatus status, IAppDbContext db) : PageModel
{
    public AgentConfig Config => store.Current;
    public SyncStatus Status => status;
    public IReadOnlyList<OutboxMessage> Problems { get; private set; } = [];

    public async Task OnGetAsync(CancellationToken ct)
    {
        // Things we could not push, or gave up on, are the only part of the outbox that needs a human.
        Problems = await db.OutboxMessages.AsNoTracking()
            .Where(o => o.Status == OutboxStatus.Rejected || o.Status == OutboxStatus.Pending && o.Attempts > 3)
            .OrderBy(o => o.CreatedAtUtc).Take(50).ToListAsync(ct);
    }

    public async Task<IActionResult> OnPostRetryAsync(CancellationToken ct)
    {
        // These rows are tracked, unlike the list above, so the status changes are saved.
        foreach (var p in await db.OutboxMessages.Where(o => o.Status == OutboxStatus.Rejected).ToListAsync(ct))
            p.Status = OutboxStatus.Pending;
        await db.SaveChangesAsync(ct);
        // Triggered after saving so the sync run sees the messages as Pending.
        status.TriggerNow();
        return RedirectToPage();
    }

    public IActionResult OnPostSync()
    {
        status.TriggerNow();
        return RedirectToPage();
    }
}
