/*
 * Declares an immutable positional record whose constructor-set properties hold one status
 * snapshot, with value-based equality.
 */
using System;

namespace TelsaTia.Application.Support
{
    /// <summary>
    /// Only DatabaseError, LastSyncAtUtc and LicenseSummary are declared nullable, so they can be
    /// left null when there is nothing to report.
    /// </summary>
    public sealed record SystemStatus(
        string AppVersion,
        string Host,
        DateTime NowUtc,
        string DatabaseProvider,
        bool DatabaseOk,
        string? DatabaseError,
        int OpenErrors24h,
        int OpenErrors7d,
        int TillsTotal,
        int TillsOnline,
        int PendingOutbox,
        DateTime? LastSyncAtUtc,
        string? LicenseSummary);
}
