/*
 * Shows how this till's sync is going: the pull cursor, the number of Sent messages, the time of
 * the oldest Pending one, and up to 100 outbox messages of the status chosen by Show. Viewing
 * needs ManageSettings or ManageUsers. Retrying or discarding a message needs ManageUsers, and
 * CanFix tells the view whether that right is held. Each post redirects back with the same Show,
 * so the chosen tab stays open.
 */
using TelsaTia.Agent.Sync;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Sync;
using TelsaTia.Domain.Sync;
using TelsaTia.Domain.Tenancy;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Agent.Pages;

/// <summary>
/// What the hub has accepted from this till, what we are holding, and what it refused.
/// </summary>
public sealed class SyncModel(AgentConfigStore store, SyncStatus status, IAppDbContext db,
    ChangeApplier changes, PermissionService perms) : PageModel
{
    public bool CanFix { get; private set; }
    public AgentConfig Config => store.Current;
    public SyncStatus Status => status;
    /// <summary>Where the next pull resumes from.</summary>
    public long Cursor { get; private set; }
    public IReadOnlyList<OutboxMessage> Messages { get; private set; } = [];
    public int Sent { get; private set; }
    public DateTime? OldestPending { get; private set; }

    [BindProperty(SupportsGet = true)] public string Show { get; set; } = "queue";

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        // Users with neither permission are sent to the root page instead of seeing an error.
        if (!await perms.HasAsync(Permission.ManageSettings, ct) && !await perms.HasAsync(Permission.ManageUsers, ct))
            return Redirect("/");

        CanFix = await perms.HasAsync(Permission.ManageUsers, ct);

        Cursor = await changes.GetCursorAsync(ct);
        Sent = await db.OutboxMessages.CountAsync(o => o.Status == OutboxStatus.Sent, ct);
        // The cast to DateTime? makes an empty Pending queue give null rather than a default date.
        OldestPending = await db.OutboxMessages.Where(o => o.Status == OutboxStatus.Pending)
            .OrderBy(o => o.CreatedAtUtc).Select(o => (DateTime?)o.CreatedAtUtc).FirstOrDefaultAsync(ct);

        var q = db.OutboxMessages.AsNoTracking();
        // Any other Show value, including the default "queue", lists Pending messages.
        q = Show switch
        {
            "rejected" => q.Where(o => o.Status == OutboxStatus.Rejected),
            "sent" => q.Where(o => o.Status == OutboxStatus.Sent),
            _ => q.Where(o => o.Status == OutboxStatus.Pending),
        };
        // Newest first, capped at 100.
        Messages = await q.OrderByDescending(o => o.CreatedAtUtc).Take(100).ToListAsync(ct);
        return Page();
    }

    /// <summary>Put a refused message back to Pending: after the fault is fixed, or to try again.</summary>
    public async Task<IActionResult> OnPostRetryAsync(Guid id, CancellationToken ct)
    {
        // The permission is checked on the post itself, not only when the page is shown.
        await perms.RequireAsync(Permission.ManageUsers, ct);
        var m = await db.OutboxMessages.FirstOrDefaultAsync(o => o.Id == id, ct);
        // A missing id gives null, which fails this pattern just as a non-Rejected status does;
        // both leave the data alone and only redirect.
        if (m is { Status: OutboxStatus.Rejected })
        {
            m.Status = OutboxStatus.Pending;
            // Cleared so the old refusal reason no longer shows against the retried message.
            m.LastError = null;
            await db.SaveChangesAsync(ct);
            status.TriggerNow();
        }
        return RedirectToPage(new { Show });
    }

    /// <summary>Drop a refused message.</summary>
    public async Task<IActionResult> OnPostDiscardAsync(Guid id, CancellationToken ct)
    {
        await perms.RequireAsync(Permission.ManageUsers, ct);
        var m = await db.OutboxMessages.FirstOrDefaultAsync(o => o.Id == id, ct);
        if (m is { Status: OutboxStatus.Rejected })
        {
            // No sync trigger here, because removing a message leaves nothing new to send.
            db.OutboxMessages.Remove(m);
            await db.SaveChangesAsync(ct);
        }
        return RedirectToPage(new { Show });
    }

    public IActionResult OnPostSync()
    {
        status.TriggerNow();
        return RedirectToPage(new { Show });
    }
}
