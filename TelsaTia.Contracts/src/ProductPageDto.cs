/*
 * Wraps one numbered page of product lookups, with HasMore telling the caller whether a further
 * page exists.
 */
namespace TelsaTia.Contracts;
public sealed record ProductPageDto(IReadOnlyList<ProductLookupDto> Items, int Page, bool HasMore);
