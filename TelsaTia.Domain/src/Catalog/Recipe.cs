using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Catalog;

/// <summary>Makes YieldQuantity units of one product from the ingredient lines.</summary>
public class Recipe : SyncEntity
{
    /// <summary>The finished product; one recipe per product.</summary>
    public Guid ProductId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Units one batch makes.</summary>
    public decimal YieldQuantity { get; set; }
    public string? Note { get; set; }
    public bool IsActive { get; set; } = true;
    public List<RecipeLine> Lines { get; set; } = new();
}
