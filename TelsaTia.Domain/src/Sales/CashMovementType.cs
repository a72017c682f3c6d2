namespace TelsaTia.Domain.Sales;

/// <summary>
/// The callers name one thing by several names: cash taken from the drawer to the safe, later
/// marked as deposited to a bank account, is a PickUp (SafePickup, OutPickup and Deposit are the
/// same value); an expense paid from the drawer is also the CashOut that the cash report sums.
/// </summary>
public enum CashMovementType
{
    CashIn,
    Expense,
    CashOut = Expense,
    PickUp,
    SafePickup = PickUp,
    OutPickup = PickUp,
    Deposit = PickUp,
    InFloatTopUp,
    Adjust,
    Task,
    Sweep,
}
