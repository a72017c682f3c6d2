/*
 * Settings for this process: whether it runs as the cloud host or an agent, the version it
 * reports, and its hardware bridge address. An unconfigured instance is a Cloud host.
 */
namespace TelsaTia.Application.Abstractions;

/// <summary>What this running instance IS.</summary>
public enum HostRole { Cloud, Agent }

/// <summary>
/// Configuration for the host this process is running as, the version
/// it reports, and where it reaches its hardware bridge.
/// </summary>
public sealed class PosHostOptions
{
    public HostRole Role { get; set; } = HostRole.Cloud;

    public bool IsCloud => Role == HostRole.Cloud;

    /// <summary>
    /// The application version this host reports.
    /// </summary>
    public string AppVersion { get; set; } = "1.0.1";

    /// <summary>
    /// Base URL of the desktop hardware bridge.
    /// </summary>
    public string? HardwareBridgeUrl { get; set; }
}
