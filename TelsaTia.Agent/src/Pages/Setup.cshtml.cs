/*
 * Activates the till with a one-time code. GET shows the form, prefilled with any stored cloud
 * address. POST calls the cloud's activation and stores the returned identity with the device
 * token protected by the vault. It then mirrors the terminal locally and runs one full sync. An
 * already activated till is redirected home.
 */
using TelsaTia.Agent.Sync;
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Tenancy;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Agent.Pages;

public sealed class SetupModel(AgentConfigStore store, CloudClient cloud,
    TokenVault vault, IAppDbContext db, SyncEngine engine)
    : PageModel
{
    [BindProperty] public string CloudUrl { get; set; } = "https://";
    [BindProperty] public string Code { get; set; } = "";
    public string? Error { get; private set; }

    public IActionResult OnGet()
    {
        if (store.Current.IsActivated) return Redirect("/");
        if (!string.IsNullOrEmpty(store.Current.CloudUrl)) CloudUrl = store.Current.CloudUrl;
        return Page();
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        if (store.Current.IsActivated) return Redirect("/");
        try
        {
            // Surrounding whitespace and all trailing slashes are removed before the address is
            // used and stored.
            var url = (CloudUrl ?? "").Trim().TrimEnd('/');
            var resp = await cloud.ActivateAsync(url, Code, ct);

            store.Update(c =>
            {
                c.CloudUrl = url;
                c.TenantId = resp.TenantId;
                c.TenantName = resp.TenantName;
                c.BranchId = resp.BranchId;
                c.BranchCode = resp.BranchCode;
                c.BranchName = resp.BranchName;
                c.TerminalId = resp.TerminalId;
                c.TerminalCode = resp.TerminalCode;
                c.ProtectedToken = vault.Protect(resp.DeviceToken);
            });

            // Mirror the terminal locally so the cashier login has something
            // to read while offline.
            var local = await db.Terminals.IgnoreQueryFilters()
                .AnyAsync(t => t.Id == resp.TerminalId, ct);
            // Query filters are bypassed, so any existing row with this id is found and not
            // inserted twice.
            if (!local)
            {
                db.Terminals.Add(new Terminal
                {
                    Id = resp.TerminalId, TenantId = resp.TenantId,
                    BranchId = resp.BranchId,
                    Code = resp.TerminalCode, Name = resp.TerminalCode,
                    Kind = TerminalKind.Pos, ActivatedAtUtc = DateTime.UtcNow,
                    MachineName = Environment.MachineName
                });
                await db.SaveChangesAsync(ct);
            }

            // Pull catalog + policy + cashiers before the first till opens.
            await engine.RunOnceAsync(includeStock: true, ct);
            // RunOnceAsync absorbs cloud and network failures of this first sync into SyncStatus,
            // so activation still ends at /Login.
            return Redirect("/Login");
        }
        catch (Exception ex) when (ex is CloudException
            or HttpRequestException or TaskCanceledException
            or UriFormatException or InvalidOperationException)
        {
            // Shown on the re-rendered form, which keeps the entered address and code.
            Error = ex.Message;
            return Page();
        }
    }
}
