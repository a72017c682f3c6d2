/*
 * The industry a tenant picks; IndustryPresets.For maps it to starting switches.
 */
namespace TelsaTia.Domain.Features;

public enum IndustryPack
{
    Retail,
    Restaurant,
    Pharmacy,
    Grocery,
}
