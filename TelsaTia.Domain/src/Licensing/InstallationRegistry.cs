/*
 * Defines three stored records. The first is an installation with its first-seen and last-seen
 * times and the license it last applied. The second is a key-value platform setting. The third is
 * a release feed entry for one product, version and channel.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Licensing;

public class InstallationInfo : Entity
{
    public string InstallationId { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }

    // Backstop for the §8.2 Keep a copy channel: even if the client never
    // wrote its token to its own files, the server still has these
    // columns to serve it back on request (§8.3).
    public Guid? AppliedLicenseId { get; set; }
    /// <summary>
    /// All three Applied fields are nullable, so an installation that has applied nothing has none
    /// of them set.
    /// </summary>
    public DateTime? AppliedIssuedAtUtc { get; set; }
    public string? AppliedToken { get; set; }
}

public class PlatformSetting : Entity
{
    /// <summary>
    /// Both Key and Value are strings, so a setting of any kind is stored as text and read back by
    /// whatever uses it.
    /// </summary>
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>
/// The release feed (BlueprintV3 §15.3). LicensingAuth is the one server
/// every server on every version already phones home to, so it serves as the
/// update URL. Per §15.3.1: beta and patch don't replace stable's feed, they
/// add a second one a tester opts into.
/// </summary>
public class AppRelease : Entity
{
    // Which of the product's release trains this row belongs to — one
    // licensing server can serve several products, so each carries its own
    // feed (BlueprintV3 §15.3.3).
    public string Product { get; set; } = "";
    public string Version { get; set; } = "";     // "1.4.0"
    public ReleaseChannel Channel { get; set; }
    public string? DownloadUrl { get; set; }
    /// <summary>
    /// SizeBytes is a long, so packages larger than an int can count still fit.
    /// </summary>
    public long SizeBytes { get; set; }
    public string? Sha256 { get; set; }               // lowercase hex, optional
    public string? Notes { get; set; }
    public string? MinServerVersion { get; set; }
    public bool IsCurrent { get; set; }               // §15.3.1's own word for this column
    public bool IsPublished { get; set; }
    public DateTime PublishedAtUtc { get; set; }
}
