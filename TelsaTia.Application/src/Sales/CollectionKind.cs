/*
 * Classifies how one bill's outstanding amount is counted.
 */
namespace TelsaTia.Application.Sales;

/// <summary>What one bill's due counts towards.</summary>
public enum CollectionKind
{
    Cash,
    Settles,
    NotCollected,
}
