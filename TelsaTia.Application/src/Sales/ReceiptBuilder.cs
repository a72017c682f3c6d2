/*
 * Turns a sale and its tenant into a receipt model, looking up the branch, cashier name and batch
 * numbers with untracked queries. It then formats the header, line descriptions and payment
 * entries. Totals, payments and change are copied from the sale, not recomputed.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Contracts;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Sales;

/// <summary>Builds the printable receipt model for a sale.</summary>
public sealed class ReceiptBuilder(IAppDbContext db)
{
    /// <summary>
    /// Lines and payments are read from the sale in memory, so only those already on it appear on
    /// the receipt.
    /// </summary>
    public async Task<ReceiptDto> BuildAsync(Sale sale, Domain.Tenancy.Tenant tenant, CancellationToken ct = default)
    {
        var branch = await db.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == sale.BranchId, ct);

        var header = new List<string> { tenant.Name };
        // When no branch row matches, the header holds only the tenant name, plus the licence line
        // if it applies.
        if (branch is not null)
        {
            header.Add(branch.Name);
            if (!string.IsNullOrWhiteSpace(branch.Address)) header.Add(branch.Address!);
            if (!string.IsNullOrWhiteSpace(branch.Phone)) header.Add($"Tel: {branch.Phone}");
        }
        // The licence line needs both the feature flag and a non-blank licence number.
        if (tenant.Has(FeatureFlags.ExciseCompliance) && !string.IsNullOrWhiteSpace(tenant.ExciseLicenceNo))
            header.Add($"Excise licence: {tenant.ExciseLicenceNo}");
        // A missing cashier yields an empty string rather than null.
        var cashier = await db.Users.AsNoTracking()
            .Where(u => u.Id == sale.CashierId).Select(u => u.FullName).FirstOrDefaultAsync(ct) ?? "";

        // Batch-tracked lines carry the batch used so they can be traced from POS alone.
        var batchIds = sale.Lines.Where(l => l.BatchId.HasValue)
                                  .Select(l => l.BatchId!.Value).Distinct().ToList();
        // The query is skipped when no line carries a batch. A line whose batch id has no match
        // gets a null batch number.
        var batchNos = batchIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Batches.AsNoTracking().Where(b => batchIds.Contains(b.Id))
                      .ToDictionaryAsync(b => b.Id, b => b.BatchNo, ct);

        // Lines are printed in LineNo order, whatever their order in the collection.
        var lines = sale.Lines.OrderBy(l => l.LineNo).Select(l =>
        {
            // A line with serial "123" reads "Phone [IMEI/SN 123]". The warranty suffix is left
            // off lines that return an earlier line.
            var desc = l.Description
                       + (l.SerialNo is null ? "" : $" [IMEI/SN {l.SerialNo}]")
                       + (l.WarrantyUntil is { } wty && l.ReturnOfLineId is null
                           ? $" (warranty to {wty:yyyy-MM-dd})" : "");
            return new ReceiptLineDto(
                desc, l.Quantity, l.UnitPrice, l.DiscountAmount, l.LineTotal,
                l.BatchId.HasValue && batchNos.TryGetValue(l.BatchId.Value, out var bno) ? bno : null,
                l.BillDiscount);
        }).ToList();

        // Title and IsReturn both come from the sale kind. OpenDrawer is true if any payment is
        // cash.
        return new ReceiptDto(
            Title: sale.Kind == SaleKind.Return ? "RETURN / REFUND" : "TAX INVOICE",
            HeaderLines: header,
            DocumentNo: sale.DocumentNo,
            OccurredAtUtc: sale.OccurredAtUtc,
            CashierName: cashier,
            CustomerName: sale.CustomerName,
            Lines: lines,
            SubTotal: sale.SubTotal,
            DiscountTotal: sale.DiscountTotal,
            TaxTotal: sale.TaxTotal,
            GrandTotal: sale.GrandTotal,
            Payments: sale.Payments.Select(p => new ReceiptPaymentDto(p.Method.ToString(), p.Amount)).ToList(),
            ChangeDue: sale.ChangeDue,
            Footer: tenant.ReceiptFooter,
            CurrencyCode: tenant.CurrencyCode,
            IsReturn: sale.Kind == SaleKind.Return,
            OpenDrawer: sale.Payments.Any(p => p.Method == PaymentMethod.Cash),
            BillDiscount: sale.BillDiscountTotal,
            BillDiscountPercent: sale.BillDiscountPercent,
            AuthorizedByName: sale.AuthorizedByName);
    }
}
