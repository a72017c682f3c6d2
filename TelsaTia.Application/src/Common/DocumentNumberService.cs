/*
 * Hands out per-scope running numbers from the tenant's sequence rows, creating a row at 1 for a
 * new scope and leaving the save to the caller.
 */
namespace TelsaTia.Application.Common;

using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Sales;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Sequential document numbers per scope, taken from the tenant's document sequence rows.
/// </summary>
public sealed class DocumentNumberService
{
    private readonly IAppDbContext db;
    private readonly ICurrentContext ctx;

    public DocumentNumberService(IAppDbContext db, ICurrentContext ctx) { this.db = db; this.ctx = ctx; }

    /// <summary>Next number in a scope, e.g. NextAsync("sale", "RCP") -> "RCP-000123". Uncommitted; the caller's save persists it.</summary>
    public async Task<string> NextAsync(string scope, string prefix, CancellationToken ct = default)
    {
        // Tracked entities are checked first because a sequence added earlier in this unit of work
        // is not in the database yet; without this, a second call would add another row and repeat
        // a number.
        var seq = db.DocumentSequences.Local.FirstOrDefault(s => s.Scope == scope)
                  ?? await db.DocumentSequences.FirstOrDefaultAsync(s => s.Scope == scope, ct);
        if (seq is null)
        {
            seq = new DocumentSequence { TenantId = ctx.TenantId, Scope = scope, NextValue = 1 };
            db.DocumentSequences.Add(seq);
        }
        // Post-increment returns the current value and advances the row, so a new scope yields 1
        // and stores 2.
        var n = seq.NextValue++;
        // D6 pads to six digits: prefix RCP with 1 gives "RCP-000001"; values past 999999 print in
        // full.
        return $"{prefix}-{n:D6}";
    }
}
