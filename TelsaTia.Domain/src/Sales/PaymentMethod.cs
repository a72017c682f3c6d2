/*
 * How a payment is tendered; the later names alias earlier ones, for example OnAccount is Credit
 * and RedeemPoints is Loyalty.
 */
namespace TelsaTia.Domain.Sales;

public enum PaymentMethod
{
    Cash,
    Card,
    EWallet,
    BankTransfer,
    Cheque,
    Credit,
    CustomerCredit,
    Loyalty,
    Advance,
    OnAccount = Credit,
    RepairAdvance = Advance,
    AdvanceCredit = Advance,
    LoyaltyPoints = Loyalty,
    RedeemPoints = Loyalty,
    Transfer = BankTransfer,
}
