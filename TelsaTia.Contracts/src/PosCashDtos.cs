using TelsaTia.Domain.Sales;

namespace TelsaTia.Contracts;

/// <summary>POS pay-in/pay-out request.</summary>
public sealed record PosCashRequest(CashMovementType Type, decimal Amount, Guid? CategoryId, string? Reference, string? PaidTo, string? Note);

/// <summary>POS pay-in/pay-out result.</summary>
public sealed record PosCashResultDto(string DocumentNo, decimal Amount, string Type, decimal DrawerEffect);

/// <summary>Client-reported runtime error.</summary>
public sealed record PosClientErrorRequest(string Message, string? Detail, string? Path);

/// <summary>Shift-close request: the cashier's counted (declared) cash.</summary>
public sealed record CloseShiftRequest(decimal DeclaredCash);

/// <summary>Kitchen ticket line.</summary>
public sealed record KitchenTicketLine(string Description, decimal Quantity, string? Note);

/// <summary>Kitchen ticket.</summary>
public sealed record KitchenTicketDto(
    string Station, string OrderLabel, string StaffName, DateTime AtUtc, IReadOnlyList<KitchenTicketLine> Lines);

/// <summary>Held order.</summary>
public sealed record HeldOrderDto(Guid Id, string Label, Guid? TableId, string CartJson, DateTime UpdatedAtUtc);
