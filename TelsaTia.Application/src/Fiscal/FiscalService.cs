/*
 * Turns completed sales into queued e-invoice rows, sends them to the tax authority in Live mode,
 * follows up on invoices still awaiting validation, and serves the admin page with settings, queue
 * views, payloads and resubmission. CaptureAsync only writes queue rows. DeliverAsync first runs
 * ConfirmAsync, then submits due Pending rows, and both update the same rows in the database. Rows
 * without an active provider use the injected gateway and FiscalMapper. Otherwise, one
 * IFiscalProvider found by the settings' provider code builds each payload and creates the
 * gateway. Every path reads the single FiscalSettings row first, and SaveSettingsAsync writes it
 * and sets the forward-only capture mark.
 */
using TelsaTia.Application.Abstractions;

using TelsaTia.Application.Admin;
using TelsaTia.Application.Common;
using TelsaTia.Application.Support;
using TelsaTia.Domain.Common;
using TelsaTia.Domain.Fiscal;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Fiscal;

/// <summary>
/// Captures completed sales as e-invoices, delivers them to the tax authority and
/// reports on the queue.
/// </summary>
public sealed class FiscalService
{
    /// <summary>
    /// These fields are set once in the constructor from the injected services, in the same order
    /// as the tuple there, and are never reassigned.
    /// </summary>
    IAppDbContext _db;
    ICurrentContext _ctx;
    IClock _clock;
    PermissionService _perms;
    AuditLogService _audit;
    IFiscalGateway _gateway;
    FiscalBreaker _breaker;
    TenantSettingsProvider _tenantSettings;
    /// <summary>
    /// Optional: when it is null, GatewayFor gets no secret and SaveSettingsAsync refuses to store
    /// a Client secret.
    /// </summary>
    ISecretProtector? _secrets;
    /// <summary>
    /// When no providers are injected this is an empty set, so every provider feature check is
    /// false and only the injected gateway remains usable.
    /// </summary>
    readonly FiscalProviders _providers;
    /// <summary>
    /// Upper bound on sales turned into queue rows per CaptureAsync call.
    /// </summary>
    const int BatchSize = 200;
    /// <summary>
    /// A row that has failed this many claimed attempts is moved to Blocked instead of being
    /// rescheduled.
    /// </summary>
    const int MaxAttempts = 60;
    /// <summary>
    /// Indexed by attempts minus one and capped at the last entry: attempt 1 waits 30 seconds,
    /// attempt 3 waits 10 minutes, and attempt 6 and every later one wait 24 hours.
    /// </summary>
    static readonly TimeSpan[] Backoff =
    {
        TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(10),
        TimeSpan.FromHours(1), TimeSpan.FromHours(6), TimeSpan.FromHours(24)
    };

    public FiscalService(IAppDbContext db, ICurrentContext ctx, IClock clock,
        PermissionService perms, AuditLogService audit, IFiscalGateway gateway, FiscalBreaker breaker, TenantSettingsProvider tenantSettings, FiscalProviders? providers = null, ISecretProtector? secrets = null)
    {
        (_db, _ctx, _clock, _perms, _audit, _gateway, _breaker, _tenantSettings, _secrets) = (db, ctx, clock, perms, audit, gateway, breaker, tenantSettings, secrets);
        // Falling back to an empty registry keeps the lookups below from handling a null registry.
        _providers = providers ?? new FiscalProviders(Array.Empty<IFiscalProvider>());
    }

    public async Task<bool> FeatureOnAsync(CancellationToken ct = default)
    {
        // True as soon as any known provider has its feature flag on. Flags are checked one at a
        // time and the loop stops at the first hit.
        foreach (var p in _providers.Infos)
            if (await _tenantSettings.HasAsync(p.Flag, ct)) return true;
        return false;
    }

    async Task<bool> ProviderFeatureOnAsync(string code, CancellationToken ct)
    {
        // A code with no registered info counts as off, whatever the flags say.
        var p = _providers.InfoFor(code);
        return p is not null && await _tenantSettings.HasAsync(p.Flag, ct);
    }

    public async Task<IReadOnlyList<FiscalProviderInfo>> AvailableProvidersAsync(CancellationToken ct = default)
    {
        var list = new List<FiscalProviderInfo>();
        // Keeps the registry order, listing only providers whose feature flag is on.
        foreach (var p in _providers.Infos)
            if (await _tenantSettings.HasAsync(p.Flag, ct)) list.Add(p);
        return list;
    }

    /// <summary>The gateway for the active system.</summary>
    IFiscalGateway GatewayFor(FiscalSettings s, IFiscalProvider? prov, string? tin)
    {
        // With no provider, the injected gateway is returned untouched and the settings' secret
        // and config are not read.
        if (prov is null) return _gateway; // legacy row with no provider: MRA
        string? secret = null;
        // A secret that can no longer be unprotected leaves the gateway without one instead of
        // throwing, so DeliverAsync or the dashboard then sees whatever IsConfigured reports for
        // it.
        try { secret = _secrets?.Unprotect(s.SecretProtected); } catch (System.Security.Cryptography.CryptographicException) { /* re-entered in settings */ }
        return prov.CreateGateway(new FiscalGatewayConfig(s.Environment, tin, s.ConfigJson, secret));
    }

