/*
 * Error origins; Web is zero, the default when unset.
 */
namespace TelsaTia.Domain.Support;

public enum ErrorSource
{
    Web,
    Desktop,
    Client,
    Agent,
    AgentSync,
    ServerApi,
    Script,
    Diagnostic,
}
