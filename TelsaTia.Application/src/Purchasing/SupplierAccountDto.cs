using TelsaTia.Domain.Sales;

namespace TelsaTia.Application.Purchasing;

/// <summary>
/// One supplier's payables position: balance, outstanding amount and unapplied credit, with the
/// open GRNs, credits, statement lines and allocations behind them.
/// </summary>
public sealed record SupplierAccountDto(
    Guid SupplierId,
    string Name,
    decimal Balance,
    decimal Outstanding,
    decimal UnappliedCredit,
    IReadOnlyList<OpenGrnDto> OpenGrns,
    IReadOnlyList<SupplierCreditDto> Credits,
    IReadOnlyList<SupplierStatementLineDto> Statement,
    IReadOnlyList<SupplierAllocationDto> Allocations);