    /// <summary>Buyer details and original references, batched rather than one query per sale.</summary>
    async Task<(Dictionary<Guid, FiscalCustomer> customers, Dictionary<Guid, string> originals)>
        BuyersAsync(IReadOnlyCollection<Sale> sales, bool needed, CancellationToken ct)
    {
        // Two empty maps are returned, so BuildInvoice finds no customer and no original number
        // for any sale.
        if (!needed) return (new(), new()); // MRA never sees buyer or reference detail

        // Ids are de-duplicated so that a batch of 200 sales needs at most two queries, whatever
        // the number of sales or repeats.
        var custIds = sales.Where(x => x.CustomerId.HasValue).Select(x => x.CustomerId!.Value).Distinct().ToList();
        var origIds = sales.Where(x => x.ReturnOfSaleId.HasValue).Select(x => x.ReturnOfSaleId!.Value).Distinct().ToList();

        // The query is skipped when no sale has a customer, and a customer id missing from the
        // table simply has no entry.
        var customers = custIds.Count == 0 ? new Dictionary<Guid, FiscalCustomer>()
            : await _db.Customers.AsNoTracking().Where(c => custIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => new FiscalCustomer(c.Name, c.TaxNo, c.Address, c.Email, c.Phone), ct);

        // Maps each original sale's id to its DocumentNo, which is the reference a return's credit
        // note carries.
        var originals = origIds.Count == 0 ? new Dictionary<Guid, string>()
            : await _db.Sales.AsNoTracking().Where(x => origIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.DocumentNo, ct);

        return (customers, originals);
    }

    /// <summary>Build one queue row's payload with whichever system is active.</summary>
    FiscalMapper.Built BuildInvoice(Sale sale, FiscalSettings s, IFiscalProvider? prov, string tin,
        string terminalCode, Dictionary<decimal, string> map, Dictionary<Guid, FiscalCustomer> customers,
        Dictionary<Guid, string> originals, string businessName, string currency)
    {
        // no active system: the original MRA capture exactly
        if (prov is null) return FiscalMapper.Build(sale, tin, s.SiteId, terminalCode, map);

        // A sale whose customer or original sale was not found in the maps is built with null for
        // that part, not rejected here.
        var customer = sale.CustomerId is { } cid && customers.TryGetValue(cid, out var c) ? c : null;
        var origNo = sale.ReturnOfSaleId is { } oid && originals.TryGetValue(oid, out var o) ? o : null;
        return prov.Build(sale, new FiscalBuildInput(tin, s.SiteId, terminalCode, map, customer,
            origNo, s.ConfigJson, s.Environment, businessName, currency));
    }

    /// <summary>
    /// A TIN entered in the settings wins. A blank or whitespace one falls back to the tenant's
    /// TaxNo.
    /// </summary>
    async Task<string> TinAsync(FiscalSettings s, CancellationToken ct) =>
        !string.IsNullOrWhiteSpace(s.Tin) ? s.Tin! : (await _tenantSettings.GetAsync(ct)).TaxNo; // one tenant TIN, never per invoice

    /// <summary>
    /// A tenant without a settings row gets a fresh default object, which is never saved from here.
    /// </summary>
    public async Task<FiscalSettings> GetSettingsAsync(CancellationToken ct = default) =>
        await _db.FiscalSettings.AsNoTracking().FirstOrDefaultAsync(ct) ?? new FiscalSettings();

