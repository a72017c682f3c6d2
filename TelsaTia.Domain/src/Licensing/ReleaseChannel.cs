/*
 * Which of two release streams applies: Stable or Beta.
 */
namespace TelsaTia.Domain.Licensing;

public enum ReleaseChannel
{
    Stable,
    Beta,
}
