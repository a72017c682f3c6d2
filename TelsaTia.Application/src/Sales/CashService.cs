/*
 * Records cash that physically enters or leaves a drawer as numbered journal rows, and answers
 * questions about those rows. Each new row gets a document number in the same transaction that
 * adds it and queues its outbox event, and it is linked to an open shift when it comes from a
 * till. Voiding and marking a row as banked only change flags on an existing row, and both are
 * written to the audit log. Listing turns a local date range into UTC and looks up branch, till
 * and operator names for the rows on the page, and the shift total adds up the drawer effect of
 * its rows that are not voided.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Catalog;
using TelsaTia.Application.Common;
using TelsaTia.Contracts;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Support;

namespace TelsaTia.Application.Sales;

/// <summary>
/// Today’s cash position: money that physically moved in each direction (pickups, expenses, petty cash, opening
/// float). Sales, refunds and gift cards stay with their own accounts and never appear here. The drawer effect of
/// a row is signed so you can add the whole day and be left with what is in the drawer.
/// </summary>
public sealed class CashService(IAppDbContext db, ICurrentContext ctx, IClock clock, DocumentNumberService docs, IOutbox outbox,
    TenantSettingsProvider settings, PermissionService perms, AuditLogService audit)
{
    /// <summary>
    /// Record money that has physically moved in or out.
    /// <para><paramref name="atTill"/> keeps the movement on the terminal's own open shift — set it when the till
    /// records the movement and the journal has to agree with that shift's cash-up.
    /// <c>false</c> (a manual form on the back office) leaves it off the drawer.</para>
    /// </summary>
    public async Task<CashMovement> CreateAsync(CashMovementRequest r, bool atTill, CancellationToken ct = default)
    {
        // A till entry needs only the self cash-up permission, while a back-office entry needs the
        // general cash-move permission.
        await perms.RequireAsync(atTill ? Permission.PosCashUpSelf : Permission.CashMove, ct);
        if (!await settings.HasAsync(FeatureFlags.CashManagement, ct))
            throw new AppException("Cash pickups and expenses are switched off for this business.");
        // Zero and negative amounts are rejected, so the direction of a row comes from its type
        // and never from the sign of the amount.
        if (r.Amount <= 0) throw new AppException("Amount must be greater than zero.");
        // A till always uses the session's branch and ignores any branch in the request, while a
        // back-office form may name one and otherwise falls back to the session's branch.
        var branchId = atTill ? ctx.BranchId : r.BranchId ?? ctx.BranchId;
        if (branchId is not { } bid) throw new AppException("Select the branch.");
        var branch = await db.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == bid, ct)
            ?? throw new NotFoundException("Branch");

        string? catName = null;
        // A category id that is supplied must exist, even when the type is not Expense, and its
        // name is copied onto the row.
        if (r.CategoryId is { } cid)
        {
            catName = await db.ExpenseCategories.AsNoTracking().Where(c => c.Id == cid).Select(c => c.Name)
                .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("Expense category");
        }
        // An expense is only valid with a category, but other types may leave it empty.
        if (r.Type == CashMovementType.Expense && catName is null)
            throw new AppException("Choose an expense category.");

        Guid? shiftId = null;
        // A till entry is refused unless this terminal has an open shift, and it is tied to the
        // first open shift found.
        if (atTill)
        {
            shiftId = await db.Shifts.AsNoTracking()
                .Where(s => s.TerminalId == ctx.TerminalId && s.Status == ShiftStatus.Open)
                .Select(s => (Guid?)s.Id).FirstOrDefaultAsync(ct);
            if (shiftId is null) throw new AppException("Open a shift before taking money out of the drawer.");
        }

        var movement = new CashMovement
        {
            TenantId = ctx.TenantId,
            BranchId = bid,
            TerminalId = atTill ? ctx.TerminalId : null,
            ShiftId = shiftId,
            Type = r.Type,
            CategoryId = r.CategoryId,
            CategoryName = catName,
            Amount = Money.Round(r.Amount),
            Reference = r.Reference?.Trim(),
            PaidTo = r.PaidTo?.Trim(),
            Note = r.Note?.Trim(),
            CreatedById = ctx.UserId,
            // A manual entry is dated when it happened (the day it is entered for); a till one is now.
            OccurredAtUtc = r.Date is { } d
                ? (atTill ? clock.UtcNow : DateTime.SpecifyKind(d.ToDateTime(TimeOnly.MinValue) - ReportService.LocalOffset, DateTimeKind.Utc))
                : clock.UtcNow,
        };

        // One logical action: the journal row, its outbox event and the document-number assignment either all
        // land or the whole thing is rolled back together.
        await using var tx = await db.BeginTransactionAsync(ct);
        // The journal row commits together with its outbox event, so a diary row can never exist without the event
        // that carries it out of here.
        // Document numbers run per terminal for a till movement and per branch otherwise.
        var scope = atTill && ctx.TerminalId is { } tidScope ? $"{tidScope:N}:CSH" : $"{branch.Id:N}:CSH";
        // The number comes from a per-terminal or per-branch sequence; a terminal's carries its code
        // after the branch's, so its numbers never meet the branch's or another till's.
        movement.DocumentNo = await docs.NextAsync(scope, await PrefixAsync(branch.Code, movement.TerminalId, ct), ct);
        db.CashMovements.Add(movement);
        outbox.Enqueue("cash.movement", movement.Id, movement);
        // The save happens before the commit, inside the transaction, so a failure here leaves
        // neither the row nor the consumed number behind.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return movement;
    }

    /// <summary>
    /// Post the change of a repair job's cash advance: <paramref name="refund"/> hands it back to the customer
    /// rather than taking more. Paid straight off the signed-in operator's till when they have one.
    /// </summary>
    public async Task PostRepairCashAsync(string jobNo, decimal amount, bool refund, Guid branchId, CancellationToken ct = default)
    {
        // An amount of zero or less is ignored without an error, so a repair with no advance
        // change posts nothing.
        if (amount <= 0) return;
        var branch = await db.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == branchId, ct)
            ?? throw new NotFoundException("Branch");
        Guid? terminalId = null, shiftId = null;
        if (ctx.UserId is { } uid)
        {
            // This looks for the signed-in operator's own till in the given branch: the browser
            // till the back office sells on, the one a repair hand-over bills through.
            terminalId = await db.Terminals.AsNoTracking()
                .Where(t => t.Kind == TerminalKind.Browser && t.UserId == uid && t.BranchId == branchId)
                .Select(t => (Guid?)t.Id).FirstOrDefaultAsync(ct);
            if (terminalId is { } tid)
                shiftId = await db.Shifts.AsNoTracking()
                    .Where(s => s.TerminalId == tid && s.Status == ShiftStatus.Open)
                    .Select(s => (Guid?)s.Id).FirstOrDefaultAsync(ct);
        }
        // Without an open shift the terminal link is also dropped, so the row sits off every
        // drawer and takes its number from the branch sequence instead of the till's.
        if (shiftId is null) terminalId = null;
        // A refund is booked as an Expense and a new advance as an InFloatTopUp, and each gets a
        // fixed category name with no category id.
        var movement = new CashMovement
        {
            TenantId = ctx.TenantId, BranchId = branchId, TerminalId = terminalId, ShiftId = shiftId,
            Type = refund ? CashMovementType.Expense : CashMovementType.InFloatTopUp,
            CategoryName = refund ? "Repair advance refunded" : "Repair advance taken",
            Amount = Money.Round(amount),
            Reference = jobNo,
            Note = refund ? "Advance given back to the customer" : "Advance taken on a repair job",
            CreatedById = ctx.UserId, OccurredAtUtc = clock.UtcNow,
        };
        // Same scope as a manual pick-up when the operator has a till, the branch's own base sequence otherwise.
        var cashScope = terminalId is { } tid2 ? $"{tid2:N}:CSH" : $"{branchId:N}:CSH";
        movement.DocumentNo = await docs.NextAsync(cashScope, await PrefixAsync(branch.Code, terminalId, ct), ct);
        // Nothing is saved or committed here, so the row and its number are only stored when the
        // caller's own SaveChanges runs.
        db.CashMovements.Add(movement);
        outbox.Enqueue("cash.movement", movement.Id, movement);
    }

    /// <summary>"CSH-{branch}" for the branch's sequence, "CSH-{branch}-{terminal}" for a terminal's.</summary>
    private async Task<string> PrefixAsync(string branchCode, Guid? terminalId, CancellationToken ct) =>
        "CSH-" + branchCode + (terminalId is { } tid
            ? "-" + (await db.Terminals.AsNoTracking().Where(t => t.Id == tid).Select(t => t.Code).FirstOrDefaultAsync(ct) ?? "T")
            : "");

    /// <summary>Void a line that was keyed by mistake. It stays in the diary, struck out but unchanged otherwise.</summary>
    public async Task VoidAsync(Guid id, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.CashMove, ct);
        // The row is loaded with tracking because its flag is changed and saved.
        var m = await db.CashMovements.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Cash movement");
        if (m.IsVoided) return;                  // A voided line no longer counts toward the shift's drawer effect.
        // The row is kept and only flagged, so its document number stays used and the listing
        // still shows it as voided.
        m.IsVoided = true;
        await db.SaveChangesAsync(ct);
        // The audit entry is written after the save and only on a real change, and the category
        // name is added only when there is one.
        await audit.LogAsync("CashMovement.Void", "CashMovement", m.Id,
            $"Voided {m.Type} {m.DocumentNo}, {m.Amount:N2}" + (m.CategoryName is { } n ? $" ({n})" : "") + ".", ct);
    }

    /// <summary>
    /// The effect on the drawer of what has been done on one (unended) shift — the till applies it at cash-up so
    /// the expected cash is what the drawer actually holds.
    /// </summary>
    public async Task<decimal> ShiftEffectAsync(Guid shiftId, CancellationToken ct = default)
        => (await db.CashMovements.AsNoTracking()
                .Where(m => m.ShiftId == shiftId && !m.IsVoided).ToListAsync(ct))
            .Sum(m => m.DrawerEffect);

    /// <summary>
    /// This returns just the first page of up to 500 rows, so any rows beyond the 500 newest in the
    /// range are left out.
    /// </summary>
    public async Task<IReadOnlyList<CashMovementRow>> ListAsync(Guid? branchId, DateOnly from, DateOnly to,
        CashMovementType? type, CancellationToken ct = default)
        => (await PageAsync(branchId, from, to, type, 1, 500, ct)).Items;

    public async Task<PagedResult<CashMovementRow>> PageAsync(Guid? branchId, DateOnly from, DateOnly to,
        CashMovementType? type, int page, int pageSize, CancellationToken ct = default)
    {
        // Page numbers below 1 are raised to 1, which keeps the Skip offset from going negative.
        page = Math.Max(1, page);
        // The range runs from local midnight at the start of 'from' up to, but not including,
        // local midnight after 'to', both converted to UTC. With an offset of +2h, a single day D
        // covers D−1 22:00 UTC up to D 22:00 UTC.
        var f = DateTime.SpecifyKind(from.ToDateTime(TimeOnly.MinValue) - ReportService.LocalOffset, DateTimeKind.Utc);
        var t = DateTime.SpecifyKind(to.AddDays(1).ToDateTime(TimeOnly.MinValue) - ReportService.LocalOffset, DateTimeKind.Utc);
        var q = db.CashMovements.AsNoTracking()
            .Where(m => m.OccurredAtUtc >= f && m.OccurredAtUtc < t);
        // The branch and type filters apply only when they are given, and null means all branches
        // or all types.
        if (branchId is { } b) q = q.Where(m => m.BranchId == b);
        if (type is { } ty) q = q.Where(m => m.Type == ty);

        // The total is counted before paging, so it covers every matching row and not just this
        // page.
        var total = await q.CountAsync(ct);
        // Rows are ordered newest first. For example, page 3 with a page size of 50 skips 100 rows
        // and takes the next 50.
        var rows = await q.OrderByDescending(m => m.OccurredAtUtc).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);

        // Resolve branch / till / operator names for the page (journal lines carry ids, not denormalised names).
        var branches = await db.Branches.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        // Every terminal is loaded, not just those on this page, so the code can be looked up by
        // id.
        var tills = await db.Terminals.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Code, ct);
        // Only the operators who appear on this page are looked up, and each id is fetched once.
        var userIds = rows.Where(r => r.CreatedById.HasValue).Select(r => r.CreatedById!.Value).Distinct().ToList();
        // The query filters are switched off and the tenant is limited here by hand, which still
        // lets users outside the usual filter be named.
        var users = await db.Users.AsNoTracking().IgnoreQueryFilters()
            .Where(u => u.TenantId == ctx.TenantId && userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        // A branch that cannot be found shows as "?", while a missing till or operator is left as
        // null.
        var items = rows.Select(r => new CashMovementRow(r.Id, r.DocumentNo, r.OccurredAtUtc,
            branches.GetValueOrDefault(r.BranchId, "?"),
            r.TerminalId is { } tr ? tills.GetValueOrDefault(tr) : null,
            r.Type, r.CategoryName, r.Amount, r.DrawerEffect, r.Reference, r.PaidTo, r.Note,
            r.CreatedById is { } u ? users.GetValueOrDefault(u) : null, r.IsVoided, r.BankAccountName)).ToList();
        // The page returned is the clamped value, and the page size is passed back as given.
        return new PagedResult<CashMovementRow>(items, page, pageSize, total);
    }

    /// <summary>The expense categories, in their own order.</summary>
    public async Task<IReadOnlyList<CashCategoryDto>> CategoriesAsync(CancellationToken ct = default)
        => await db.ExpenseCategories.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.SortOrder).ThenBy(c => c.Name)
            .Select(c => new CashCategoryDto(c.Id, c.Name)).ToListAsync(ct);

    /// <summary>
    /// Mark a pickup as deposited to the bank. This is a label for your bookkeeping — it does not move any money
    /// here, so the drawer, the till's cash-up and today's takings are all unchanged by it.
    /// </summary>
    public async Task DepositAsync(Guid movementId, Guid bankAccountId, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.CashMove, ct);
        // The row is loaded with tracking so that the deposit fields set below are saved.
        var m = await db.CashMovements.FirstOrDefaultAsync(x => x.Id == movementId, ct) ?? throw new NotFoundException("Cash movement");
        // Only a pickup that is not voided can be marked. Voiding a row that is already marked
        // does not clear its mark.
        if (m.Type != CashMovementType.OutPickup)
            throw new AppException("Only a cash pickup can be marked as deposited.");
        if (m.IsVoided) throw new AppException("This pickup was voided.");
        // The bank account has to belong to the current tenant, otherwise it is reported as not
        // found.
        var account = await db.BankAccounts.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == bankAccountId && a.TenantId == ctx.TenantId, ct)
            ?? throw new NotFoundException("Bank account");
        // The account name is copied onto the row so that the listing can show it without another
        // lookup. Marking the row again simply replaces the earlier account and time.
        m.BankAccountId = account.Id;
        m.BankAccountName = account.Name;
        m.DepositedAtUtc = clock.UtcNow;
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("CashMovement.Deposit", "CashMovement", m.Id,
            $"Pickup {m.DocumentNo}, {m.Amount:N2}, marked as deposited to {account.Name}.", ct);
    }

    /// <summary>Take the deposit mark back off a pickup.</summary>
    public async Task UndepositAsync(Guid movementId, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.CashMove, ct);
        // Unlike deposit, this does not check the type or the voided flag, and it also clears a
        // row that was never marked.
        var m = await db.CashMovements.FirstOrDefaultAsync(x => x.Id == movementId, ct) ?? throw new NotFoundException("Cash movement");
        // The previous account name is read before it is cleared so the audit text can quote it,
        // and it shows "?" when there was none.
        var was = m.BankAccountName;
        m.BankAccountId = null; m.BankAccountName = null; m.DepositedAtUtc = null;
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("CashMovement.Undeposit", "CashMovement", m.Id,
            $"Pickup {m.DocumentNo} un-marked as deposited (was {was ?? "?"}).", ct);
    }

}
