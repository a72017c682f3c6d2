/*
 * Holds editable report layout settings as mutable properties; text fields stay null until set,
 * and the printed-by and filter flags start on.
 */
namespace TelsaTia.Application.Admin;

/// <summary>Custom report titles, header lines, footer, logo and accent.</summary>
public sealed class ReportLayoutEdit
{
    public string? Title { get; set; }
    public string? HeaderLines { get; set; }
    public string? Footer { get; set; }
    public string? Logo { get; set; }
    public bool RemoveLogo { get; set; }
    /// <summary>
    /// Defaults to a six-digit hex colour string; nothing here checks the format of values assigned
    /// later.
    /// </summary>
    public string Accent { get; set; } = "#0f766e";
    public bool ShowPrintedBy { get; set; } = true;
    public bool ShowFilters { get; set; } = true;
    public int FontSize { get; set; } = 11;
}
