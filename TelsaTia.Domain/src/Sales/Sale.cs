/*
 * Models one bill or return as an aggregate that owns its lines and payments. Callers add items
 * with AddLine and tender with AddPayment, and may spread a bill-wide discount with
 * ApplyBillDiscount. They then call Complete, which reruns Recalculate and validates the tender
 * before setting Status to Completed. Amounts are stored unsigned for both sales and returns, and
 * Sign makes a return negative in NetCash. Credit and CustomerCredit payments are read back
 * through OnAccountAmount and CustomerCreditUsed, and on completion either one requires a
 * customer.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Sales;

/// <summary>
/// A single receipt. Lines and payments live on the aggregate because POS queries are always
/// "one bill with its contents" and never this table without them.
/// </summary>
public class Sale : TenantEntity
{
    public Guid BranchId { get; set; }
    public string DocumentNo { get; set; } = "";

    public Guid TerminalId { get; set; }
    public Guid? ShiftId { get; set; }

    public SaleKind Kind { get; set; }
    /// <summary>For a return: the original sale being refunded.</summary>
    public Guid? ReturnOfSaleId { get; set; }
    /// <summary>
    /// Within this class only Complete writes Status, setting it to Completed once every check has
    /// passed.
    /// </summary>
    public SaleStatus Status { get; set; }

    public OrderType OrderType { get; set; }
    /// <summary>The table this sale was seated at, if any. Chosen at dispatch; not a reservation.</summary>
    public Guid? TableId { get; set; }

    public Guid CashierId { get; set; }

    /// <summary>Set when the customer is registered; <see cref="CustomerName"/> is snapshotted either way.</summary>
    public Guid? CustomerId { get; set; }
    public string? CustomerName { get; set; }

    /// <summary>Prescription details for a pharmacy sale, printed on the label.</summary>
    public string? PrescriptionNo { get; set; }
    /// <summary>The doctor who wrote the prescription.</summary>
    public string? PrescriberName { get; set; }
    /// <summary>Who the medicine is for, when it isn't the person buying it.</summary>
    public string? PatientName { get; set; }
    public bool AgeVerified { get; set; }

    public string? Note { get; set; }
    /// <summary>For a return: why the items are coming back, printed on the return receipt.</summary>
    public string? ReturnReason { get; set; }

    /// <summary>The quotation this bill was built from, when it was opened by converting one.</summary>
    public Guid? QuotationId { get; set; }
    /// <summary>Payment date for credit-terms (B2B) sales; null for an ordinary cash sale.</summary>
    public DateOnly? DueDate { get; set; }
    /// <summary>Pre-tax total of lines before line discounts.</summary>
    public decimal SubTotal { get; set; }
    /// <summary>Line discounts + bill-level discount, combined, for quick display.</summary>
    public decimal DiscountTotal { get; set; }
    /// <summary>The manual discount applied to the whole bill at the totals screen (not a line special).</summary>
    public decimal BillDiscountTotal { get; set; }
    /// <summary>The discount as a percentage, when the cashier took one off the whole bill. Null when
    /// it was a flat amount. Kept so the receipt can say "less 10%" instead of a bare figure.</summary>
    public decimal? BillDiscountPercent { get; set; }
    /// <summary>The supervisor who unlocked a discount, when a cashier needed one. Null when the cashier
    /// had the authority themselves — then <see cref="CashierId"/> is the one who acted.</summary>
    public Guid? AuthorizedByUserId { get; set; }
    /// <summary>Captured at the moment of override so the bill records who approved it even if the
    /// supervisor is later deactivated.</summary>
    public string? AuthorizedByName { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    /// <summary>What the customer has actually handed over.</summary>
    public decimal PaidTotal { get; set; }
    public decimal ChangeDue { get; set; }

    public DateTime OccurredAtUtc { get; set; }

    /// <summary>
    /// Completed-at timestamp. Set when the cart transitions to <see cref="SaleStatus.Completed"/>;
    /// stays null for held bills so dashboards and refund anchoring can distinguish "rung up" from
    /// "parked".
    /// </summary>
    public DateTime? ReceivedAtUtc { get; set; }

    /// <summary>Sale = +1, Return = -1, so every total can be computed once with Sign.</summary>
    public int Sign => Kind == SaleKind.Return ? -1 : 1;

    /// <summary>Whatever was left to pay, carried as the customer's on-account balance.</summary>
    public decimal OnAccountAmount =>
        Payments.Where(p => p.Method == PaymentMethod.Credit).Sum(p => p.Amount);

    /// <summary>Funds drawn from the account's existing balance — a credit note spend.</summary>
    public decimal CustomerCreditUsed =>
        Payments.Where(p => p.Method == PaymentMethod.CustomerCredit).Sum(p => p.Amount);

    /// <summary>
    /// AddLine appends to this list. Recalculate and ApplyBillDiscount both walk it to work out
    /// shares and totals.
    /// </summary>
    public List<SaleLine> Lines { get; set; } = new();
    /// <summary>
    /// PaidTotal is the plain sum of these amounts. A refund on a return is stored here as a
    /// positive amount.
    /// </summary>
    public List<SalePayment> Payments { get; set; } = new();

    /// <summary>
    /// Validates and appends one line and returns it, so the caller can fill fields not taken here.
    /// Quantity must be above zero and price non-negative. The discount must lie between zero and
    /// the unrounded quantity × price: for 3 × 4.00 a discount up to 12.00 passes and 12.01 throws.
    /// TaxAmount and LineTotal stay unset until Recalculate runs.
    /// </summary>
    public SaleLine AddLine(Guid productId, Guid? batchId, string description,
        decimal quantity, decimal unitPrice, decimal discountAmount, decimal taxRate, decimal unitCost)
    {
        if (quantity <= 0) throw new DomainException("Quantity must be greater than zero.");
        if (unitPrice < 0) throw new DomainException("Price cannot be negative.");
        if (discountAmount < 0 || discountAmount > quantity * unitPrice)
            throw new DomainException($"Invalid discount on '{description}'.");

        // LineNo counts from 1 in the order lines are added. ApplyBillDiscount sorts by it to
        // decide which line takes the rounding remainder.
        var line = new SaleLine
        {
            SaleId = Id,
            LineNo = Lines.Count + 1,
            ProductId = productId,
            BatchId = batchId,
            // Snapshot the name and cost: the catalogue can change tomorrow, this bill must not.
            Description = description,
            Quantity = quantity,
            UnitPrice = unitPrice,
            DiscountAmount = Money.Round(discountAmount),
            TaxRate = taxRate,
            UnitCost = unitCost,
        };
        Lines.Add(line);
        return line;
    }

    /// <summary>
    /// Appends one tender, rounded with Money.Round, and the amount must be above zero. Several
    /// payments of the same method are allowed and simply add up.
    /// </summary>
    public void AddPayment(PaymentMethod method, decimal amount, string? reference = null)
    {
        if (amount <= 0) throw new DomainException("Payment amount must be greater than zero.");
        Payments.Add(new SalePayment { SaleId = Id, Method = method, Amount = Money.Round(amount), Reference = reference });
    }

    /// <summary>
    /// Exclusive: tax added on top.   Inclusive: tax is already inside the price, so peel it out.
    /// </summary>
    public void Recalculate(bool pricesIncludeTax)
    {
        // Each line's taxable base is its rounded gross less its own discount and its
        // bill-discount share. For 2 × 57.50 at 15% with no discounts, inclusive pricing gives tax
        // 115 × 15 / 115 = 15.00 and LineTotal 115.00. Exclusive pricing gives tax 17.25 and
        // LineTotal 132.25.
        decimal sub = 0, disc = 0, tax = 0;
        foreach (var l in Lines)
        {
            var lineGross = Money.Round(l.Quantity * l.UnitPrice);
            var taxable = lineGross - l.DiscountAmount - l.BillDiscount;
            l.TaxAmount = pricesIncludeTax
                ? Money.Round(taxable * l.TaxRate / (100 + l.TaxRate))
                : Money.Round(taxable * l.TaxRate / 100);
            l.LineTotal = pricesIncludeTax ? taxable : taxable + l.TaxAmount;

            sub += lineGross;
            // disc holds both discount kinds, so GrandTotal below subtracts the bill discount
            // exactly once.
            disc += l.DiscountAmount + l.BillDiscount;
            tax += l.TaxAmount;
        }
        SubTotal = sub;
        DiscountTotal = disc;
        BillDiscountTotal = Lines.Sum(l => l.BillDiscount);
        TaxTotal = tax;
        // Tax is added only for exclusive pricing. In the example that gives 115.00 against
        // 132.25.
        GrandTotal = pricesIncludeTax ? sub - disc : sub - disc + tax;

        // Summed again from the payments on every call, so the checks in Complete see the current
        // tender.
        PaidTotal = Payments.Sum(p => p.Amount);
    }

    /// <summary>
    /// Spread a discount across the bill's lines. Give a percentage or a flat amount (not both); the
    /// discount is shared in proportion to each line's net (after its own line discount), so it can
    /// never exceed what the bill is worth. Zero / null clears it. Call <see cref="Recalculate"/> after.
    /// </summary>
    public void ApplyBillDiscount(decimal? percent, decimal? amount)
    {
        // Each call starts from scratch. Old shares and the stored percent are cleared first, so
        // calling with both arguments null removes an earlier bill discount.
        foreach (var l in Lines) l.BillDiscount = 0;
        BillDiscountPercent = null;
        if (percent is null && amount is null) return;

        // The bill net: each line's value after its own line discount (matches the lines' net-of-discount).
        var net = Lines.Sum(l => Money.Round(l.Quantity * l.UnitPrice) - l.DiscountAmount);

        decimal total;
        // When both arguments are given, the percent branch runs and the amount is ignored. A
        // percent of zero or less leaves the discount cleared, and one above 100 throws. For
        // example, a net of 80.00 at 10% gives a total of 8.00.
        if (percent is decimal p)
        {
            if (p <= 0) return;
            if (p > 100) throw new DomainException("Bill discount cannot be more than 100%.");
            total = Money.Round(net * p / 100m);
            BillDiscountPercent = p; // remember the rate, so the receipt can print it
        }
        else
        {
            // Reached only when percent is null, and the early return above guarantees that amount
            // then has a value.
            total = Money.Round(amount!.Value);
            if (total <= 0) return;
        }
        // An amount larger than the bill net throws rather than being clipped to fit.
        if (total > net) throw new DomainException($"Bill discount {total:0.00} is more than the bill {net:0.00}.");
        // Only the percent branch can arrive here with a zero net, where it yields a zero total.
        // This return comes before the division by net below.
        if (net == 0) return;

        // Allocate pro-rata on each line's net (after its own line discount), capping each share by that
        // net so no LineTotal can go negative during Recalculate. The last line takes what is left.
        var remaining = total;
        var ordered = Lines.OrderBy(l => l.LineNo).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            var l = ordered[i];
            var lineNet = Money.Round(l.Quantity * l.UnitPrice) - l.DiscountAmount;
            // Each line before the last gets total × lineNet / net, rounded and limited to what
            // remains, and the last line gets the remainder. Nets of 60.00 and 40.00 with a total
            // of 10.00 give shares of 6.00 and 4.00.
            var share = i == ordered.Count - 1 ? remaining : Math.Min(remaining, Money.Round(total * lineNet / net));
            share = Math.Min(share, lineNet);          // never let the line go negative
            l.BillDiscount = share;
            remaining -= share;
        }
        // Drop any remainder onto the line with the largest net to absorb rounding numbers exactly.
        if (remaining > 0)
        {
            // Runs only when capping a share at its line net left part of the total unplaced. The
            // line with the most net left after its share takes all of it.
            var biggest = ordered.OrderByDescending(l => Money.Round(l.Quantity * l.UnitPrice) - l.DiscountAmount - l.BillDiscount).First();
            biggest.BillDiscount += remaining;
        }
    }

    /// <summary>
    /// Refreshes the totals, applies the customer, refund and tender rules, sets ChangeDue, and
    /// only then marks the bill Completed, so a failed check leaves Status as it was. It does not
    /// reapply a bill discount, so ApplyBillDiscount has to run before it.
    /// </summary>
    public void Complete(bool pricesIncludeTax)
    {
        if (Lines.Count == 0) throw new DomainException("A sale needs at least one line.");
        // Run here so the payment checks below compare current figures, not ones left over from an
        // earlier Recalculate.
        Recalculate(pricesIncludeTax);

        // A balance against this customer — CreditSale (their own funds) and OnAccount (a debt they
        // now owe) inherit the customer; a walk-in who pays short has nothing to be carried against.
        if ((OnAccountAmount > 0 || CustomerCreditUsed > 0) && CustomerId is null)
            throw new DomainException("Select a customer for an on-account payment or credit note.");

        if (Kind == SaleKind.Return)
        {
            // No refunds out of a credit note: the return itself is what creates new balance.
            if (CustomerCreditUsed > 0)
                throw new DomainException("A refund cannot be paid from customer credit.");
            // A return must be refunded to the cent and never gives change. A 30.00 return with a
            // 20.00 refund throws.
            if (PaidTotal != GrandTotal)
                throw new DomainException("Refund amount must equal the return total.");
            ChangeDue = 0;
        }
        else
        {
            if (PaidTotal < GrandTotal)
                throw new DomainException($"Payment short by {GrandTotal - PaidTotal:0.00}.");
            // Overpayment is legal only as cash. Over-tendering by keying a card amount too high would
            // let the cashier hand back cash for money that never moved.
            var change = PaidTotal - GrandTotal;
            var cash = Payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount);
            // For a total of 47.50, paying 50.00 cash gives 2.50 change. Paying 30.00 card plus
            // 20.00 cash also passes, since 2.50 ≤ 20.00. Paying 60.00 on card alone throws,
            // because its 12.50 change exceeds zero cash.
            if (change > cash) throw new DomainException("Only cash payments can be over-tendered.");
            ChangeDue = change;
        }

        Status = SaleStatus.Completed;
    }

    /// <summary>What this bill put in (+) or took out (-) of the shift's cash drawer.</summary>
    public decimal NetCash => Sign * (Payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount) - ChangeDue);
}
