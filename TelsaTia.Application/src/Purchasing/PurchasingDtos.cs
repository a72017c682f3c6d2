namespace TelsaTia.Application.Purchasing;

using TelsaTia.Domain.Purchasing;

/// <summary>One cleared-but-not-fully-paid GRN from an approved capture (for the supplier statement / aging).</summary>
public sealed record OpenGrnDto(Guid GoodsReceiptId, string DocumentNo, string SupplierInvoiceNo,
    DateOnly ReceivedDate, DateOnly? DueDate, decimal Total, decimal Settled, decimal Outstanding, int DaysOverdue);

/// <summary>An unapplied supplier credit (for settlement).</summary>
public sealed record SupplierCreditDto(SupplierCreditType Type, Guid SourceId, string DocumentNo,
    DateOnly Date, decimal Amount, decimal Applied, decimal Unapplied);

/// <summary>One supplier statement line with its running balance.</summary>
public sealed record SupplierStatementLineDto(DateOnly Date, string DocumentNo, string Description,
    decimal Debit, decimal Credit, decimal Balance);

/// <summary>Supplier allocation row for settlement detail.</summary>
public sealed record SupplierAllocationDto(Guid Id, string SourceNo, string GrnNo, decimal Amount, DateTime AllocatedAtUtc);
