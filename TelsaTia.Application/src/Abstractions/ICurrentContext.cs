/*
 * Request identity contract; UserId and TerminalId can be null, for example when no one is signed
 * in or a web session has no till.
 */
namespace TelsaTia.Application.Abstractions;

/// <summary>
/// Who is operating and against which shop, for the current request.
/// Handlers read tenant/branch from here —
/// NEVER from the command DTO.
/// </summary>
public interface ICurrentContext
{
    Guid TenantId { get; }
    Guid? UserId { get; }
    string UserName { get; }
    Guid? BranchId { get; }
    Guid? TerminalId { get; }
}