    /// <summary>
    /// Checks are run in order, and all of them before the tracked settings row is loaded, so a
    /// failed check changes nothing.
    /// </summary>
    public async Task SaveSettingsAsync(FiscalSettingsEdit e, CancellationToken ct = default)
    {
        // Every settings change requires the BusinessManage permission before anything is read.
        await _perms.RequireAsync(Permission.BusinessManage, ct);
        // The normalized code is what the rest of the method compares and stores. InfoFor failing
        // means the code is unknown to this registry, while Find returning null means no adapter,
        // which is the legacy path.
        var code = FiscalProviders.Normalize(e.Provider);
        var info = _providers.InfoFor(code) ?? throw new DomainException("That e-invoicing system is not available in this version.");
        var prov = _providers.Find(code);
        // Only turning the system on needs the provider's feature flag, so disabled settings can
        // still be saved with the flag off.
        if (e.Enabled && !await ProviderFeatureOnAsync(code, ct))
            throw new TelsaTia.Domain.Common.DomainException($"Switch on '{info.FeatureName}' under Business & features first.");
        // The environment string must be exactly Dev or Production, with case and spacing as
        // written.
        if (e.Environment is not ("Dev" or "Production"))
            throw new TelsaTia.Domain.Common.DomainException("Environment must be Dev or Production.");
        // Inclusive range: 1 and 720 are accepted, while 0 or 721 throw.
        if (e.OfflineMaxHours is < 1 or > 720)
            throw new TelsaTia.Domain.Common.DomainException("Offline hours must be between 1 and 720.");
        if (e.OfflineMaxAmount < 0) throw new TelsaTia.Domain.Common.DomainException("Offline amount cannot be negative.");
        // Config is trimmed, or null if blank, before the length check, so surrounding whitespace
        // does not count toward the 4000 limit.
        var cfgJson = Clean(e.ConfigJson);
        if (cfgJson is { Length: > 4000 }) throw new TelsaTia.Domain.Common.DomainException("The settings are too long.");

        var existing = await _db.FiscalSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        // A disabled system is treated as Off for the Live checks below, whatever sales mode was
        // posted.
        var effectiveMode = e.Enabled ? e.SalesMode : FiscalMode.Off;
        if (effectiveMode == FiscalMode.Live)
        {
            // Same rule as TinAsync but applied to the posted TIN, so the check runs against the
            // value about to be saved.
            var tin = !string.IsNullOrWhiteSpace(e.Tin) ? e.Tin!
                : (await _tenantSettings.GetAsync(ct)).TaxNo;
            if (prov is null)
            {
                // legacy MRA path, unchanged
                if (!_gateway.IsConfigured) throw new TelsaTia.Domain.Common.DomainException(
                    "Live needs the connection to the tax authority, which is not set up yet. Use Shadow to test.");
                // This only fails when both the posted TIN and the tenant's TaxNo are blank.
                if (string.IsNullOrWhiteSpace(e.Tin) && string.IsNullOrWhiteSpace(tin)) throw new TelsaTia.Domain.Common.DomainException("Enter the taxpayer TIN before going Live.");
            }
            else
            {
                // the adapter sees the SAME config the background work will use, so this check
                // cannot pass while delivery still has nothing to connect with
                var sameSystem = existing is not null && FiscalProviders.Normalize(existing.Provider) == code;
                // A stored secret counts only when it belongs to the same system, because a switch
                // of system clears SecretProtected further down.
                var hasSecret = !string.IsNullOrWhiteSpace(e.ClientSecret) || (sameSystem && !string.IsNullOrEmpty(existing!.SecretProtected));
                // The provider returns a list of missing items. Any entry blocks Live and is
                // joined into the message, e.g. two issues give "Live needs a, b."
                var issues = prov.CheckSettings(tin, cfgJson, hasSecret);
                if (issues.Count > 0)
                    throw new TelsaTia.Domain.Common.DomainException("Live needs " + string.Join(", ", issues) + ". Use Shadow to test meanwhile.");
            }
        }

        var s = await _db.FiscalSettings.FirstOrDefaultAsync(ct);
        var isNew = s is null;
        s ??= new FiscalSettings { TenantId = _ctx.TenantId };
        // before and wasEnabled feed the forward-capture mark below. Because that line uses ??=,
        // SinceUtc is only set when it is still null, for example on first turn-on or after a
        // system switch cleared it, so an existing mark is kept across later saves.
        var before = isNew ? FiscalMode.Off : s.SalesMode;
        var wasEnabled = !isNew && s.Enabled;
        // switching tax systems would queue invoices one authority holds while another sends
        if (!isNew && FiscalProviders.Normalize(s.Provider) != code)
        {
            // Any row ever captured in Live mode, whatever its current status, blocks a change of
            // system.
            if (await _db.FiscalOutbox.AnyAsync(f => f.ModeAtCapture == FiscalMode.Live, ct))
                throw new DomainException("Invoices were already queued or sent to another tax system, so the country can't be changed.");
            // a shadow queue holds fabricated invoice numbers for the OTHER country's layout;
            // discarding it is the right call (no invoice ever left), and lets a country change
            // work even mid-shadow
            var stale = await _db.FiscalOutbox.ToListAsync(ct);
            // Only Shadow-captured rows remain at this point, and all of them are removed in the
            // same save as the new settings.
            _db.FiscalOutbox.RemoveRange(stale);
            s.SinceUtc = null;        // the old queue is gone, so the forward-only mark starts over
            s.ConfigJson = null;      // per-system config carries no meaning for the other system
            s.SecretProtected = null; // and its secret must not be replayed at the new authority
        }
        // MRA is stored as null, so reading code must treat a null provider as MRA.
        s.Provider = code == "MRA" ? null : code; // keep the legacy column for MRA so older rows still read right
        s.Enabled = e.Enabled;
        s.Environment = e.Environment;
        s.Tin = Clean(e.Tin);
        s.SiteId = Clean(e.SiteId);
        s.SalesMode = e.SalesMode;
        s.TaxCodeMap = Clean(e.TaxCodeMap);
        s.OfflineMaxHours = e.OfflineMaxHours;
        s.OfflineMaxAmount = e.OfflineMaxAmount;
        s.AlertEmail = Clean(e.AlertEmail);
        // Config and secret are only written for a provider. A blank Client secret leaves the
        // stored one in place, which is what hasSecret assumed above.
        if (prov is not null)
        {
            s.ConfigJson = cfgJson;
            if (!string.IsNullOrWhiteSpace(e.ClientSecret))
            {
                if (_secrets is null) throw new DomainException("This server cannot store secrets safely, so the Client secret cannot be saved.");
                s.SecretProtected = _secrets.Protect(e.ClientSecret.Trim());
            }
        }
        // record when forward capture began; on the first turn-on this is today, so
        // earlier sales are never captured
        if (effectiveMode != FiscalMode.Off && (s.SinceUtc is null || !wasEnabled || before == FiscalMode.Off))
            s.SinceUtc ??= _clock.UtcNow;
        // The settings and any removed shadow rows are saved together, and the audit entry is
        // written only after that save succeeds.
        s.UpdatedAtUtc = _clock.UtcNow;
        if (isNew) _db.FiscalSettings.Add(s);
        await _db.SaveChangesAsync(ct);
        await _audit.LogAsync("Fiscal.Settings", "FiscalSettings", s.Id,
            $"E-invoicing ({info.Name}) {(e.Enabled ? "on" : "off")}, mode {e.SalesMode}, environment {e.Environment}.", ct);
    }

