/*
 * Plain records carrying terminal data: a listing row, a newly created terminal with its expiring
 * activation code, and the terminal, tenant and branch an activation resolves to.
 */
using TelsaTia.Domain.Tenancy;

namespace TelsaTia.Application.Admin;

public sealed record TerminalRow(Guid Id, string BranchName, string Code, string? Name, TerminalKind Kind,
    DateTime? ActivatedAtUtc, DateTime? LastSeenAtUtc, DateTime? LastPushAtUtc,
    string? MachineName, string? AppVersion,
    bool IsActive, bool AwaitingActivation);

public sealed record NewTerminal(Guid TerminalId, string Code, string ActivationCode,
    DateTime ExpiresAtUtc);

public sealed record TerminalActivation(Terminal Terminal, Tenant Tenant, Branch Branch);
