/*
 * Positional records carry the data exchanged between a till and the back office: the activation
 * request, the identity returned for it, and a shift snapshot. ShiftDto's drawer summary
 * parameters all default to null, so a ShiftDto can be built from its seven leading values alone,
 * and the drawer figures are then simply absent.
 */
using TelsaTia.Domain.Sales;

namespace TelsaTia.Contracts;

// ── Activation ────────────────────────────────────────────────────────

public sealed record ActivateTerminalRequest(
    string ActivationCode,
    string MachineName,
    string AppVersion);

/// <summary>
/// As a record, this response compares by value: two instances with the same ids, codes, names and
/// token are equal.
/// </summary>
public sealed record ActivateTerminalResponse(
    Guid TenantId, string TenantName,
    Guid BranchId, string BranchCode, string BranchName,
    Guid TerminalId, string TerminalCode,
    string DeviceToken);

// ── Shift ─────────────────────────────────────────────────────────────

/// <summary>
/// State of a cash shift as seen by the terminal. The optional figures
/// summarise the drawer and the sales taken during the shift.
/// </summary>
public sealed record ShiftDto(
    Guid            Id,
    DateTime        OpenedAtUtc,
    decimal         OpeningFloat,
    ShiftStatus     Status,
    decimal?        ExpectedCash,
    decimal?        DeclaredCash,
    decimal?        Variance,

    // ── Drawer summary ──
    int?                        Bills = null,
    decimal?                    GrossSales = null,
    decimal?                    Discounts = null,
    int?                        ReturnsCount = null,
    decimal?                    ReturnsAmount = null,
    decimal?                    NetSales = null,
    decimal?                    Tax = null,
    decimal?                    DrawerMovements = null,
    decimal?                    CashSales = null,
    IReadOnlyList<ReceiptPaymentDto>? Payments = null);
