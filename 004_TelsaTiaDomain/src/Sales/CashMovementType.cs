namespace TelsaTia.Domain.Sales;

public enum CashMovementType
{
    CashIn,
    CashOut,
    Expense,
    Deposit,
    SafePickup,
    InFloatTopUp,
    OutPickup,
    PickUp,
    Adjust,
    Task,
    Sweep,
}
