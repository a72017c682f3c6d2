/*
 * Shows the till's sign-in list and checks the PIN for the chosen person. A GET and a failed POST
 * both load every active user who has a PIN and belongs to this branch or to no branch. A
 * successful POST signs in with a cookie that carries the tenant, branch and terminal from the
 * current agent config, then sends the user to /Pos.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Domain.Tenancy;
using TelsaTia.PosUi;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Agent.Pages;

/// <summary>
/// The till's sign-in. It lists only the active people with a PIN that this branch can see.
/// </summary>
public sealed class LoginModel(IAppDbContext db, AccountService accounts, AgentConfigStore store) : PageModel
{
    public IReadOnlyList<TillUser> Users { get; private set; } = [];
    public string? Error { get; private set; }

    private async Task LoadAsync(CancellationToken ct)
    {
        var branch = store.Current.BranchId;
        Users = await db.Users.AsNoTracking()
            .Where(u => u.IsActive && u.PinHash != null && (u.BranchId == null || u.BranchId == branch))
            .OrderBy(u => u.FullName)
            .Select(u => new TillUser(u.Id, u.FullName, u.Role.ToString()))
            .ToListAsync(ct);
    }

    public Task OnGetAsync(CancellationToken ct) => LoadAsync(ct);

    public async Task<IActionResult> OnPostAsync(Guid userId, string pin, CancellationToken ct)
    {
        var cfg = store.Current;

        SignedInUser? user = null; string? lockedOut = null;
        // A null pin is passed on as an empty string. An AppException's message becomes the error
        // text, and a null result falls back to "Wrong PIN."
        try { user = await accounts.PinLoginAsync(userId, pin ?? "", cfg.BranchId, ct); }
        catch (AppException ex) { lockedOut = ex.Message; }

        if (user is null)
        {
            Error = lockedOut ?? "Wrong PIN.";
            // Returning Page() from a POST does not run OnGetAsync, so the list is loaded here or
            // the view would show no users.
            await LoadAsync(ct);
            return Page();
        }

        await HttpContext.SignInAsync("Cookies", PosClaims.Principal(
            "Cookies", cfg.TenantId, user.UserId, user.FullName, user.Role.ToString(),
            cfg.BranchId, cfg.TerminalId));

        return Redirect("/Pos");
    }
}