    /// <summary>
    /// Returns null for null, empty or whitespace input, and trims anything else.
    /// </summary>
    static string? Clean(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Build the pending queue rows in shadow/live from sales completed since the switch,
    /// oldest first, bounded per tick so the first activation cannot stall SQL Server.
    /// No-op while off.
    /// </summary>
    public async Task<int> CaptureAsync(CancellationToken ct = default)
    {
        // Disabled settings, Off mode, no capture mark yet, or the provider's feature flag being
        // off each return 0 without touching sales.
        var s = await _db.FiscalSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        if (s is null || !s.Enabled || s.SalesMode == FiscalMode.Off || s.SinceUtc is null) return 0;
        if (!await ProviderFeatureOnAsync(s.Provider, ct)) return 0;

        var prov = _providers.Find(s.Provider); // null = MRA, kept on the original builder
        var tin = await TinAsync(s, ct);        // the entered TIN, else the tenant's
        // This stays an unexecuted query, so the not-yet-queued test is folded into the sales
        // query below and each sale can be queued at most once here.
        var done = _db.FiscalOutbox.Select(f => f.SaleId);
        // Takes the oldest 200 completed sales at or after the capture mark. A backlog of 450
        // needs three calls: 200, 200 and 50.
        var sales = await _db.Sales.Include(x => x.Lines).Include(x => x.Payments)
            .Where(x => x.Status == SaleStatus.Completed && x.OccurredAtUtc >= s.SinceUtc && !done.Contains(x.Id))
            .OrderBy(x => x.OccurredAtUtc).Take(BatchSize).ToListAsync(ct);
        if (sales.Count == 0) return 0;

        var map = FiscalMapper.ParseTaxMap(s.TaxCodeMap);
        // A sale whose terminal is not in this map is built with a default (null) terminal code.
        var codes = await _db.Terminals.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.Code, ct);
        var (customers, originals) = await BuyersAsync(sales, needed: prov is not null, ct); // MRA branch fetches and sends nothing
        // Tenant details are loaded only when a provider builds the payload. The MRA path passes
        // empty name and currency.
        var tenant = prov is null ? null : await _tenantSettings.GetAsync(ct); // the supplier details a provider needs
        foreach (var sale in sales)
        {
            // The sale kind decides the row kind below: a return becomes a Credit and everything
            // else a Fiscal invoice.
            var built = BuildInvoice(sale, s, prov, tin, codes.GetValueOrDefault(sale.TerminalId), map,
                customers, originals, tenant?.Name ?? "", tenant?.CurrencyCode ?? "");
            // Any build problem parks the row as Rejected with the problems joined into Warnings
            // and no next attempt, so DeliverAsync never picks it up.
            var blocked = built.Problems.Count > 0;
            // ModeAtCapture records Live or not at capture time, which SaveSettingsAsync later
            // relies on to refuse a system change.
            _db.FiscalOutbox.Add(new FiscalOutbox
            {
                TenantId = _ctx.TenantId,
                Kind = sale.Kind == SaleKind.Return ? FiscalKind.Credit : FiscalKind.Fiscal,
                SaleId = sale.Id, BranchId = sale.BranchId, TerminalId = sale.TerminalId,
                InvoiceNo = sale.DocumentNo, PayloadJson = built.Json, PayloadHash = built.Hash,
                SchemaVersion = prov?.SchemaVersion ?? "telsatia-draft-1",
                Total = built.Total, Tax = built.Tax,
                ModeAtCapture = s.SalesMode,
                // unmapped taxes can't become a register number: park it for the trader instead
                Status = blocked ? FiscalStatus.Rejected : (s.SalesMode == FiscalMode.Live ? FiscalStatus.Pending : FiscalStatus.Captured),
                CreatedAtUtc = _clock.UtcNow, OccurredAtUtc = sale.OccurredAtUtc,
                NextAttemptUtc = s.SalesMode == FiscalMode.Live && !blocked ? _clock.UtcNow : null,
                Warnings = blocked ? string.Join(" ", built.Problems) : null
            });
        }
        // One save covers the whole batch, so a failure here queues none of this batch's sales.
        await _db.SaveChangesAsync(ct);
        return sales.Count;
    }

