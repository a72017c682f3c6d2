/*
 * Keeps the catalogue of app release builds and decides which one an update check returns. The
 * read methods use untracked queries ordered by product, then by newest publish time. CurrentAsync
 * prefers the row flagged current and falls back to the newest published one. SaveAsync either
 * inserts the release or copies the edited fields onto the tracked row. It then clears the current
 * flag on other rows with the same product and channel, and one SaveChangesAsync writes both
 * changes together.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Common;
using TelsaTia.Domain.Licensing;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Licensing;

/// <summary>
/// Publishes and marks the current desktop-app build for each product. Marking a new
/// release for a product/channel as current clears the previous one, so the update endpoint has exactly
/// one answer per (product, channel).
/// </summary>
public sealed class ReleaseService
{
    private readonly IAppDbContext _db;
    private readonly IClock _clock;

    public ReleaseService(IAppDbContext db, IClock clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <summary>The published catalogue, newest first, grouped by product.</summary>
    public async Task<IReadOnlyList<AppRelease>> PublishedAsync(CancellationToken ct = default) =>
        await _db.AppReleases.AsNoTracking()
            .Where(r => r.IsPublished && r.Channel == ReleaseChannel.Stable)
            .OrderBy(r => r.Product).ThenByDescending(r => r.PublishedAtUtc)
            .ToListAsync(ct);

    /// <summary>Everything, including drafts and build-channel entries, for the admin screen.</summary>
    public async Task<IReadOnlyList<AppRelease>> AllAsync(CancellationToken ct = default) =>
        await _db.AppReleases.AsNoTracking()
            .OrderBy(r => r.Product).ThenByDescending(r => r.PublishedAtUtc)
            .ToListAsync(ct);

    /// <summary>The release clients should move to for a product/channel: the one marked current, else the newest published.</summary>
    public async Task<AppRelease?> CurrentAsync(string product, ReleaseChannel channel = ReleaseChannel.Stable, CancellationToken ct = default) =>
        await _db.AppReleases.AsNoTracking()
            .Where(r => r.Product == product && r.Channel == channel && r.IsPublished)
            .OrderByDescending(r => r.IsCurrent).ThenByDescending(r => r.PublishedAtUtc)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// This is an upsert by Id, so an Id with no stored row is added as a new release. The publish
    /// time is stamped only on insert, which means edits keep their original date and their place
    /// in the newest-first ordering.
    /// </summary>
    public async Task SaveAsync(AppRelease edit, CancellationToken ct = default)
    {
        edit.Product = Guard.Required(edit.Product, "Product");
        edit.Version = Guard.Required(edit.Version, "Version");

        var existing = await _db.AppReleases.FirstOrDefaultAsync(r => r.Id == edit.Id, ct);
        if (existing is null)
        {
            edit.PublishedAtUtc = _clock.UtcNow;
            _db.AppReleases.Add(edit);
            existing = edit;
        }
        else
        {
            existing.Product = edit.Product;
            existing.Version = edit.Version;
            existing.Channel = edit.Channel;
            existing.DownloadUrl = edit.DownloadUrl;
            existing.SizeBytes = edit.SizeBytes;
            existing.Sha256 = edit.Sha256;
            existing.Notes = edit.Notes;
            existing.MinServerVersion = edit.MinServerVersion;
            existing.IsPublished = edit.IsPublished;
            existing.IsCurrent = edit.IsCurrent;
        }

        // Only one build per product/channel can be current — the update check is a single answer.
        if (existing.IsCurrent)
        {
            // This query reads stored rows, so a release that was only just added cannot match
            // itself. The matched rows are tracked, so setting their flag to false is picked up by
            // the save below. For example, saving release B as current for a product's Stable
            // channel while A is current leaves A with IsCurrent false.
            var others = await _db.AppReleases
                .Where(r => r.Product == existing.Product && r.Channel == existing.Channel
                            && r.Id != existing.Id && r.IsCurrent)
                .ToListAsync(ct);
            foreach (var o in others) o.IsCurrent = false;
        }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Removing the current release leaves no flagged row, so CurrentAsync then falls back to the
    /// newest published build for that product and channel. An Id with no matching row throws
    /// NotFoundException.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var row = await _db.AppReleases.FirstOrDefaultAsync(x => x.Id == id, ct)
                  ?? throw new NotFoundException("Release");
        _db.AppReleases.Remove(row);
        await _db.SaveChangesAsync(ct);
    }
}
