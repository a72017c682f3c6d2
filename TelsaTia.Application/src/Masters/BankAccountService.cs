/*
 * Manages a tenant's bank accounts: listing with per-account deposit totals, summing deposits with
 * no account, saving with a per-tenant name uniqueness check, soft-deleting and restoring. Every
 * lookup and name check filters bank accounts by the current context's tenant. Each write saves
 * first and then records an audit entry.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Application.Support;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Masters;

/// <summary>Maintain bank accounts, into which collected money is deposited.</summary>
public sealed class BankAccountService(IAppDbContext db, ICurrentContext ctx, AuditLogService audit)
{
    /// <summary>
    /// Matching both tenant and id means an id from another tenant raises NotFoundException, just
    /// as an unknown one does.
    /// </summary>
    private async Task<BankAccount> FindAsync(Guid id, CancellationToken ct)
        => await db.BankAccounts.FirstOrDefaultAsync(a => a.TenantId == ctx.TenantId && a.Id == id, ct)
           ?? throw new NotFoundException("Bank account");

    /// <summary>List bank accounts, optionally including soft-deleted ones, with deposit totals.</summary>
    public async Task<IReadOnlyList<BankAccountRow>> ListAsync(bool includeDeleted, CancellationToken ct = default)
    {
        IQueryable<BankAccount> query = db.BankAccounts.AsNoTracking().Where(a => a.TenantId == ctx.TenantId);
        if (!includeDeleted)
        {
            query = query.Where(a => !a.IsDeleted);
        }

        var accounts = await query.OrderBy(a => a.Name).ToListAsync(ct);
        // Deposit rows are loaded first and then grouped in memory by account id. The totals
        // include only deposits that are not voided and have an account.
        var deposited = (await db.CashMovements.AsNoTracking()
                .Where(m => m.Type == CashMovementType.Deposit && !m.IsVoided && m.BankAccountId != null)
                .ToListAsync(ct))
            .GroupBy(m => m.BankAccountId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(m => m.Amount));

        // GetValueOrDefault gives 0 to accounts without deposits, so every listed account gets a
        // row.
        return accounts.Select(a => new BankAccountRow(a.Id, a.Name, a.BankName, a.AccountNo, a.BranchName,
            a.IsActive, a.IsDeleted, deposited.GetValueOrDefault(a.Id))).ToList();
    }

    /// <summary>Total collected cash still on hand — i.e. not yet deposited into any account.</summary>
    public async Task<decimal> UndepositedTotalAsync(CancellationToken ct = default)
        => await db.CashMovements.AsNoTracking()
            .Where(m => m.Type == CashMovementType.Deposit && !m.IsVoided && m.BankAccountId == null)
            .SumAsync(m => m.Amount, ct);

    /// <summary>Create or update a bank account.</summary>
    public async Task<Guid> SaveAsync(BankAccountEdit m, CancellationToken ct = default)
    {
        var name = Guard.Required(m.Name, "Name");
        var bankName = Guard.Required(m.BankName, "Bank");
        var accountNo = Guard.Required(m.AccountNo, "Account number");

        // Soft-deleted accounts are not excluded, so a deleted account's name still blocks reuse.
        // On create, m.Id is null, so `a.Id != m.Id` holds for every row and any same-named
        // account rejects the save.
        if (await db.BankAccounts.AnyAsync(a => a.TenantId == ctx.TenantId && a.Name == name && a.Id != m.Id, ct))
        {
            throw new AppException($"'{name}' already exists.", 400);
        }

        // A null Id adds a new tracked entity stamped with the current tenant. Otherwise the
        // existing account is loaded, or NotFoundException is thrown.
        var a = m.Id is { } id ? await FindAsync(id, ct) : db.BankAccounts.Add(new BankAccount { TenantId = ctx.TenantId }).Entity;
        a.Name = name;
        a.BankName = bankName;
        a.AccountNo = accountNo;
        a.BranchName = m.BranchName?.Trim();
        a.IsActive = m.IsActive;
        await db.SaveChangesAsync(ct);

        // Logging runs after SaveChangesAsync, so the entry records the saved account's id. m.Id
        // picks Create or Update.
        await audit.LogAsync(m.Id is null ? "BankAccount.Create" : "BankAccount.Update", "BankAccount", a.Id,
            $"{(m.Id is null ? "Added" : "Updated")} bank account '{a.Name}' ({a.BankName}).", ct);
        return a.Id;
    }

    /// <summary>Soft-delete a bank account that has no deposits recorded against it.</summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var a = await FindAsync(id, ct);
        // Any movement with this account id blocks deletion, including voided ones.
        if (await db.CashMovements.AnyAsync(m => m.BankAccountId == id, ct))
        {
            throw new AppException($"'{a.Name}' has deposits recorded against it. Make it inactive instead.", 400);
        }

        a.IsDeleted = true;
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("BankAccount.Delete", "BankAccount", a.Id, $"Deleted bank account '{a.Name}'.", ct);
    }

    /// <summary>Restore a previously deleted bank account.</summary>
    public async Task RestoreAsync(Guid id, CancellationToken ct = default)
    {
        // FindAsync does not filter on IsDeleted, so restoring an account that is not deleted just
        // saves it unchanged and still logs.
        var a = await FindAsync(id, ct);
        a.IsDeleted = false;
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("BankAccount.Restore", "BankAccount", a.Id, $"Restored bank account '{a.Name}'.", ct);
    }
}
