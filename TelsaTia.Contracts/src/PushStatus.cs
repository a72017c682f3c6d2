/*
 * Explicit values pin each outcome's integer code; the default is Applied.
 */
namespace TelsaTia.Contracts;

public enum PushStatus
{
    Applied = 0,
    Duplicate = 1,
    Rejected = 2,
    Retry = 3,
    Accepted = Applied,
    Failed = Retry,
}
