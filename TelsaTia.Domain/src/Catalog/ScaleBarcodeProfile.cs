using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Catalog;

/// <summary>
/// The layout of a scale-label barcode: where the PLU and the value sit. Starts are zero-based.
/// </summary>
public class ScaleBarcodeProfile : SyncEntity
{
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
    public int TotalLength { get; set; }
    public string Prefix { get; set; } = "";
    public int PluStart { get; set; }
    public int PluLength { get; set; }
    public int ValueStart { get; set; }
    public int ValueLength { get; set; }
    public ScaleBarcodeValueKind ValueKind { get; set; }
    /// <summary>Implied decimals of the value: 3 reads 01250 as 1.250.</summary>
    public int ValueDecimals { get; set; }
    /// <summary>The last digit is an EAN-13 check digit.</summary>
    public bool HasCheckDigit { get; set; }
}
