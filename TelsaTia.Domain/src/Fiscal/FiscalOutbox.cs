using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Fiscal;

/// <summary>One sale's e-invoice (or credit note) on its way to the tax authority.</summary>
public class FiscalOutbox : TenantEntity
{
    public FiscalKind Kind { get; set; }
    public Guid SaleId { get; set; }
    public Guid BranchId { get; set; }
    public Guid TerminalId { get; set; }
    public string InvoiceNo { get; set; } = "";

    public string PayloadJson { get; set; } = "";
    public string PayloadHash { get; set; } = "";
    public string SchemaVersion { get; set; } = "";
    public decimal Total { get; set; }
    public decimal Tax { get; set; }

    /// <summary>The sales mode when the row was captured; Live rows block a change of tax system.</summary>
    public FiscalMode ModeAtCapture { get; set; }
    public FiscalStatus Status { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    /// <summary>When the sale happened.</summary>
    public DateTime OccurredAtUtc { get; set; }
    public DateTime? NextAttemptUtc { get; set; }
    public int Attempts { get; set; }
    public string? Warnings { get; set; }
    public string? LastError { get; set; }

    // What the tax authority answered.
    public string? ExternalId { get; set; }
    public string? SubmissionId { get; set; }
    public DateTime? SentAtUtc { get; set; }
    public string? FiscalNumber { get; set; }
    public string? ValidationUrl { get; set; }
}
