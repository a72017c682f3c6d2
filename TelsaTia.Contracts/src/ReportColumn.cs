namespace TelsaTia.Contracts;

/// <summary>Colonne d'un rapport.</summary>
public sealed record ReportColumn(string Title, ReportColumnKind Kind = ReportColumnKind.Text, bool Total = false);

/// <summary>Indicateur chiffré d'un rapport.</summary>
public sealed record ReportKpi(string Label, string Value);

/// <summary>
/// Rapport tabulaire : titre, filtres, colonnes, lignes, totaux, indicateurs,
/// lignes d'en-tête, pied de page et informations de génération.
/// </summary>
public sealed record ReportTable(
    string Key,
    string Title,
    IReadOnlyList<string> Filters,
    IReadOnlyList<ReportColumn> Columns,
    IReadOnlyList<IReadOnlyList<object?>> Rows,
    IReadOnlyList<object?>? Totals,
    IReadOnlyList<ReportKpi> Kpis,
    IReadOnlyList<string> HeaderLines,
    string? Footer,
    DateTime GeneratedAtUtc,
    string GeneratedBy,
    string? Note = null);

/// <summary>Entrée du catalogue des états.</summary>
public sealed record ReportInfoDto(string Key, string Title, string Group, string? Description);
