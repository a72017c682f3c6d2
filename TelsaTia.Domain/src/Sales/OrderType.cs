/*
 * How an order is served: plain sale, dine-in, takeaway or delivery.
 */
namespace TelsaTia.Domain.Sales;

public enum OrderType
{
    Sale,
    DineIn,
    TakeAway,
    Delivery,
}
