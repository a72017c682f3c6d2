/*
 * Kept on PriceChange.Mode to record how a run changed the price.
 */
namespace TelsaTia.Domain.Catalog;

public enum PriceChangeMode
{
    Set,
    PercentUp,
    PercentDown,
    MarkupUp,
    MarkupDown,
    Margin,
}
