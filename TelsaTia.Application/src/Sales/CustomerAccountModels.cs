/*
 * Immutable positional records for account data; CustomerAccountDto nests lists of the other
 * shapes, so one instance carries a customer's invoices, credits, statement lines and allocations.
 */
namespace TelsaTia.Application.Sales;

public sealed record StatementLineDto(
    DateTime DateUtc, string DocumentNo, string Description, decimal Debit, decimal Credit, decimal Balance);

public sealed record AllocationDto(
    Guid Id, string SourceNo, string InvoiceNo, decimal Amount, DateTime AllocatedAtUtc);

public sealed record CustomerAccountDto(
    Guid CustomerId, string Name, decimal CreditLimit, decimal Balance, decimal Outstanding,
    decimal UnappliedCredit, IReadOnlyList<OpenInvoiceDto> OpenInvoices,
    IReadOnlyList<CreditItemDto> Credits, IReadOnlyList<StatementLineDto> Statement,
    IReadOnlyList<AllocationDto> Allocations);

/// <summary>
/// Each age band is its own decimal field, so adding a band changes this constructor.
/// </summary>
public sealed record AgingRowDto(
    Guid CustomerId, string Code, string Name, decimal Balance,
    decimal Current, decimal D1To30, decimal D31To60, decimal D61To90, decimal Over90,
    decimal UnappliedCredit);
