/*
 * Builds the onboarding checklist shown after setup to users who hold the back-office login
 * permission, deriving each of five steps from an existence query against live store data.
 * OnboardingChecklist wraps the ordered steps and exposes the done count, whether all are done,
 * and the first unfinished step. The service returns null instead of a checklist when the caller
 * lacks the permission or every step is done.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;
using static TelsaTia.Domain.Tenancy.Permission;
using static TelsaTia.Domain.Sales.SaleKind;
using static TelsaTia.Domain.Tenancy.TerminalKind;

namespace TelsaTia.Application.Admin;

/// <summary>
/// The "do these five things and you are live" checklist the back office shows straight after setup. The checklist turns
/// "empty app + sentence" into "five things, do them in order".
///
/// DERIVED, never stored: every step is read off real data (do you have a product? stock on hand? a PIN on any account? a desktop
/// terminal? a sale?) rather than a flag someone has to set - "I clicked the tick" and "I did the thing" are not the same thing, and
/// only the second one helps the next person.
///
/// Permission-scoped to BackOffice.Login (owner/manager only): it is the same page that holds the database-restore button,
/// because a plain cashier has nothing to do on it.
/// </summary>
public sealed record OnboardingStep(string Key, string Title, string Hint, bool Done);

public sealed record OnboardingChecklist(IReadOnlyList<OnboardingStep> Steps)
{
    public int DoneCount => Steps.Count(s => s.Done);

    /// <summary>
    /// All returns true for an empty list, though the service always builds five steps.
    /// </summary>
    public bool Complete => Steps.All(s => s.Done);

    /// <summary>The first step not yet done - what the back office should lead with.</summary>
    public OnboardingStep? Next => Steps.FirstOrDefault(s => !s.Done);
}

public sealed class OnboardingService
{
    private readonly IAppDbContext db;
    private readonly PermissionService perms;

    public OnboardingService(IAppDbContext db, PermissionService perms)
    {
        this.db = db;
        this.perms = perms;
    }

    /// <summary>Null when the caller may not see the back office at all - creates no noise for a plain cashier - or once every step is done.</summary>
    public async Task<OnboardingChecklist?> ForCurrentUserAsync(CancellationToken ct = default)
    {
        // The permission check runs first, so a caller without the permission triggers none of the
        // queries below.
        if (!await perms.HasAsync(BackOfficeLogin, ct))
        {
            return null;
        }

        var hasProducts = await db.Products.AsNoTracking().AnyAsync(ct);
        // The stock step needs some balance above zero, and the PIN step needs an active user with
        // a PIN hash, not just any user.
        var hasStock = await db.StockBalances.AsNoTracking().AnyAsync(b => b.OnHand > 0, ct);
        var hasPin = await db.Users.AsNoTracking().AnyAsync(u => u.IsActive && u.PinHash != null, ct);
        // Only active terminals of the Server kind satisfy the till step, and only sales of the
        // Original kind satisfy the sale step.
        var hasTills = await db.Terminals.AsNoTracking().AnyAsync(t => t.Kind == Server && t.IsActive, ct);
        var hasSales = await db.Sales.AsNoTracking().AnyAsync(s => s.Kind == Original, ct);

        // Order matters: Next returns the first undone step in this list, so an unfinished product
        // step always comes before stock, PIN, till or sale.
        IReadOnlyList<OnboardingStep> steps =
        [
            new OnboardingStep("product", "Add your first product",
                "A name and a price is enough - you can import the rest from a spreadsheet.", hasProducts),
            new OnboardingStep("stock", "Receive some stock",
                "Tell the system what is on the shelf, so it can count down as you sell.", hasStock),
            new OnboardingStep("pin", "Set a till PIN",
                "Cashiers sign in at the till with a 4-digit PIN. Set yours first.", hasPin),
            new OnboardingStep("till", "Link a desktop till",
                "Optional if you sell from the browser - this is the one that keeps working with no internet.", hasTills),
            new OnboardingStep("sale", "Ring up your first sale",
                "Open the till, scan or pick an item, take payment.", hasSales)
        ];

        var checklist = new OnboardingChecklist(steps);
        return checklist.Complete ? null : checklist;
    }
}
