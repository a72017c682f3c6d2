/*
 * Holds the catalog's label sizes and two plain data records. LabelLayout keeps every size in one
 * static list, and Find looks a size up in that list by exact code, so a new size only needs a new
 * entry there. DuplicateBarcode pairs one code with the products that share it, and ReceiptOption
 * carries what is needed to show and pick a receipt.
 */
namespace TelsaTia.Application.Catalog;

// ============================================================ labels --

/// <summary>
/// A label size on offer. Roll widths are fixed by the printer's paper roll;
/// A4 formats tile a sheet, so <see cref="Columns"/> says how many sit across one row.
/// </summary>
public sealed record LabelLayout(
    string Code, string Name, double WidthMm, double HeightMm, int Columns, bool Roll)
{
    /// <summary>
    /// Find falls back to All[0], so the first entry is the default; moving another layout to the
    /// top changes what an unknown code returns. For example, Find("A4-3x8") returns roll-50x30,
    /// because == compares strings case-sensitively. Roll entries keep Columns at 1.
    /// </summary>
    public static readonly IReadOnlyList<LabelLayout> All =
    [
        new("roll-50x30",  "Roll 50 x 30 mm (shelf / product)",         50,   30,   1,  true),
        new("roll-40x25",  "Roll 40 x 25 mm (small product)",           40,   25,   1,  true),
        new("roll-58x40",  "Roll 58 x 40 mm (large shelf)",             58,   40,   1,  true),
        new("roll-100x50", "Roll 100 x 50 mm (shelf strip / carton)",  100,   50,   1,  true),
        new("a4-3x8",      "A4 sheet 3 x 8 = 24 labels (70 x 37 mm)",   70,   37,   3,  false),
        new("a4-4x10",     "A4 sheet 4 x 10 = 40 labels (48.5 x 25.4 mm)", 48.5, 25.4, 4, false),
        new("a4-5x13",     "A4 sheet 5 x 13 = 65 labels (38.1 x 21.2 mm)", 38.1, 21.2, 5, false),
    ];

    /// <summary>The layout with code <paramref name="code"/>; the 50 x 30 roll when the code is unknown.</summary>
    public static LabelLayout Find(string code) =>
        All.FirstOrDefault(l => l.Code == code) ?? All[0];
}

/// <summary>A barcode more than one product carries — a code cannot be matched back to one product.</summary>
public sealed record DuplicateBarcode(string Code, IReadOnlyList<string> Products);

/// <summary>A goods receipt that can be picked as the source of labels.</summary>
public sealed record ReceiptOption(Guid Id, string DocumentNo, DateOnly ReceivedDate, string SupplierName);
