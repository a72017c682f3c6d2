/*
 * The ICurrentContext used when the host registers none: no signed-in user, no branch or till,
 * and the tenant pinned by AmbientTenant (Guid.Empty outside a pinned scope).
 */
using TelsaTia.Application.Abstractions;

namespace TelsaTia.Infrastructure.Services;

/// <summary>Background/system identity: whoever pinned <see cref="AmbientTenant"/>, else nobody.</summary>
public sealed class SystemCurrentContext : ICurrentContext
{
    public Guid TenantId => AmbientTenant.Current;
    public Guid? UserId => null;
    public string UserName => "system";
    public Guid? BranchId => null;
    public Guid? TerminalId => null;
}
