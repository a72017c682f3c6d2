/*
 * Where a kitchen order stands, from new to served or cancelled.
 */
namespace TelsaTia.Domain.Sales;

public enum KitchenStatus
{
    New,
    Working,
    Ready,
    Served,
    Cancelled,
}
