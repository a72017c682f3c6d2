using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Catalog;

/// <summary>One ingredient of a recipe and how much of it one batch uses.</summary>
public class RecipeLine : TenantEntity
{
    public Guid RecipeId { get; set; }
    public Guid IngredientProductId { get; set; }
    public decimal Quantity { get; set; }
}
