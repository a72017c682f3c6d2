/*
 * Declares an immutable positional record pairing one supplier credit source with its allocation
 * list.
 */
using TelsaTia.Domain.Purchasing;

namespace TelsaTia.Application.Purchasing;

public sealed record SupplierSetOffRequest(
    Guid SupplierId,
    SupplierCreditType SourceType,
    Guid SourceId,
    IReadOnlyList<GrnAllocationInput> Allocations);
