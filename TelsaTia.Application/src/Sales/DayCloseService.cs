/*
 * Builds a per-branch, per-business-day cash reconciliation, and lets staff record or void bank
 * deposits and close or reopen that day. GetAsync gathers the day's shifts, posted sales, drawer
 * movements, customer receipts and deposits, then works out how much cash each shift should send
 * to the bank. AddDepositAsync and CloseAsync both call it and check their input against its
 * StillToBank figure. Deposits can only be added or voided while no closed DayClose record exists
 * for the branch and date, and ReopenAsync clears that flag. Each change is saved before it is
 * written to the audit log.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Common;
using TelsaTia.Application.Support;
using TelsaTia.Domain;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Sales;

public sealed class DayCloseService(IAppDbContext db, ICurrentContext ctx, IClock clock,
    TenantSettingsProvider settings, PermissionService perms, AuditLogService audit)
{
    /// <summary>How far the banked-cash reconciliation may be short before the close asks for a
    /// reason. A cent is entry rounding, not a missing bank bag.</summary>
    private const decimal Tolerance = 0.01m;

    /// <summary>
    /// Turns a local business date into a half-open UTC window by subtracting
    /// ReportService.LocalOffset. With an offset of +2 hours, local midnight becomes 22:00 UTC on
    /// the previous day, and the end is the next local midnight, exclusive.
    /// </summary>
    private static (DateTime from, DateTime to) Range(DateOnly d) => (
        DateTime.SpecifyKind(d.ToDateTime(TimeOnly.MinValue) - ReportService.LocalOffset, DateTimeKind.Utc),
        DateTime.SpecifyKind(d.AddDays(1).ToDateTime(TimeOnly.MinValue) - ReportService.LocalOffset, DateTimeKind.Utc));

    /// <summary>
    /// Only three methods get a hand-written label. Every other method shows its enum name as it
    /// stands.
    /// </summary>
    private static string Label(PaymentMethod m) => m switch
    {
        PaymentMethod.BankTransfer => "Bank transfer",
        PaymentMethod.CustomerCredit => "Customer credit",
        PaymentMethod.OnAccount => "On account (credit)",
        var x => x.ToString(),
    };

    /// <summary>
    /// The CollectionKind values decide the order of the collection rows in GetAsync, before they
    /// are sorted by method.
    /// </summary>
    private static CollectionKind KindOf(PaymentMethod m) => m switch
    {
        PaymentMethod.Cash => CollectionKind.Cash,
        PaymentMethod.BankTransfer or PaymentMethod.Card => CollectionKind.Settles,
        _ => CollectionKind.NotCollected,
    };

    // ---------------------------------------------------------------- the day

    public async Task<DayCloseView> GetAsync(Guid branchId, DateOnly date, CancellationToken ct = default)
    {
        // AddDepositAsync and CloseAsync also pass through this check, because both call GetAsync.
        await perms.RequireAsync(Permission.ViewReports, ct);

        var branch = await db.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == branchId, ct)
                     ?? throw new NotFoundException("Branch");
        var depositsOn = await settings.HasAsync(FeatureFlags.BankDeposits, ct);
        var (from, to) = Range(date);

        // A shift that is still open and was opened on an earlier day is included for every later
        // day. It then counts towards `open` and blocks the close until it is closed at the till.
        var shifts = await db.Shifts.AsNoTracking()
            .Where(s => s.BranchId == branchId
                     && ((s.OpenedAtUtc >= from && s.OpenedAtUtc < to)
                      || (s.Status == ShiftStatus.Open && s.OpenedAtUtc < to)))
            .OrderBy(s => s.OpenedAtUtc)
            .ToListAsync(ct);
        var shiftIds = shifts.Select(s => s.Id).ToList();

        // Sales are chosen by time, not by shift. A carried-over shift's cash sales from earlier
        // days are therefore left out of the cashSales figure below.
        var sales = await db.Sales.AsNoTracking().Include(s => s.Payments)
            .Where(s => s.BranchId == branchId && s.Status == SaleStatus.Posted
                     && s.OccurredAtUtc >= from && s.OccurredAtUtc < to)
            .ToListAsync(ct);
        // Movements are chosen by shift, not by date. A carried-over shift brings all of its
        // unvoided movements with it.
        var moves = await db.CashMovements.AsNoTracking()
            .Where(m => m.BranchId == branchId && !m.IsVoided
                     && m.ShiftId != null && shiftIds.Contains(m.ShiftId!.Value))
            .ToListAsync(ct);

        // Every terminal is loaded, not just this branch's, so that code lookups work for any
        // shift.
        var tills = await db.Terminals.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.Code, ct);
        // Query filters are bypassed here and the tenant restriction is applied by hand instead.
        var users = await db.Users.AsNoTracking().IgnoreQueryFilters()
            .Where(u => u.TenantId == ctx.TenantId).ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        // --- Money taken, by how it was tendered (sales + settlements) ------------------
        var taken = new Dictionary<PaymentMethod, (decimal amount, int count)>();
        // Non-cash payments are summed per method. sale.Sign is applied, so returns reduce the
        // amount, while the count still goes up by one per payment line.
        foreach (var sale in sales)
            foreach (var p in sale.Payments.Where(x => x.Method != PaymentMethod.Cash))
            {
                var cur = taken.GetValueOrDefault(p.Method);
                taken[p.Method] = (cur.amount + sale.Sign * p.Amount, cur.count + 1);
            }
        // The cash row uses each sale's NetCash and counts sales, not payment lines. It cannot
        // collide with the loop above, which skips cash.
        var sold = sales.Where(x => x.Payments.Any(p => p.Method == PaymentMethod.Cash)).ToList();
        if (sold.Count > 0)
            taken[PaymentMethod.Cash] = (sold.Sum(x => x.NetCash), sold.Count);

        var receipts = await db.CustomerReceipts.AsNoTracking()
            .Where(r => r.BranchId == branchId && !r.IsVoided && r.ReceiptDate == date).ToListAsync(ct);
        // Receipts are matched on the local ReceiptDate rather than the UTC window. Cash receipts
        // are added to the cash row.
        foreach (var g in receipts.GroupBy(r => r.Method))
        {
            var cur = taken.GetValueOrDefault(g.Key);
            taken[g.Key] = (cur.amount + g.Sum(r => r.Amount), cur.count + g.Count());
        }

        var rows = taken
            .OrderBy(k => KindOf(k.Key)).ThenBy(k => k.Key)
            .Select(k => new CollectionLine(k.Key, Label(k.Key), KindOf(k.Key),
                           Money.Round(k.Value.amount), k.Value.count))
            .ToList();

        // --- How much of that is cash, and where it actually went ------------------------
        var deposits = await db.ShiftDeposits.AsNoTracking()
            .Where(d => d.BranchId == branchId && d.BusinessDate == date)
            .OrderBy(d => d.CreatedAtUtc).ToListAsync(ct);
        // Voided deposits stay in `deposits` so they can be shown in the list, but they are left
        // out of every total.
        var deposited = deposits.Where(d => !d.IsVoided).ToList();

        decimal pickupsDeposited = 0m;

        var shiftRows = new List<DayShiftRow>();
        foreach (var s in shifts)
        {
            var m = moves.Where(x => x.ShiftId == s.Id).ToList();
            var cashSales = sales.Where(x => x.ShiftId == s.Id).Sum(x => x.NetCash);
            var pickups = m.Where(x => x.Type == CashMovementType.PickUp).Sum(x => x.Amount);
            var floatMoved = m.Where(x => x.Type == CashMovementType.Adjust).Sum(x => x.Amount);
            var otherCashNet = m.Where(x => x.Type is CashMovementType.Task or CashMovementType.Sweep)
                            .Sum(x => x.DrawerEffect);

            // Expected cash is the float, plus cash sales, plus the drawer effect of every
            // unvoided movement on the shift.
            var expected = Money.Round(s.OpeningFloat + cashSales + m.Sum(x => x.DrawerEffect));
            // If no cash has been declared, the expected figure stands in for the count, so that
            // shift shows no shortfall.
            var counted = s.DeclaredCash ?? expected;
            // For example, with a float of 100, a count of 450, pickups of 200 and an adjustment
            // of 50, the shift has 450 - 100 + 200 - 50 = 500 to bank.
            var shiftCashToBank = Money.Round(counted - s.OpeningFloat + pickups - floatMoved);

            // A pickup that names a bank account already counts as banked. It is added both to the
            // shift's deposited figure and to the day's running total.
            var pickupsBanked = m.Where(x => x.Type == CashMovementType.PickUp && x.BankAccountId is not null)
                          .Sum(x => x.Amount);
            pickupsDeposited += pickupsBanked;

            var shiftDeposited = deposited.Where(d => d.ShiftId == s.Id).Sum(d => d.Amount) + pickupsBanked;

            shiftRows.Add(new DayShiftRow(s.Id,
                tills.GetValueOrDefault(s.TerminalId, "?"), users.GetValueOrDefault(s.CashierId, "?"),
                s.OpenedAtUtc, s.ClosedAtUtc, s.Status == ShiftStatus.Closed,
                s.OpeningFloat, Money.Round(cashSales), pickups, floatMoved, otherCashNet,
                expected, s.DeclaredCash, s.Variance, shiftCashToBank, shiftDeposited));
        }

        var cashTaken = shiftRows.Sum(r => r.CashToBank);
        var depositedByDay = deposited.Sum(d => d.Amount);
        // For example, with 500 to bank, 200 of banked pickups and 250 of deposits, 50 is still to
        // bank.
        var stillToBank = Money.Round(cashTaken - pickupsDeposited - depositedByDay);

        // --- Sales net of returns ---------------------------------------------------------
        var invoices = sales.Where(x => x.Kind is SaleKind.Sale or SaleKind.Invoice).ToList();
        var returns = sales.Where(x => x.Kind == SaleKind.Return).ToList();
        var soldTotal = invoices.Sum(x => x.GrandTotal);
        var returnedTotal = returns.Sum(x => x.GrandTotal);
        var netSales = soldTotal - returnedTotal;

        // Deposits are grouped by the bank name copied onto each deposit, not by account id.
        var byBank = deposited
            .GroupBy(d => d.BankAccountName)
            .Select(g => (bank: g.Key, amount: g.Sum(d => d.Amount)))
            .ToList();

        var open = shiftRows.Count(r => !r.IsClosed);
        var existing = await db.DayCloses.AsNoTracking()
            .FirstOrDefaultAsync(c => c.BranchId == branchId && c.BusinessDate == date, ct);

        // Only the first matching reason is kept: already closed, then open shifts, then an empty
        // day. With one open shift the message reads "1 shift is still open. Close it at the till
        // first."
        string? block = null;
        if (existing?.IsClosed == true) block = "This day is already closed.";
        else if (open > 0) block = $"{open} shift{(open == 1 ? " is" : "s are")} still open. " +
                                   $"Close {(open == 1 ? "it" : "them")} at the till first.";
        else if (shiftRows.Count == 0 && sales.Count == 0) block = "Nothing happened on this day.";

        // Every deposit row is listed, voided ones included. A deposit whose shift is not among
        // this day's shifts looks up Guid.Empty and gets no till code.
        return new DayCloseView(
            branchId, branch.Name, date, depositsOn,
            shiftRows,
            rows,
            receipts.Sum(r => r.Amount),
            Money.Round(netSales),
            returnedTotal,
            invoices.Sum(x => x.DiscountTotal),
            invoices.Count,
            Money.Round(cashTaken), pickupsDeposited, depositedByDay, stillToBank,
            deposits.Select(d => new DepositRow(d.Id, d.ShiftId,
                tills.GetValueOrDefault(shifts.FirstOrDefault(s => s.Id == d.ShiftId)?.TerminalId ?? Guid.Empty),
                d.BankAccountId, d.BankAccountName, d.Amount, d.Reference, d.Note,
                users.GetValueOrDefault(d.CreatedById ?? Guid.Empty),
                d.CreatedAtUtc, d.IsVoided, d.VoidReason)).ToList(),
            byBank,
            open,
            existing,
            CanClose: block is null,
            CloseBlockedReason: block);
    }

    // ---------------------------------------------------------------- deposits

    /// <summary>
    /// Records that cash was banked. <paramref name="shiftId"/> ties it to a cash-up so the close can
    /// reconcile per shift; leave it empty for a deposit covering the whole day.
    /// </summary>
    public async Task AddDepositAsync(Guid branchId, DateOnly date, Guid? shiftId, Guid bankAccountId,
        decimal amount, string? reference, string? note, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.ViewReports, ct);
        if (!await settings.HasAsync(FeatureFlags.BankDeposits, ct))
            throw new AppException("Bank deposits at day close are switched off for this business.");
        // The zero-or-negative check runs on the amount as given, before it is rounded.
        if (amount <= 0m) throw new AppException("Deposit amount must be greater than zero.");
        amount = Money.Round(amount);

        var closed = await db.DayCloses.AsNoTracking()
            .AnyAsync(c => c.BranchId == branchId && c.BusinessDate == date && c.IsClosed, ct);
        if (closed) throw new AppException("This day is closed. Reopen it to change deposits.");

        var bank = await db.BankAccounts.AsNoTracking()
                       .FirstOrDefaultAsync(b => b.Id == bankAccountId && !b.IsDeleted && b.IsActive, ct)
                   ?? throw new AppException("Choose an active bank account.");

        // The view supplies both the per-shift and the per-day limits, so both limits reflect the
        // data as it stands at this call.
        var view = await GetAsync(branchId, date, ct);

        if (shiftId is { } sid)
        {
            var shift = view.Shifts.FirstOrDefault(s => s.ShiftId == sid)
                        ?? throw new AppException("That shift is not part of this day.");
            // The shift limit allows one cent over. With 500 to bank and 450 already deposited, up
            // to 50.01 is accepted.
            if (amount > shift.CashToBank - shift.Deposited + Tolerance)
                throw new AppException(
                    $"That shift has only {Money.Round(shift.CashToBank - shift.Deposited):N2} left to bank.");
        }

        // The day limit applies to every deposit, whether or not it is tied to a shift.
        if (amount > view.StillToBank + Tolerance)
            throw new AppException(
                $"Only {view.StillToBank:N2} is left to bank for this day. " +
                "A deposit larger than the cash taken would hide a shortage.");

        // The bank name is copied onto the deposit, so the reports and audit text keep the name
        // the account had at the time.
        var d = new ShiftDeposit
        {
            TenantId = ctx.TenantId,
            BranchId = branchId,
            BusinessDate = date,
            ShiftId = shiftId,
            BankAccountId = bank.Id,
            BankAccountName = bank.Name,
            Amount = amount,
            Reference = reference?.Trim(),
            Note = note?.Trim(),
            CreatedById = ctx.UserId,
            CreatedAtUtc = clock.UtcNow,
        };
        db.ShiftDeposits.Add(d);
        await db.SaveChangesAsync(ct);
        // The audit entry is written only after the save has succeeded.
        await audit.LogAsync("Deposit.Add", "ShiftDeposit", d.Id,
            $"Banked {amount:N2} into '{bank.Name}' for {view.BranchName} {date:yyyy-MM-dd}" +
            $"{(d.Reference is null ? "" : ", slip " + d.Reference)}.", ct);
    }

    public async Task VoidDepositAsync(Guid id, string reason, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.ViewReports, ct);
        if (string.IsNullOrWhiteSpace(reason))
            throw new AppException("Give a reason for voiding the deposit.");

        var d = await db.ShiftDeposits.FirstOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new NotFoundException("Deposit");
        // Voiding a deposit that is already voided returns quietly and writes no second audit
        // entry.
        if (d.IsVoided) return;

        // The closed-day check uses the deposit's own branch and date.
        var closed = await db.DayCloses.AsNoTracking()
            .AnyAsync(c => c.BranchId == d.BranchId && c.BusinessDate == d.BusinessDate && c.IsClosed, ct);
        if (closed) throw new AppException("This day is closed. Reopen it to change deposits.");

        d.IsVoided = true;
        d.VoidReason = reason.Trim();
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("Deposit.Void", "ShiftDeposit", d.Id,
            $"Voided deposit of {d.Amount:N2} to '{d.BankAccountName}' ({reason.Trim()}).", ct);
    }

    // ---------------------------------------------------------------- closing the day

    public async Task CloseAsync(Guid branchId, DateOnly date, string? note, CancellationToken ct = default)
    {
        // This call applies the ViewReports permission check and supplies every figure stored
        // below.
        var v = await GetAsync(branchId, date, ct);
        if (!v.CanClose)
            throw new AppException(v.CloseBlockedReason ?? "This day cannot be closed.");

        // A note is required only when deposits are switched on and more than a cent is still
        // unbanked.
        if (v.DepositsEnabled && v.StillToBank > Tolerance && string.IsNullOrWhiteSpace(note))
            throw new AppException(
                $"{v.StillToBank:N2} has not been banked. Record the deposit, or write a note " +
                "saying why it stays unbanked.");

        // The lookup includes records that were closed and later reopened, so each branch and date
        // keeps a single record, which is overwritten here.
        var rec = await db.DayCloses.FirstOrDefaultAsync(
            x => x.BranchId == branchId && x.BusinessDate == date, ct);
        if (rec is null)
        {
            rec = new DayClose { TenantId = ctx.TenantId, BranchId = branchId, BusinessDate = date };
            db.DayCloses.Add(rec);
        }

        rec.IsClosed = true;
        rec.ClosedAtUtc = clock.UtcNow;
        rec.ClosedById = ctx.UserId;
        rec.ClosedByName = ctx.UserName;
        rec.Note = note?.Trim();
        rec.NetSales = v.NetSales;
        rec.CashToBank = v.CashToBank;
        // The stored deposited figure adds the banked pickups to the day's deposits. The variance
        // treats shifts with no variance as zero.
        rec.Deposited = v.PickupsDeposited + v.DepositedByDay;
        rec.Variance = v.Shifts.Sum(s => s.Variance ?? 0m);
        // Closing again clears any earlier reopen details from the record.
        rec.ReopenedAtUtc = null;
        rec.ReopenReason = null;
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("Day.Close", "DayClose", rec.Id,
            $"Closed {v.BranchName} {date:yyyy-MM-dd}: net sales {v.NetSales:N2}, " +
            $"cash to bank {v.CashToBank:N2}, still unbanked {v.StillToBank:N2}.", ct);
    }

    public async Task ReopenAsync(Guid branchId, DateOnly date, string reason, CancellationToken ct = default)
    {
        await perms.RequireAsync(Permission.ViewReports, ct);
        if (string.IsNullOrWhiteSpace(reason))
            throw new AppException("Give a reason for reopening the day.");

        // Only a closed record matches, so reopening a day that is not closed fails. The stored
        // totals are kept until the next close overwrites them.
        var rec = await db.DayCloses.FirstOrDefaultAsync(
            x => x.BranchId == branchId && x.BusinessDate == date && x.IsClosed, ct)
            ?? throw new AppException("That day is not closed.");

        rec.IsClosed = false;
        rec.ReopenedAtUtc = clock.UtcNow;
        rec.ReopenReason = reason.Trim();
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("Day.Reopen", "DayClose", rec.Id,
            $"Reopened {date:yyyy-MM-dd}: {reason.Trim()}.", ct);
    }
}
