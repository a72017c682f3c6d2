/*
 * Holds every operator-adjustable setting for a price label, with property initialisers as the
 * default design. Shelf, Product and Promo build new instances from those defaults and override a
 * few fields. Normalize fixes values in place and returns the same instance. ResolveLayout then
 * turns LayoutCode and the size fields into the LabelLayout used for printing. Calling Normalize
 * first guarantees that LayoutCode is either "custom" or a code listed in LabelLayout.All.
 */
namespace TelsaTia.Application.Catalog;

/// <summary>
/// All the things the operator can change on a price card, consolidated: the sheet or roll,
/// spacing and printer calibration, which fields are shown, type settings and barcode size.
/// </summary>
public sealed class LabelDesign
{
    /// <summary>The layout code meaning the size is set by hand through WidthMm/HeightMm/Columns/Roll.</summary>
    public const string Custom = "custom";

    // ── Sheet / roll ───────────────────────────────────────────────────────────────────────
    public string LayoutCode { get; set; } = "roll-50x30";          // see LabelLayout.All, or "custom"
    /// <summary>
    /// ResolveLayout reads WidthMm and HeightMm only for "custom"; named layouts take their size
    /// from LabelLayout.
    /// </summary>
    public double WidthMm { get; set; } = 50;                        // used when LayoutCode == "custom"
    public double HeightMm { get; set; } = 30;
    /// <summary>
    /// For a custom roll, ResolveLayout ignores this and uses one column.
    /// </summary>
    public int Columns { get; set; } = 1;
    public bool Roll { get; set; } = true;                           // roll = continuous; sheet = fixed grid
    public double PaddingMm { get; set; } = 1.6;                     // inside-label padding
    public double GapXMm { get; set; }                               // gap between label columns
    public double GapYMm { get; set; }
    public double MarginLeftMm { get; set; }
    public double MarginTopMm { get; set; }
    public double OffsetXMm { get; set; }                            // printer calibration
    public double OffsetYMm { get; set; }
    public bool Border { get; set; }
    /// <summary>
    /// This only takes effect for named layouts whose Roll is true; sheets and "custom" ignore it.
    /// </summary>
    public bool Landscape { get; set; }                              // rolls only — swaps width/height

    // ── Display toggles ────────────────────────────────────────────────────────────────────
    public bool ShowName { get; set; } = true;
    public bool ShowPrice { get; set; } = true;
    public bool ShowCurrency { get; set; } = true;
    public bool ShowUnit { get; set; } = true;
    public bool ShowMrp { get; set; } = true;
    public bool ShowSku { get; set; }
    public bool ShowBarcode { get; set; } = true;
    public bool ShowBarcodeText { get; set; } = true;
    public bool ShowCategory { get; set; }
    public bool ShowStoreName { get; set; }
    public bool ShowDate { get; set; }
    public string? CustomText { get; set; }

    // ── Type ───────────────────────────────────────────────────────────────────────────────
    public string FontFamily { get; set; } = "sans";                 // sans | serif | mono | condensed
    public string Align { get; set; } = "left";                      // left | center | right
    public double NameSizePt { get; set; } = 10;
    public int NameLines { get; set; } = 2;
    public bool NameBold { get; set; } = true;
    public bool NameUpper { get; set; }
    public double PriceSizePt { get; set; } = 24;
    public bool PriceBold { get; set; } = true;
    public int PriceDecimals { get; set; } = 2;
    public double SmallSizePt { get; set; } = 7;
    public bool StrikeMrp { get; set; }

    // ── Barcode ────────────────────────────────────────────────────────────────────────────
    public double BarcodeHeightMm { get; set; } = 8;
    public double BarcodeTextSizePt { get; set; } = 7;

    /// <summary>The named starting points.</summary>
    public static LabelDesign Shelf() => new();

    /// <summary>
    /// All other fields keep the class defaults, so the barcode still shows, now 12 mm tall, with
    /// the SKU shown and unit and MRP hidden.
    /// </summary>
    public static LabelDesign Product()
        => new() { ShowPrice = true, ShowUnit = false, ShowMrp = false, ShowSku = true, NameSizePt = 9, PriceSizePt = 14, BarcodeHeightMm = 12 };

    /// <summary>
    /// ShowMrp keeps its default of true, so the MRP still prints, struck through, next to a 40 pt
    /// centred price with no barcode.
    /// </summary>
    public static LabelDesign Promo()
        => new() { ShowSku = false, ShowBarcode = false, ShowBarcodeText = false, StrikeMrp = true, Align = "center", NameSizePt = 14, PriceSizePt = 40, NameLines = 2, SmallSizePt = 9 };

    /// <summary>
    /// The copy is shallow, but every instance member is a value type or an immutable string, so
    /// changing the copy leaves the original unchanged.
    /// </summary>
    public LabelDesign Clone() => (LabelDesign)MemberwiseClone();

