/*
 * Runs the kitchen display's ticket flow for the current tenant and branch. FireAsync turns order
 * requests into numbered tickets, ActiveAsync and StationsAsync feed the display, and
 * SetStatusAsync moves a ticket forward or cancels it. Every public entry passes RequireOnAsync
 * first, and each ticket that is stored or changed is also queued on the outbox under
 * "kitchen.ticket".
 */
using Microsoft.EntityFrameworkCore;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Common;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;

namespace TelsaTia.Application.Sales;

/// <summary>The kitchen display: tickets that order-taking places and a
/// display shows until food goes.</summary>
public sealed class KitchenService(
    IAppDbContext db, ICurrentContext ctx, IClock clock, DocumentNumberService docs,
    IOutbox outbox, TenantSettingsProvider settings, PermissionService perms)
{
    /// <summary>
    /// The feature flag is checked before the permission, so a business with the display off gets
    /// that 400 whatever the user's rights are.
    /// </summary>
    private async Task RequireOnAsync(CancellationToken ct)
    {
        if (!await settings.HasAsync(FeatureFlags.KitchenDisplay, ct))
            throw new AppException("The kitchen display is switched off for this business.", 400);
        await perms.RequireAsync(Permission.SellAtPos, ct);
    }

    /// <summary>Store one ticket per request, each for its own station.
    /// Returns the ticket number given to each.</summary>
    public async Task<IReadOnlyList<string>> FireAsync(
        IReadOnlyList<KitchenFireRequest> requests, CancellationToken ct = default)
    {
        await RequireOnAsync(ct);
        var branchId = ctx.BranchId ?? throw new AppException("No branch selected.", 400);
        var made = new List<string>();

        // One transaction spans every request, so all tickets are committed together; an empty
        // request list still saves, commits and returns an empty list.
        await using var tx = await db.BeginTransactionAsync(ct);
        foreach (var f in requests)
        {
            // Lines with zero or negative quantity or a blank description are dropped, and a
            // request left with no lines is skipped without drawing a ticket number.
            var lines = f.Lines.Where(l => l.Quantity > 0 && !string.IsNullOrWhiteSpace(l.Description)).ToList();
            if (lines.Count == 0) continue;
            var t = new KitchenTicket
            {
                TenantId = ctx.TenantId, BranchId = branchId, TerminalId = ctx.TerminalId,
                Station = Cut(string.IsNullOrWhiteSpace(f.Station) ? "Kitchen" : f.Station, 40),
                OrderLabel = Cut(f.OrderLabel, 60),
                TableId = f.TableId, StaffName = ctx.UserName,
                Note = string.IsNullOrEmpty(f.Note) ? null : Cut(f.Note!, 300),
                Status = KitchenStatus.New, CreatedAtUtc = clock.UtcNow,
            };
            // The sequence key pairs the terminal (or the branch when there is no terminal) with
            // the local date from ReportService.LocalOffset. The first two characters of the
            // result are cut and leading zeros stripped, so a remainder of "0042" shows as "42".
            t.TicketNo = (await docs.NextAsync(
                $"{ctx.TerminalId ?? branchId:N}:KDS:{clock.UtcNow.Add(ReportService.LocalOffset):yyyyMMdd}", "K", ct))
                [2..].TrimStart('0');
            // An all-zero remainder leaves nothing after trimming, so the ticket shows as "0".
            if (t.TicketNo.Length == 0) t.TicketNo = "0";
            db.KitchenTickets.Add(t);
            foreach (var l in lines)
                t.Lines.Add(new KitchenTicketLine { Description = l.Description, Quantity = l.Quantity, Note = l.Note });
            foreach (var l in t.Lines) db.KitchenTicketLines.Add(l);
            outbox.Enqueue("kitchen.ticket", t.Id, t);
            made.Add(t.TicketNo);
        }
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return made;
    }

    /// <summary>The display's read: everything still cooking or on the pass,
    /// oldest first.</summary>
    public async Task<IReadOnlyList<KitchenTicketDto>> ActiveAsync(
        string? station, CancellationToken ct = default)
    {
        await RequireOnAsync(ct);
        var branchId = ctx.BranchId ?? throw new AppException("No branch selected.", 400);
        // Tickets that were never served or cancelled drop off the board after 12 hours.
        var since = clock.UtcNow.AddHours(-12);      // once it has been out for a while it is no longer a ticket
        var q = db.KitchenTickets.AsNoTracking().Include(t => t.Lines)
            .Where(t => t.BranchId == branchId && t.CreatedAtUtc > since
                     && t.Status != KitchenStatus.Served && t.Status != KitchenStatus.Cancelled);
        // A blank station shows all stations; otherwise the match is exact against the trimmed,
        // shortened name stored at fire time.
        if (!string.IsNullOrWhiteSpace(station)) q = q.Where(t => t.Station == station);
        // Oldest first with a cap of 100, so the longest-waiting tickets are the ones kept when
        // the board is full.
        var rows = await q.OrderBy(t => t.CreatedAtUtc).Take(100).ToListAsync(ct);
        return rows.Select(t => new KitchenTicketDto(t.Id, t.TicketNo, t.Station, t.OrderLabel,
            t.StaffName, t.Note, t.Status, t.CreatedAtUtc, t.StartedAtUtc, t.ReadyAtUtc,
            t.Lines.Select(l => new KitchenLineDto(l.Description, l.Quantity, l.Note)).ToList())).ToList();
    }

    /// <summary>The stations this branch has used — the display's station
    /// picker.</summary>
    public async Task<IReadOnlyList<string>> StationsAsync(CancellationToken ct = default)
    {
        await RequireOnAsync(ct);
        var branchId = ctx.BranchId;
        // Reads every ticket the branch has had, with no time or status filter, so a station stays
        // in the picker after its last ticket is done.
        return await db.KitchenTickets.AsNoTracking().Where(t => t.BranchId == branchId)
            .Select(t => t.Station).Distinct().OrderBy(s => s).ToListAsync(ct);
    }

    /// <summary>Move a ticket along, or call it off. Moving forward stamps the
    /// moment, so the board can show how long a ticket has been waiting.</summary>
    public async Task SetStatusAsync(Guid id, KitchenStatus to, CancellationToken ct = default)
    {
        await RequireOnAsync(ct);
        var t = await db.KitchenTickets.Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Ticket");
        // A request for the current status returns quietly, and this runs before the finished
        // check, so repeating Served on a served ticket does not throw.
        if (t.Status == to) return;
        if (t.Status is KitchenStatus.Served or KitchenStatus.Cancelled)
            throw new AppException($"Ticket {t.TicketNo} is already {t.Status.ToString().ToLowerInvariant()}.", 400);
        // Relies on the status enum's order following the flow; cancelling skips this check and is
        // allowed from any unfinished state.
        if (to != KitchenStatus.Cancelled && to < t.Status)
            throw new AppException("A ticket cannot go back a step.", 400);

        var now = clock.UtcNow;
        t.Status = to;
        // ??= keeps the first stamp and fills skipped steps with the same moment, so going
        // straight from New to Served records equal started, ready and served times; cancelling
        // stamps nothing.
        if (to == KitchenStatus.Working) t.StartedAtUtc ??= now;
        if (to == KitchenStatus.Ready) { t.StartedAtUtc ??= now; t.ReadyAtUtc ??= now; }
        if (to == KitchenStatus.Served) { t.StartedAtUtc ??= now; t.ReadyAtUtc ??= now; t.ServedAtUtc = now; }
        outbox.Enqueue("kitchen.ticket", t.Id, t);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Trims, then keeps at most n characters: "  Grill  " with 40 gives "Grill".
    /// </summary>
    private static string Cut(string s, int n)
    {
        s = s.Trim();
        return s.Length <= n ? s : s[..n];
    }
}
