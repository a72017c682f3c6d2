/*
 * Immutable records carry recipe list rows and one recipe's detail with its ingredient lines, and
 * a mutable class holds the edit form's values; only the list row derives a value, its margin.
 */
namespace TelsaTia.Application.Catalog;

public sealed record RecipeRow(
    Guid Id,
    string Name,
    Guid ProductId,
    string ProductName,
    string ProductSku,
    decimal Yield,
    decimal UnitCost,
    decimal SellingPrice,
    decimal CurrentCost,
    bool IsActive)
{
    /// <summary>
    /// Rounds to one decimal with midpoints to even: price 10 and unit cost 6 give 40.0. A zero or
    /// negative price returns 0 rather than dividing by zero.
    /// </summary>
    public decimal MarginPercent => SellingPrice <= 0 ? 0 : Math.Round((SellingPrice - UnitCost) / SellingPrice * 100, 1);
}

public sealed record RecipeIngredientView(Guid ProductId, string Sku, string Name, string Unit, decimal Quantity, decimal UnitCost, decimal LineCost);

public sealed record RecipeView(
    Guid Id,
    string Name,
    Guid ProductId,
    string ProductName,
    string ProductSku,
    decimal Yield,
    string? Note,
    bool IsActive,
    IReadOnlyList<RecipeIngredientView> Ingredients,
    decimal BatchCost,
    decimal UnitCost,
    decimal SellingPrice,
    decimal CurrentCost);

public sealed class RecipeEditModel
{
    public Guid? Id { get; set; }
    public string ProductSku { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Yield { get; set; } = 1;
    public string? Note { get; set; }
    public bool IsActive { get; set; } = true;
    public string Ingredients { get; set; } = "";
}