    /// <summary>The effective layout. A "custom" LayoutCode means it's built from
    /// WidthMm/HeightMm/Columns/Roll. A named roll layout in landscape simply swaps width/height;
    /// landscape has no meaning in "custom", where the user sets W x H directly.</summary>
    public LabelLayout ResolveLayout()
    {
        if (LayoutCode == Custom)
        {
            // The "0.#" format drops a trailing zero, so 50 x 30 gives "Custom 50 x 30 mm" and
            // 62.5 stays "62.5".
            return new LabelLayout(Custom, $"Custom {WidthMm:0.#} x {HeightMm:0.#} mm", WidthMm, HeightMm, Roll ? 1 : Columns, Roll);
        }
        var layout = LabelLayout.Find(LayoutCode);
        // The with expression copies the record, so a 50 x 30 roll becomes 30 x 50 without
        // changing the stored layout.
        return Landscape && layout.Roll ? layout with { WidthMm = layout.HeightMm, HeightMm = layout.WidthMm } : layout;
    }

    /// <summary>
    /// Any unrecognised family falls through to the sans stack, matching Normalize's fallback to
    /// "sans".
    /// </summary>
    public string FontStack => FontFamily switch
    {
        "serif" => "Georgia, 'Times New Roman', serif",
        "mono" => "ui-monospace, Consolas, 'Courier New', monospace",
        "condensed" => "'Arial Narrow', 'Roboto Condensed', Arial, sans-serif",
        _ => "system-ui, 'Segoe UI', Arial, sans-serif",
    };

    // Clamp every value so a hostile or buggy client can't stretch a label.
    public LabelDesign Normalize()
    {
        // An unknown named code is reset to the first entry of LabelLayout.All, while "custom" is
        // kept as is.
        if (LayoutCode != Custom && LabelLayout.All.All(l => l.Code != LayoutCode)) LayoutCode = LabelLayout.All[0].Code;
        // Fin turns NaN or infinity into the default first, because Math.Clamp passes NaN through
        // unchanged. For example, 500 becomes 210 and NaN becomes 50.
        WidthMm = Math.Clamp(Fin(WidthMm, 50), 15, 210);
        HeightMm = Math.Clamp(Fin(HeightMm, 30), 10, 297);
        // Integer fields can't be NaN, so they are clamped directly without Fin.
        Columns = Math.Clamp(Columns, 1, 10);
        GapXMm = Math.Clamp(Fin(GapXMm, 0), 0, 20);
        GapYMm = Math.Clamp(Fin(GapYMm, 0), 0, 20);
        MarginLeftMm = Math.Clamp(Fin(MarginLeftMm, 0), 0, 50);
        MarginTopMm = Math.Clamp(Fin(MarginTopMm, 0), 0, 50);
        // Offsets may be negative so calibration can shift the print either way, up to 20 mm.
        OffsetXMm = Math.Clamp(Fin(OffsetXMm, 0), -20, 20);
        OffsetYMm = Math.Clamp(Fin(OffsetYMm, 0), -20, 20);
        PaddingMm = Math.Clamp(Fin(PaddingMm, 1.6), 0, 10);
        if (!Fonts.Contains(FontFamily)) FontFamily = "sans";
        if (!Aligns.Contains(Align)) Align = "left";
        NameSizePt = Math.Clamp(Fin(NameSizePt, 10), 4, 40);
        NameLines = Math.Clamp(NameLines, 1, 4);
        PriceSizePt = Math.Clamp(Fin(PriceSizePt, 24), 6, 120);
        PriceDecimals = Math.Clamp(PriceDecimals, 0, 2);
        SmallSizePt = Math.Clamp(Fin(SmallSizePt, 7), 4, 20);
        BarcodeHeightMm = Math.Clamp(Fin(BarcodeHeightMm, 8), 3, 40);
        BarcodeTextSizePt = Math.Clamp(Fin(BarcodeTextSizePt, 7), 4, 16);
        // Whitespace-only text becomes null; otherwise the trimmed text is cut to at most 80
        // characters, so 100 trimmed characters keep the first 80.
        CustomText = string.IsNullOrWhiteSpace(CustomText) ? null : CustomText.Trim()[..Math.Min(CustomText.Trim().Length, 80)];
        return this;
    }

    /// <summary>
    /// Each call site passes the same default that the property initialiser uses.
    /// </summary>
    private static double Fin(double v, double fallback) =>
        double.IsFinite(v) ? v : fallback;

    /// <summary>
    /// Normalize checks membership against these lists, and each entry except "sans" has its own
    /// case in FontStack.
    /// </summary>
    public static readonly string[] Fonts = ["sans", "serif", "mono", "condensed"];
    public static readonly string[] Aligns = ["left", "center", "right"];
}
