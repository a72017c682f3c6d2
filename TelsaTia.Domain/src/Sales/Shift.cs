/*
 * Tracks one cashier's cash-drawer session on a terminal, from its opening float to its close.
 * Close records the counted cash and works out what the drawer should hold from the float, the
 * sales' net cash and the paid-in and paid-out movements. It stores the difference between the two
 * as Variance.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

/// <summary>
/// Cash management session. A terminal has exactly one open shift at a time.
/// </summary>
public class Shift : TenantEntity
{
    public Guid BranchId { get; set; }
    public Guid TerminalId { get; set; }
    public Guid CashierId { get; set; }

    public DateTime OpenedAtUtc { get; set; }
    public decimal OpeningFloat { get; set; }

    public DateTime? ClosedAtUtc { get; set; }
    public decimal? DeclaredCash { get; set; }
    public decimal? ExpectedCash { get; set; }

    /// <summary>
    /// Signed sum of paid-in / paid-out cash recorded during this shift. Added to ExpectedCash
    /// at close so the cashier doesn't need to count it manually. Default 0.
    /// </summary>
    public decimal CashMovementsTotal { get; set; }

    public decimal? Variance { get; set; }
    public ShiftStatus Status { get; set; }

    /// <summary>
    /// Rejects a second close. A float of 200.00, netCashFromSales of 1,350.50 and movements of
    /// −100.00 give ExpectedCash 1,450.50. Declaring 1,440.50 then yields a Variance of −10.00, so
    /// a negative variance means the drawer is short.
    /// </summary>
    public void Close(decimal declaredCash, decimal netCashFromSales, DateTime nowUtc, decimal cashMovements = 0m)
    {
        if (Status == ShiftStatus.Closed) throw new DomainException("Shift is already closed.");

        DeclaredCash = Money.Round(declaredCash);
        CashMovementsTotal = Money.Round(cashMovements);
        ExpectedCash = Money.Round(OpeningFloat + netCashFromSales + CashMovementsTotal);
        Variance = DeclaredCash - ExpectedCash;
        ClosedAtUtc = nowUtc;
        Status = ShiftStatus.Closed;
    }
}
