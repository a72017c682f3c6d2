/*
 * Price update choices; KeepExisting is the zero, default value.
 */
namespace TelsaTia.Domain.Catalog;

public enum PriceUpdateMode
{
    KeepExisting,
    ArchiveOldPrice,
    ManualOnly,
}
