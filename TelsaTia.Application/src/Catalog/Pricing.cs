namespace TelsaTia.Application.Catalog;

/// <summary>Which side of tax a decimal price the user typed should be read as.</summary>
public enum PriceBasis { ShopDefault, IncludingTax, ExcludingTax }

/// <summary>The barcode symbologies that can be printed.</summary>
public enum Symbology { Ean13, Code128 }
