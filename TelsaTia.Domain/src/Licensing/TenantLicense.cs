/*
 * Holds a tenant's license: a copy of its package's code, name, features and limits, plus status,
 * billing period and dates. CanSell and CanGrow turn status and dates into yes-or-no checks for a
 * given moment. Selling can continue through a grace period after the end date, but growth stops
 * at the end date. NewKey makes a random grouped license key.
 */
using System.Security.Cryptography;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Features;

namespace TelsaTia.Domain.Licensing;

// The tenant lives on LicensingAuth, NOT on a store server — the key and
// feature flags must not be reachable from a desktop without store network
// access (BlueprintV3 §16.2: "the license key must never live only on a local
// SQLite file").

public class TenantLicense : TenantEntity
{
    public Guid PackageId { get; set; }
    public string PackageCode { get; set; } = "";
    public string PackageName { get; set; } = "";
    public string LicenseKey { get; set; } = ""; // displayed to the user; generate-and-persist-on-read (§2.2)

    public LicenseStatus Status { get; set; }
    public BillingPeriod Period { get; set; }
    public DateTime StartsAtUtc { get; set; }
    public DateTime? EndsAtUtc { get; set; }

    public FeatureFlags Features { get; set; }
    public int MaxBranches { get; set; }
    public int MaxTerminals { get; set; }
    public int MaxUsers { get; set; }
    public int MaxProducts { get; set; }
    public int MaxSalesPerMonth { get; set; }
    public bool AllowDesktopTill { get; set; } = true;
    public int GraceDays { get; set; } = 7;

    public DateTime? SuspendedAtUtc { get; set; }
    public string? SuspendedReason { get; set; }
    public string? Note { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>
    /// Null when EndsAtUtc is null. Otherwise it is the end date plus GraceDays, so the default 7
    /// puts it one week after the end.
    /// </summary>
    public DateTime? GraceEndsAtUtc => EndsAtUtc?.AddDays(GraceDays);

    /// <summary>
    /// True if selling is allowed right now on the strength of the subscription
    /// alone. An unexpired offline license issued by LicensingAuth
    /// (BlueprintV3 §47.1) is checked separately.
    /// </summary>
    public bool CanSell(DateTime nowUtc) => Status switch
    {
        LicenseStatus.Suspended or LicenseStatus.Cancelled => false,
        LicenseStatus.Trial or LicenseStatus.Active => EndsAtUtc is null || nowUtc <= GraceEndsAtUtc!,
        LicenseStatus.PastDue => GraceEndsAtUtc is { } grace && nowUtc <= grace,
        _ => false,
    };

    /// <summary>
    /// Whether more data can be created — branches, terminals, users, products.
    /// Only a trial or active license that hasn't reached its end date can add.
    /// Selling itself is gated separately by <see cref="CanSell"/>.
    /// </summary>
    public bool CanGrow(DateTime nowUtc) => Status is LicenseStatus.Trial or LicenseStatus.Active
        && (EndsAtUtc is null || nowUtc <= EndsAtUtc);

    /// <summary>
    /// Part days round up: 1.2 days left gives 2, half a day past the end gives 0, and 1.5 days
    /// past gives -1. It returns null when there is no end date.
    /// </summary>
    public int? DaysLeft(DateTime nowUtc) => EndsAtUtc is { } end
        ? (int)Math.Ceiling((end - nowUtc).TotalDays)
        : null;

    public static string NewKey()
    {
        // 12 chars, grouped: CPOS-ABCD-EFGH-IJKL.
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // no I/O/0/1
        // The alphabet has 32 characters, and each of the 12 random bytes is reduced modulo 32 to
        // pick one.
        var bytes = RandomNumberGenerator.GetBytes(12);
        var chars = bytes.Select(b => alphabet[b % alphabet.Length]).ToArray();
        // The 12 characters are cut into three groups of four, joined with dashes after the fixed
        // prefix.
        return "CPOS-" + string.Join("-", Enumerable.Range(0, 3).Select(i => new string(chars, i * 4, 4)));
    }
}

public sealed record LicenseUsage(int Branches, int Terminals, int Users, int Products, int SalesThisMonth);