    /// <summary>
    /// Confirm what awaits validation, then submit pending invoices to the tax authority in Live
    /// mode: oldest first, with per-row retry/backoff. Rows are claimed BEFORE submitting so a
    /// crash mid-batch resumes rather than double-submits. Returns the number accepted.
    /// No-op while off/shadow.
    /// </summary>
    public async Task<int> DeliverAsync(CancellationToken ct = default)
    {
        // Only enabled Live settings, with the feature flag on and a configured gateway, lead to
        // any network call.
        var s = await _db.FiscalSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        if (s is null || !s.Enabled || s.SalesMode != FiscalMode.Live) return 0;
        if (!await ProviderFeatureOnAsync(s.Provider, ct)) return 0;
        var prov = _providers.Find(s.Provider);
        // The TIN is only resolved for a provider gateway. The injected one is used as is.
        string? tin = prov is null ? null : await TinAsync(s, ct);
        var gw = GatewayFor(s, prov, tin);
        if (!gw.IsConfigured) return 0;

        // Awaiting rows are settled first, and their acceptances are included in the returned
        // count.
        var sent = await ConfirmAsync(gw, ct);
        // Up to 50 Pending rows, or Submitting rows whose claim has run out, whose next attempt is
        // unset or due, oldest sale first.
        var batch = await _db.FiscalOutbox
            .Where(f => (f.Status == FiscalStatus.Pending || f.Status == FiscalStatus.Submitting)
                && (f.NextAttemptUtc == null || f.NextAttemptUtc <= _clock.UtcNow))
            .OrderBy(f => f.OccurredAtUtc).Take(50).ToListAsync(ct);

        foreach (var row in batch)
        {
            // The breaker is checked before each row, so once it opens the rest of the batch stays
            // untouched for a later call.
            if (_breaker.IsOpen(_clock.UtcNow)) break; // the breaker handles recovery; no storm
            var body = row.PayloadJson;
            // a credit note must name the accepted invoice it corrects
            if (prov is { NeedsOriginalReference: true } && row.Kind == FiscalKind.Credit)
            {
                // Looks up the sale this credit note's sale returns, then that sale's Fiscal queue
                // row.
                var originalSaleId = await _db.Sales.AsNoTracking().Where(x => x.Id == row.SaleId)
                    .Select(x => x.ReturnOfSaleId).FirstOrDefaultAsync(ct);
                FiscalOutbox? original = originalSaleId is null ? null
                    : await _db.FiscalOutbox.AsNoTracking().FirstOrDefaultAsync(f => f.SaleId == originalSaleId && f.Kind == FiscalKind.Fiscal, ct);
                // The original's ExternalId is attached only once that row is Accepted. A missing
                // original rejects the credit note, and any other state defers it.
                if (original?.Status == FiscalStatus.Accepted && !string.IsNullOrEmpty(original.ExternalId))
                    body = prov.AttachOriginal(body, original.ExternalId!);
                else if (original is null)
                {
                    // there is no original invoice in the queue: this refers to nothing the authority holds
                    row.Status = FiscalStatus.Rejected;
                    // Rejected with no retry, so ResubmitAsync is the only way back into the
                    // queue.
                    row.NextAttemptUtc = null;
                    row.LastError = "The invoice this credit note corrects was never sent to the tax authority, so there is nothing to refer to.";
                    await _db.SaveChangesAsync(ct);
                    continue;
                }
                else
                {
                    // original not accepted yet: try again shortly rather than submit a reference that resolves to nothing
                    row.NextAttemptUtc = _clock.UtcNow + TimeSpan.FromMinutes(2);
                    // Deferred by 2 minutes without claiming it or counting an attempt, so waiting
                    // on the original never moves the row toward Blocked.
                    await _db.SaveChangesAsync(ct);
                    continue;
                }
            }

            // claim it so overlapping pollers (or a crashed prior run) don't double-submit
            var reclaimed = row.Status == FiscalStatus.Submitting;
            row.Status = FiscalStatus.Submitting;
            // Status and attempt count are saved before the network call, so a second poller's
            // query only matches this row again once its claim has run out.
            row.Attempts++;
            row.NextAttemptUtc = _clock.UtcNow + Backoff[Math.Min(row.Attempts - 1, Backoff.Length - 1)];
            await _db.SaveChangesAsync(ct);

            // Any exception during submit comes back as Uncertain, because the request may already
            // have reached the authority. An interrupted earlier claim is treated the same way.
            var r = reclaimed
                ? new GatewayResult(GatewayOutcome.Uncertain, "The earlier submission was interrupted.", null, null, null, null, false)
                : await SafeSubmitAsync(gw, row.InvoiceNo, body, ct);
            // One token refresh and one retry. A failed refresh turns into a Transient result,
            // which is handled like any other failure below.
            if (r.Outcome == GatewayOutcome.Unauthorized)
                r = await gw.RefreshTokenAsync(ct)
                    ? await SafeSubmitAsync(gw, row.InvoiceNo, body, ct)
                    : new GatewayResult(GatewayOutcome.Transient, "Sign-in to the tax authority failed.",
                        null, null, null, null, false);
            // When the answer is lost, the authority is asked by invoice number. Any answer other
            // than Accepted becomes Transient, so the row is retried later instead of being marked
            // sent.
            if (r.Outcome == GatewayOutcome.Uncertain)
            {
                // the request left and an answer was lost: ask before any retry, or the same
                // invoice goes out twice. Only a confirmed acceptance counts as sent.
                var f = await SafeFindAsync(gw, row.InvoiceNo, ct);
                r = f.Outcome == GatewayOutcome.Accepted ? f
                    : new GatewayResult(GatewayOutcome.Transient, "Not confirmed by the tax authority yet.",
                        null, null, null, null, false);
            }

            switch (r.Outcome)
            {
                case GatewayOutcome.Accepted:
                    // Ids from the response replace stored ones only when present, so a null
                    // answer keeps earlier values.
                    row.NextAttemptUtc = null; row.LastError = null; row.ExternalId = r.ExternalId ?? row.ExternalId;
                    row.SubmissionId = r.SubmissionId ?? row.SubmissionId;
                    // A result still awaiting validation goes to Awaiting with a check in one
                    // minute and is not counted as sent. ConfirmAsync settles it on a later call.
                    if (r.AwaitingValidation)
                    {
                        // accepted for processing only: poll once a minute until
                        // the tax authority lets us know what it actually did
                        row.Status = FiscalStatus.Awaiting;
                        row.SentAtUtc = _clock.UtcNow;
                        row.NextAttemptUtc = _clock.UtcNow + TimeSpan.FromMinutes(1);
                    }
                    else
                    {
                        row.Status = FiscalStatus.Accepted; row.SentAtUtc = _clock.UtcNow;
                        row.FiscalNumber = r.FiscalNumber; row.ValidationUrl = r.ValidationUrl;
                        sent++;
                    }
                    // Any acceptance resets the breaker.
                    _breaker.Success();
                    break;

                case GatewayOutcome.Rejected:
                    // permanent: stop retrying, surface for correction
                    row.Status = FiscalStatus.Rejected;
                    // The authority's message is kept, capped at 1900 characters by Trim.
                    row.NextAttemptUtc = null; row.LastError = Trim(r.Message);
                    _breaker.Success(); // a clear answer means reachable
                    break;

                // Any other outcome, including a failed refresh or an unconfirmed lost answer,
                // counts toward the breaker and the attempt limit.
                default: // Transient / Invalid
                    row.LastError = Trim(r.Message);
                    _breaker.Failure(_clock.UtcNow);
                    // The 60th failed attempt is not rescheduled and leaves the row Blocked for
                    // ResubmitAsync.
                    if (row.Attempts >= MaxAttempts)
                    {
                        row.Status = FiscalStatus.Blocked;
                        row.NextAttemptUtc = null;
                    }
                    else
                    {
                        row.Status = FiscalStatus.Pending;
                        // Attempts was already incremented at claim time, so the first failure
                        // uses index 0 (30 seconds) and the seventh and later failures use index 5
                        // (24 hours).
                        row.NextAttemptUtc = _clock.UtcNow + Backoff[Math.Min(row.Attempts - 1, Backoff.Length - 1)];
                    }
                    break;
            }
            // Each row is saved separately. The pass then stops after a row goes back to Pending
            // or becomes Blocked, while accepted, awaiting, rejected or deferred credit rows let
            // it go on.
            await _db.SaveChangesAsync(ct);
            // a failed submission ends this pass; the rest waits for the next tick
            if (row.Status is FiscalStatus.Pending or FiscalStatus.Blocked) break;
        }
        // Rows confirmed by ConfirmAsync plus rows accepted outright here. Rows now Awaiting are
        // not counted.
        return sent;
    }

