/*
 * Tests bank accounts together with cash pick-ups. A pick-up counts as undeposited until it is
 * deposited to an account. After that the account shows it and cannot be deleted, while an unused
 * account can be deleted and restored.
 */
using Microsoft.EntityFrameworkCore;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Masters;
using TelsaTia.Application.Sales;
using TelsaTia.Domain.Sales;
using TelsaTia.Infrastructure.Persistence;
using TelsaTia.Tests.Inventory;

namespace TelsaTia.Tests.Masters;

public class BankingTests
{
    [Fact]
    public async Task A_pickup_deposited_to_a_bank_account_counts_there_and_keeps_the_account_from_deletion()
    {
        var (cloud, main, _) = await StockTests.ShopWithTeaAsync();
        await using var __ = cloud;
        var banks = cloud.Get<BankAccountService>();
        var bank = await banks.SaveAsync(new BankAccountEdit { Name = "Current", BankName = "City Bank", AccountNo = "001" });
        var cash = cloud.Get<CashService>();

        // An expense of 5 recorded away from the till, with its optional fields null, is refused.
        await Assert.ThrowsAsync<AppException>(() => cash.CreateAsync(new CashMovementRequest(CashMovementType.Expense, 5, null, null, null, null, main), atTill: false));
        var pickup = await cash.CreateAsync(new CashMovementRequest(CashMovementType.PickUp, 300, null, null, null, "to safe", main), atTill: false);
        Assert.Equal(300, await banks.UndepositedTotalAsync());

        // Depositing moves the 300 out of the undeposited total and into the account's Deposited
        // figure.
        await cash.DepositAsync(pickup.Id, bank);
        Assert.Equal(0, await banks.UndepositedTotalAsync());
        Assert.Equal(300, Assert.Single(await banks.ListAsync(false)).Deposited);
        // Deletion is refused once a deposit points at the account.
        await Assert.ThrowsAsync<AppException>(() => banks.DeleteAsync(bank));

        var spare = await banks.SaveAsync(new BankAccountEdit { Name = "Spare", BankName = "City Bank", AccountNo = "002" });
        // Once deleted, the spare account drops out of ListAsync(false), and RestoreAsync brings
        // it back.
        await banks.DeleteAsync(spare);
        Assert.DoesNotContain(await banks.ListAsync(false), a => a.Id == spare);
        await banks.RestoreAsync(spare);
        Assert.Contains(await banks.ListAsync(false), a => a.Id == spare);
    }
}
