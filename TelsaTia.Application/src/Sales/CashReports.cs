using TelsaTia.Domain.Sales;

namespace TelsaTia.Application.Sales;

/// <summary>
/// One collection total line for a payment method: its label, kind,
/// total amount and number of items.
/// </summary>
public sealed record CollectionLine(
    PaymentMethod Method,
    string        Label,
    CollectionKind Kind,
    decimal       Amount,
    int           Count);

/// <summary>
/// One shift row on the cash report: opening float, cash sales, pickups,
/// drops and other cash movements, the expected and declared cash with
/// the variance, and the cash to bank against what was deposited.
/// </summary>
public sealed record DayShiftRow(
    Guid ShiftId,
    string Till,
    string Cashier,
    DateTime OpenedAtUtc,
    DateTime? ClosedAtUtc,
    bool IsClosed,
    decimal OpeningFloat,
    decimal CashSales,
    decimal PickupsOut,
    decimal DropsIn,
    decimal OtherCashNet,
    decimal Expected,
    decimal? Declared,
    decimal? Variance,
    decimal CashToBank,
    decimal Deposited);

/// <summary>
/// One cash-to-bank deposit on the cash report, with the bank account,
/// amount, reference and whether it was voided.
/// </summary>
public sealed record DepositRow(
    Guid Id,
    Guid? ShiftId,
    string Till,
    Guid BankAccountId,
    string BankAccountName,
    decimal Amount,
    string Reference,
    string Note,
    string By,
    DateTime CreatedAtUtc,
    bool IsVoided,
    string VoidReason);