    /// <summary>
    /// Ask the tax authority what became of each invoice still awaiting validation, so an
    /// invoice that fails there is flagged instead of being discovered at inspection.
    /// </summary>
    async Task<int> ConfirmAsync(IFiscalGateway gw, CancellationToken ct)
    {
        // Up to 30 Awaiting rows that are due, oldest sale first. Their NextAttemptUtc holds the
        // poll time set by DeliverAsync or by earlier checks.
        var batch = await _db.FiscalOutbox
            .Where(f => f.Status == FiscalStatus.Awaiting
                && (f.NextAttemptUtc == null || f.NextAttemptUtc <= _clock.UtcNow))
            .OrderBy(f => f.OccurredAtUtc).Take(30).ToListAsync(ct);

        var accepted = 0;
        foreach (var row in batch)
        {
            if (_breaker.IsOpen(_clock.UtcNow)) break; // the breaker handles recovery; no storm
            // A row with no ExternalId cannot be checked, so it is rejected at once rather than
            // polled forever.
            if (string.IsNullOrEmpty(row.ExternalId))
            {
                // without the authority's id there is nothing to ask about
                row.Status = FiscalStatus.Rejected;
                // Cleared so that neither this query nor DeliverAsync's picks the row up again.
                row.NextAttemptUtc = null;
                row.LastError = "The tax authority's id for this invoice was lost; check it in their portal, then resubmit.";
                await _db.SaveChangesAsync(ct);
                continue;
            }

            // Exceptions come back as Transient, and an Unauthorized result gets one refresh and
            // one retry, as in DeliverAsync.
            var r = await SafeCheckAsync(gw, row.ExternalId, ct);
            if (r.Outcome == GatewayOutcome.Unauthorized)
                r = await gw.RefreshTokenAsync(ct)
                    ? await SafeCheckAsync(gw, row.ExternalId, ct)
                    : new GatewayResult(GatewayOutcome.Transient, "Sign-in to the tax authority failed.",
                        null, null, null, null, false);
            // Age is counted from submission (SentAtUtc), falling back to capture, and drives both
            // the poll interval and the 7-day cut-off.
            var age = _clock.UtcNow - (row.SentAtUtc ?? row.CreatedAtUtc);

            switch (r.Outcome)
            {
                case GatewayOutcome.Accepted:
                    row.Status = FiscalStatus.Accepted; row.SentAtUtc = _clock.UtcNow;
                    row.NextAttemptUtc = null; row.LastError = null;
                    // When the authority gives no fiscal number, its own id is stored in its
                    // place.
                    row.FiscalNumber = r.FiscalNumber ?? row.ExternalId; row.ValidationUrl = r.ValidationUrl;
                    _breaker.Success();
                    accepted++;
                    break;
                case GatewayOutcome.Rejected:
                    row.Status = FiscalStatus.Rejected; row.NextAttemptUtc = null; row.LastError = Trim(r.Message);
                    _breaker.Success();
                    break;
                default:
                    // Unlike DeliverAsync, an unanswered check neither counts toward the breaker
                    // nor adds an attempt.
                    row.LastError = Trim(r.Message);
                    // Example: a row submitted 30 minutes ago is asked again in 5 minutes, one
                    // submitted 3 hours ago in 30 minutes, and one submitted 8 days ago is rejected.
                    if (age > TimeSpan.FromDays(7))
                    {
                        row.Status = FiscalStatus.Rejected;
                        row.NextAttemptUtc = null;
                        row.LastError = "No final answer from the tax authority after 7 days. Check the invoice in their portal.";
                    }
                    else
                    {
                        // ask often at first, then less as the invoice ages
                        row.NextAttemptUtc = _clock.UtcNow + (age < TimeSpan.FromMinutes(10) ? TimeSpan.FromMinutes(1)
                            : age < TimeSpan.FromHours(2) ? TimeSpan.FromMinutes(5) : TimeSpan.FromMinutes(30));
                    }
                    break;
            }
            await _db.SaveChangesAsync(ct);
        }
        return accepted;
    }

