/*
 * Builds the claims principal used at sign-in and reads GUID claims back from it. Tenant, name and
 * role claims are always present. User, branch and terminal IDs are added only when supplied, so a
 * terminal identity can carry no user ID.
 */
using System.Security.Claims;

namespace TelsaTia.PosUi;

public static class PosClaims
{
    public const string UserId = "uid";
    public const string TenantId = "tid";
    public const string BranchId = "bid";
    public const string TerminalId = "term";
    public const string Name = "name";
    public const string Role = "role";
    public const string TerminalRole = "terminal";

    public static ClaimsPrincipal Principal(string scheme, Guid tenantId, Guid? userId,
        string name, string role, Guid? branchId = null, Guid? terminalId = null)
    {
        var claims = new List<Claim>
        {
            new(TenantId, tenantId.ToString()),
            new(Name, name),
            new(Role, role)
        };
        if (userId is not null) claims.Add(new Claim(UserId, userId.Value.ToString()));
        if (branchId is not null) claims.Add(new Claim(BranchId, branchId.Value.ToString()));
        if (terminalId is not null) claims.Add(new Claim(TerminalId, terminalId.Value.ToString()));
        // Naming the name and role claim types makes Identity.Name and IsInRole read the short
        // keys above.
        return new ClaimsPrincipal(new ClaimsIdentity(claims, scheme, Name, Role));
    }

    /// <summary>
    /// Yields null when the user or claim is missing or its value is not a GUID; only the first
    /// matching claim is read.
    /// </summary>
    public static Guid? GetGuid(this ClaimsPrincipal? user, string type)
        => Guid.TryParse(user?.FindFirst(type)?.Value, out var id) ? id : null;
}
