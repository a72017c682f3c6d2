using TelsaTia.Domain.Repairs;
using TelsaTia.Domain.Sales;

namespace TelsaTia.Application.Repairs;

/// <summary>One row of the repairs list — everything to render a queue entry
/// without a round-trip to the detail page.</summary>
/// <param name="PromisedDate">When promised back (branch-local date).</param>
/// <param name="Overdue">Promised date has passed and the job is still open.</param>
/// <param name="Technician">Assigned technician, if any.</param>
/// <param name="AdvanceHeld">Sum of the job's recorded payments.</param>
/// <param name="BalanceDue">Total minus AdvanceHeld.</param>
/// <param name="SaleDocumentNo">Set once the job is billed; null until then.</param>
public sealed record RepairRow(
    Guid Id,
    string JobNo,
    RepairStatus Status,
    string CustomerName,
    string Phone,
    string Device,
    string Imei,
    string Fault,
    DateTime ReceivedAtUtc,
    DateOnly? PromisedDate,
    bool Overdue,
    string? Technician,
    decimal Total,
    decimal AdvanceHeld,
    decimal BalanceDue,
    bool IsWarranty,
    string? SaleDocumentNo);

/// <summary>Bill a completed repair: one payment covering the remaining balance.</summary>
public sealed record RepairBilling(
    PaymentMethod Method,
    string? Reference = null);