    static async Task<GatewayResult> SafeSubmitAsync(IFiscalGateway gw, string invoiceNo, string payload, CancellationToken ct)
    {
        // Caller-requested cancellation still propagates, while a cancellation from anything else,
        // such as a timeout, becomes an Uncertain result.
        try { return await gw.SubmitAsync(invoiceNo, payload, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return new GatewayResult(GatewayOutcome.Uncertain, ex.Message, null, null, null, null, false); }
    }

    static async Task<GatewayResult> SafeFindAsync(IFiscalGateway gw, string invoiceNo, CancellationToken ct)
    {
        // A failed lookup becomes Transient, which DeliverAsync treats as not confirmed.
        try { return await gw.FindAsync(invoiceNo, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return new GatewayResult(GatewayOutcome.Transient, ex.Message, null, null, null, null, false); }
    }

    /// <summary>What a single exception should decide is never crashing the loop underneath it.</summary>

    static async Task<GatewayResult> SafeCheckAsync(IFiscalGateway gw, string externalId, CancellationToken ct)
    {
        // Same pattern as SafeFindAsync, for status checks by the authority's id.
        try { return await gw.CheckAsync(externalId, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return new GatewayResult(GatewayOutcome.Transient, ex.Message, null, null, null, null, false); }
    }

    /// <summary>
    /// Caps stored messages at 1900 characters: a 2500-character message keeps its first 1900,
    /// while null or shorter ones pass unchanged.
    /// </summary>
    static string? Trim(string? m) => m is null || m.Length <= 1900 ? m : m[..1900];

    /// <summary>Manual resubmit for a Blocked/Rejected row after the underlying issue is fixed.</summary>
    public async Task ResubmitAsync(Guid id, CancellationToken ct = default)
    {
        // Requires BusinessManage and accepts only rows in Rejected or Blocked.
        await _perms.RequireAsync(Permission.BusinessManage, ct);
        var row = await _db.FiscalOutbox.FirstOrDefaultAsync(f => f.Id == id, ct)
            ?? throw new NotFoundException("Fiscal record");
        if (row.Status is not (FiscalStatus.Rejected or FiscalStatus.Blocked))
            throw new TelsaTia.Domain.Common.DomainException("Only an invoice that needs attention can be resubmitted.");
        // Uses the current settings, not those in force at capture, so a fixed tax map or a new
        // TIN applies to the rebuilt payload.
        var s = await GetSettingsAsync(ct);
        var prov = _providers.Find(s.Provider);
        var sale = await _db.Sales.Include(x => x.Lines).Include(x => x.Payments).FirstOrDefaultAsync(x => x.Id == row.SaleId, ct)
            ?? throw new NotFoundException("Sale");
        // A missing terminal gives a null code, just as at capture.
        var code = await _db.Terminals.AsNoTracking().Where(t => t.Id == sale.TerminalId).Select(t => t.Code).FirstOrDefaultAsync(ct);

        // rebuilt the same way as at capture: unmapped taxes simply
        // end up rejected again, rather than needing a separate code path to test
        var (customers, originals) = await BuyersAsync(new[] { sale }, needed: prov is not null, ct); // MRA branch fetches and sends nothing
        var tenant = prov is null ? null : await _tenantSettings.GetAsync(ct);
        var built = BuildInvoice(sale, s, prov, await TinAsync(s, ct), code, FiscalMapper.ParseTaxMap(s.TaxCodeMap),
            customers, originals, tenant?.Name ?? "", tenant?.CurrencyCode ?? "");
        // Payload, hash, totals and schema are all replaced, so the row matches what will now be
        // sent.
        row.PayloadJson = built.Json;
        row.PayloadHash = built.Hash;
        row.Total = built.Total;
        row.Tax = built.Tax;
        row.SchemaVersion = prov?.SchemaVersion ?? "telsatia-draft-1";
        // the same references and tokens as what was actually rejected would just fail again and again
        row.ExternalId = null;
        row.SubmissionId = null;
        row.Warnings = built.Problems.Count > 0 ? string.Join(" ", built.Problems) : null;
        // When the rebuild still has problems, the row stays Rejected with the new warnings, and
        // Attempts and LastError are kept.
        if (built.Problems.Count > 0)
        {
            row.Status = FiscalStatus.Rejected;
        }
        else
        {
            // A clean rebuild starts again from zero attempts: Pending and due now in Live mode,
            // Captured otherwise.
            row.Status = s.SalesMode == FiscalMode.Live ? FiscalStatus.Pending : FiscalStatus.Captured;
            row.NextAttemptUtc = s.SalesMode == FiscalMode.Live ? _clock.UtcNow : null;
            row.LastError = null;
            row.Attempts = 0;
        }
        await _db.SaveChangesAsync(ct);
        await _audit.LogAsync("Fiscal.Resubmit", "FiscalOutbox", row.Id, $"Resubmitted invoice {row.InvoiceNo}.", ct);
    }

    /// <summary>Everything the Fiscal page needs, in one call. Admin-only: totals and the queue are business-wide.</summary>
    public async Task<FiscalDashboard> DashboardAsync(CancellationToken ct = default)
    {
        // Requires BusinessManage. Shows the mode as Off whenever the system is disabled.
        await _perms.RequireAsync(Permission.BusinessManage, ct);
        var s = await GetSettingsAsync(ct);

        // Count per status in the database: the page renders a handful of numbers, it does not need every row at once.
        var counts = await _db.FiscalOutbox.AsNoTracking().GroupBy(f => f.Status)
            .Select(g => new { Key = g.Key, N = g.Count() }).ToListAsync(ct);
        // Pending and Submitting rows are loaded in full to find the oldest sale and the total.
        // The Pending figure on the page includes rows being submitted.
        var pending = await _db.FiscalOutbox.AsNoTracking()
            .Where(f => f.Status == FiscalStatus.Pending || f.Status == FiscalStatus.Submitting)
            .ToListAsync(ct);
        var oldest = pending.Count == 0 ? (DateTime?)null : pending.Min(f => f.OccurredAtUtc);

        // The announced offline window: 100 means it has been up the whole allowance,
        // anything over that means it is already overdue.
        var pendingTotal = pending.Sum(f => f.Total);
        // Percent of the allowance used. With the oldest unsent sale 36 hours old and a 24-hour
        // allowance, this gives 150. An empty queue or a zero allowance gives 0.
        var ageUsedPercent = oldest is null || s.OfflineMaxHours <= 0 ? 0m
            : Math.Round((decimal)(_clock.UtcNow - oldest.Value).TotalHours * 100m / s.OfflineMaxHours, 0);
        // Same for money: 2,500 pending against a 10,000 allowance gives 25.
        var amountUsedPercent = s.OfflineMaxAmount <= 0 ? 0m
            : Math.Round(pendingTotal * 100m / s.OfflineMaxAmount, 0);

        var prov = _providers.Find(s.Provider);
        // Builds a gateway only to read IsConfigured, using the same path as DeliverAsync.
        var configured = GatewayFor(s, prov, prov is null ? null : await TinAsync(s, ct)).IsConfigured;
        // Settings whose code has no registered info are shown under the Mra entry.
        var providerInfo = _providers.InfoFor(s.Provider) ?? FiscalProviders.Mra;

        // A status with no rows counts as 0.
        int Count(FiscalStatus st) => counts.FirstOrDefault(c => c.Key == st)?.N ?? 0;

        return new FiscalDashboard(
            FeatureOn: await FeatureOnAsync(ct), s.Enabled, s.Enabled ? s.SalesMode : FiscalMode.Off,
            GatewayConfigured: configured, BreakerOpen: _breaker.IsOpen(_clock.UtcNow),
            Shadow: Count(FiscalStatus.Captured), Pending: pending.Count,
            Sent: Count(FiscalStatus.Accepted), NeedsAttention: Count(FiscalStatus.Rejected),
            Dead: Count(FiscalStatus.Blocked), OldestPendingUtc: oldest,
            PendingAmount: pendingTotal, OfflineMaxHours: s.OfflineMaxHours, OfflineMaxAmount: s.OfflineMaxAmount,
            AgeUsedPercent: ageUsedPercent, AmountUsedPercent: amountUsedPercent,
            Provider: FiscalProviders.Normalize(s.Provider), ProviderName: providerInfo.Name, Submitted: Count(FiscalStatus.Awaiting));
    }

    /// <summary>Newest-first, but bounded: a busy register can accumulate thousands of rows and the page only needs a screenful at a time.</summary>
    public async Task<IReadOnlyList<FiscalRow>> ListAsync(FiscalStatus? status, int take = 200, CancellationToken ct = default)
    {
        // The requested size is clamped to 1 through 500, so 0 becomes 1 and 1000 becomes 500,
        // with the newest sales first.
        await _perms.RequireAsync(Permission.BusinessManage, ct);
        IQueryable<FiscalOutbox> q = _db.FiscalOutbox.AsNoTracking();
        if (status is { } st) q = q.Where(f => f.Status == st);
        return await q.OrderByDescending(f => f.OccurredAtUtc).Take(Math.Clamp(take, 1, 500))
            .Select(f => new FiscalRow(f.Id, f.SaleId, f.Kind, f.InvoiceNo, f.Status, f.Total, f.Tax,
                f.Attempts, f.OccurredAtUtc, f.Warnings, f.LastError, f.FiscalNumber, f.ValidationUrl))
            .ToListAsync(ct);
    }

    /// <summary>The exact payload that is (or would be) sent - admins only, for verification against FDMS.</summary>
    public async Task<string> PayloadAsync(Guid id, CancellationToken ct = default)
    {
        // A missing row, or one with no payload, throws NotFound instead of returning null.
        await _perms.RequireAsync(Permission.BusinessManage, ct);
        return await _db.FiscalOutbox.AsNoTracking().Where(f => f.Id == id).Select(f => f.PayloadJson)
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("Fiscal record");
    }
}
