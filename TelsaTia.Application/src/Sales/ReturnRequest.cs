using TelsaTia.Domain.Sales;

namespace TelsaTia.Application.Sales;

/// <summary>One line being returned against an original sale.</summary>
public sealed record ReturnLineInput(Guid LineId, decimal Quantity);

/// <summary>A request to process a return against a completed sale.</summary>
public sealed record ReturnRequest(
    Guid OriginalSaleId,
    IReadOnlyList<ReturnLineInput> Lines,
    PaymentMethod RefundMethod,
    string Reason,
    Guid? BranchId = null,
    Guid? ClientId = null);
