/*
 * Positional record whose single value is the till's starting cash.
 */
namespace TelsaTia.Contracts;
public sealed record OpenShiftRequest(decimal OpeningFloat);
