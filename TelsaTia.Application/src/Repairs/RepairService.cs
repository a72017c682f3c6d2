/*
 * Runs a repair job from booking to hand-over on one tracked RepairJob with its parts, writing a
 * timeline event for each change. Every method that changes a job first runs GuardAsync. Methods
 * that edit an existing job load it with its parts through LoadAsync, and most refuse closed jobs
 * through RequireOpen. Advances go through CashService as soon as they are taken or refunded.
 * HandOverAsync closes the job either with a stock adjustment for warranty work or with
 * CheckoutService for a billed invoice, staging the job's closing changes before that call.
 */
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Catalog;
using TelsaTia.Application.Common;
using TelsaTia.Application.Inventory;
using TelsaTia.Application.Sales;
using TelsaTia.Application.Support;
using TelsaTia.Contracts;
using TelsaTia.Domain.Catalog;
using TelsaTia.Domain.Features;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Repairs;
using TelsaTia.Domain.Sales;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Repairs;

/// <summary>
/// The repair desk — permission- and feature-gated (<see cref="FeatureFlags.RepairDesk"/>).
/// A job walks intake → handed over; every change writes a <see cref="RepairEvent"/> so
/// the customer and the owner have one timeline of who did what.
///
/// Two rules shape it:
///   • The customer-side labour and parts are a <em>normal</em> checkout — same tax,
///     same stock depletion, same audit, same void path as any counter sale. The repair
///     job only keeps the pointers and the cost snapshots.
///   • An advance is money taken against a job, so it is posted as a cash drop (if the
///     device is handed back unrepaired the drop is backed out as a refund) and it is
///     subtracted from a billed repair.
/// </summary>
public sealed class RepairService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentContext _ctx;
    private readonly IClock _clock;
    private readonly DocumentNumberService _docs;
    private readonly PermissionService _perms;
    private readonly TenantSettingsProvider _settings;
    private readonly CheckoutService _checkout;
    private readonly TerminalService _terminals;
    private readonly StockAdjustmentService _adjustments;
    private readonly AuditLogService _audit;
    private readonly CashService _cash;

    /// <summary>The generic product every billed repair's labour is sold as — so the
    /// invoice shows a sold line and the sales report shows repair revenue.</summary>
    public const string LabourSku = "REPAIR-LABOUR";

    public RepairService(IAppDbContext db, ICurrentContext ctx, IClock clock,
        DocumentNumberService docs, PermissionService perms, TenantSettingsProvider settings,
        CheckoutService checkout, TerminalService terminals, StockAdjustmentService adjustments,
        AuditLogService audit, CashService cash)
    {
        _db = db; _ctx = ctx; _clock = clock; _docs = docs; _perms = perms;
        _settings = settings; _checkout = checkout; _terminals = terminals;
        _adjustments = adjustments; _audit = audit; _cash = cash;
    }

    /// <summary>
    /// Gate for every method that changes a job: the ManageRepairs permission is checked first,
    /// then the tenant's RepairDesk feature switch from settings. PageAsync and GetAsync check only
    /// the permission.
    /// </summary>
    private async Task GuardAsync(CancellationToken ct)
    {
        await _perms.RequireAsync(Permission.ManageRepairs, ct);
        if (!(await _settings.GetAsync(ct)).Has(FeatureFlags.RepairDesk))
            throw new AppException("The repair desk is not switched on for this business (Settings → Features).");
    }

    /// <summary>One timeline line. Called wherever the job changes.</summary>
    private void Log(RepairJob job, string text, RepairStatus? status = null)
        => _db.RepairEvents.Add(new RepairEvent
        {
            TenantId = _ctx.TenantId, RepairJobId = job.Id, AtUtc = _clock.UtcNow,
            UserId = _ctx.UserId, UserName = _ctx.UserName, Status = status,
            Text = text.Length > 500 ? text[..500] : text,
        });

    /// <summary>
    /// Loads the tracked job together with its Parts, so edits, RequireOpen and totals see the
    /// current part lines. An unknown id raises NotFoundException rather than returning null.
    /// </summary>
    private async Task<RepairJob> LoadAsync(Guid id, CancellationToken ct)
        => await _db.RepairJobs.Include(j => j.Parts).FirstOrDefaultAsync(j => j.Id == id, ct)
           ?? throw new NotFoundException("Repair job");

    /// <summary>
    /// Validates the intake, creates the job with a branch-prefixed job number, logs the Received
    /// event and returns the new job's id. Job, timeline and advance are written by the one
    /// SaveChanges at the end.
    /// </summary>
    public async Task<Guid> CreateAsync(RepairIntake m, CancellationToken ct = default)
    {
        await GuardAsync(ct);
        // The branch comes from the form, else from the signed-in context; with neither, intake
        // stops.
        var branchId = m.BranchId ?? _ctx.BranchId
            ?? throw new AppException("Choose the branch the device was left at.");
        if (!await _db.Branches.AnyAsync(b => b.Id == branchId, ct)) throw new NotFoundException("Branch");

        var phone = Guard.Required(m.Phone, "Customer phone");
        // Lengths are checked before the required-field checks and against the raw values, so a
        // null brand, model or fault passes here and is caught by Guard.Required below. Phone is
        // checked on the value Guard.Required returned.
        if (phone.Length > 40 || (m.DeviceBrand?.Length ?? 0) > 80 || (m.DeviceModel?.Length ?? 0) > 120
            || (m.CustomerName?.Length ?? 0) > 120 || (m.Accessories?.Length ?? 0) > 300
            || (m.ConditionNotes?.Length ?? 0) > 600 || (m.Fault?.Length ?? 0) > 600
            || (m.WarrantyRef?.Length ?? 0) > 80)
            throw new AppException("One of the fields is too long (phone 40, brand 80, model 120, name 120, accessories 300, condition and fault 600).");
        var brand = Guard.Required(m.DeviceBrand, "Device brand");
        var model = Guard.Required(m.DeviceModel, "Device model");
        var fault = Guard.Required(m.Fault, "Fault");
        if (m.EstimateAmount < 0 || m.AdvanceAmount < 0) throw new AppException("Amounts cannot be negative.");
        // The promised date is compared with the local date (UTC plus ReportService.LocalOffset)
        // minus one day, so yesterday is still accepted and only a date two or more days back is
        // rejected.
        if (m.PromisedDate is { } due
            && due < DateOnly.FromDateTime(_clock.UtcNow + ReportService.LocalOffset).AddDays(-1))
            throw new AppException("The promised date is in the past.");

        string? imei = null;
        if (!string.IsNullOrWhiteSpace(m.Imei))
        {
            // The IMEI is normalised before validation and before the duplicate check, so the
            // open-job lookup compares the same form that PageAsync's search normalises to.
            imei = Serials.Normalise(m.Imei);
            if (Serials.Problem(imei) is { } why) throw new AppException($"IMEI: {why}.");
            // A device already being worked cannot be booked in a second time under a
            // new job — that is always a mistake or a duplicate.
            if (await _db.RepairJobs.AnyAsync(j => j.Imei == imei && j.ClosedAtUtc == null, ct))
                throw new AppException($"A repair job for IMEI {imei} is already open.");
        }

        var customerName = m.CustomerName?.Trim() ?? "";
        // Choosing an existing customer replaces any typed name with the stored one; an unknown
        // customer id stops intake.
        if (m.CustomerId is { } cid)
        {
            customerName = await _db.Customers.AsNoTracking().Where(c => c.Id == cid).Select(c => c.Name)
                               .FirstOrDefaultAsync(ct)
                           ?? throw new NotFoundException("Customer");
        }
        if (customerName.Length == 0) throw new AppException("Customer name is required.");

        // The branch's existence was checked above, so FirstAsync here only fetches its code for
        // the job number: the REPAIR series with the prefix RJ- followed by that code.
        var branch = await _db.Branches.AsNoTracking().FirstAsync(b => b.Id == branchId, ct);
        var job = new RepairJob
        {
            TenantId = _ctx.TenantId, BranchId = branchId, CustomerId = m.CustomerId,
            CustomerName = customerName, Phone = phone.Trim(),
            DeviceBrand = brand, DeviceModel = model, Imei = imei,
            Accessories = Trim(m.Accessories), ConditionNotes = Trim(m.ConditionNotes), Fault = fault,
            EstimateAmount = m.EstimateAmount, PromisedDate = m.PromisedDate,
            TechnicianId = m.TechnicianId, IsWarranty = m.IsWarranty, WarrantyRef = Trim(m.WarrantyRef),
            ReceivedAtUtc = _clock.UtcNow, CreatedById = _ctx.UserId,
            JobNo = await _docs.NextAsync("REPAIR", $"RJ-{branch.Code}", ct),
        };
        _db.RepairJobs.Add(job);
        Log(job, $"Received {brand} {model}{(imei == null ? "" : $" (IMEI {imei})")}. Fault: {fault}", RepairStatus.Received);

        // An advance is recorded only on non-warranty jobs; on a warranty intake the entered
        // advance is ignored rather than rejected. The cash posting runs before the job is saved.
        if (m.AdvanceAmount > 0 && !m.IsWarranty)
        {
            job.AdvancePaid = m.AdvanceAmount;
            Log(job, $"Advance taken: {m.AdvanceAmount:N2}");
            await _cash.PostRepairCashAsync(job.JobNo, m.AdvanceAmount, refund: false, branchId, ct);
        }
        await _db.SaveChangesAsync(ct);
        return job.Id;
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null; anything else is stored trimmed.
    /// </summary>
    private static string? Trim(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Non-paged form: the first 300 rows of the same filtered, newest-first query.
    /// </summary>
    public async Task<IReadOnlyList<RepairRow>> ListAsync(RepairStatus? status, bool openOnly,
        string? search, CancellationToken ct = default)
        => (await PageAsync(status, openOnly, search, 1, 300, ct)).Items;

    /// <summary>
    /// A specific status filter takes precedence over openOnly. Search text matches job number,
    /// phone, customer name or model by substring, or the IMEI exactly after normalising the same
    /// text.
    /// </summary>
    public async Task<PagedResult<RepairRow>> PageAsync(RepairStatus? status, bool openOnly,
        string? search, int page, int pageSize, CancellationToken ct = default)
    {
        // Page 0 or a negative page behaves as page 1, so Skip never goes negative.
        page = Math.Max(1, page);
        await _perms.RequireAsync(Permission.ManageRepairs, ct);
        var q = _db.RepairJobs.AsNoTracking().Include(j => j.Parts).AsQueryable();
        if (status is { } s) q = q.Where(j => j.Status == s);
        else if (openOnly) q = q.Where(j => j.ClosedAtUtc == null);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var t = search.Trim();
            var imei = Serials.Normalise(t);
            q = q.Where(j => j.JobNo.Contains(t) || j.Phone.Contains(t) || j.CustomerName.Contains(t)
                             || j.DeviceModel.Contains(t) || j.Imei == imei);
        }
        // The total is counted on the filtered query before Skip/Take so the pager knows the full
        // match count. Technician names are then fetched once for the whole page.
        var total = await q.CountAsync(ct);
        var jobs = await q.OrderByDescending(j => j.ReceivedAtUtc)
            .Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);
        var names = await TechnicianNamesAsync(jobs.Select(j => j.TechnicianId), ct);
        return new PagedResult<RepairRow>(jobs.Select(j => ToRow(j, names)).ToList(), page, pageSize, total);
    }

    /// <summary>
    /// Overdue means the job is still open and its promised date is before today's local date. A
    /// job promised for today is not overdue, and a closed one never is. A technician missing from
    /// the lookup shows as null.
    /// </summary>
    private RepairRow ToRow(RepairJob j, Dictionary<Guid, string> names)
    {
        var today = DateOnly.FromDateTime(_clock.UtcNow + ReportService.LocalOffset);
        var open = j.ClosedAtUtc == null;
        return new RepairRow(j.Id, j.JobNo, j.Status, j.CustomerName, j.Phone,
            (j.DeviceBrand + " " + j.DeviceModel).Trim(), j.Imei, j.Fault, j.ReceivedAtUtc,
            j.PromisedDate, open && j.PromisedDate is { } d && d < today,
            j.TechnicianId is { } t ? names.GetValueOrDefault(t) : null,
            j.Total, j.AdvanceHeld, j.BalanceDue, j.IsWarranty, j.SaleDocumentNo);
    }

    /// <summary>Display names of the given technicians, by user id.</summary>
    public async Task<Dictionary<Guid, string>> TechnicianNamesAsync(
        IEnumerable<Guid?> ids, CancellationToken ct = default)
    {
        // Null ids are dropped and duplicates removed before the IN query. With no ids, no query
        // runs and an empty dictionary is returned.
        var list = ids.Where(i => i.HasValue).Select(i => i!.Value).Distinct().ToList();
        if (list.Count == 0) return [];
        // IgnoreQueryFilters: tenant repairs may name a technician who is now branch-
        // assigned; we only need the display name for the rows we already own.
        return await _db.Users.IgnoreQueryFilters().AsNoTracking()
            .Where(u => u.TenantId == _ctx.TenantId && list.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);
    }

    /// <summary>Staff the technician picker offers — active users in this tenant.</summary>
    public async Task<IReadOnlyList<(Guid Id, string Name)>> TechniciansAsync(CancellationToken ct = default)
        => (await _db.Users.AsNoTracking().Where(u => u.IsActive).OrderBy(u => u.FullName)
                .Select(u => new { u.Id, u.FullName }).ToListAsync(ct))
            .Select(u => (u.Id, u.FullName)).ToList();

    /// <summary>
    /// Detail view: parts and events are loaded with a split query, so the two collections come
    /// back in separate queries rather than one multiplied join.
    /// </summary>
    public async Task<RepairJob> GetAsync(Guid id, CancellationToken ct = default)
    {
        await _perms.RequireAsync(Permission.ManageRepairs, ct);
        return await _db.RepairJobs.AsNoTracking().AsSplitQuery()
                   .Include(j => j.Parts)
                   .Include(j => j.Events)
                   .FirstOrDefaultAsync(j => j.Id == id, ct)
               ?? throw new NotFoundException("Repair job");
    }

    /// <summary>
    /// Each differing field is applied and named in a change list, and one timeline line summarises
    /// them all. Nothing is logged when nothing changed. Diagnosis is compared after Trim, so
    /// whitespace-only input clears it.
    /// </summary>
    public async Task UpdateAsync(Guid id, string? diagnosis, decimal estimate, DateOnly? promised,
        Guid? technicianId, CancellationToken ct = default)
    {
        await GuardAsync(ct);
        var job = await LoadAsync(id, ct);
        RequireOpen(job);
        if (estimate < 0) throw new AppException("Estimate cannot be negative.");
        var changes = new List<string>();
        if (Trim(diagnosis) != job.Diagnosis) { job.Diagnosis = Trim(diagnosis); changes.Add("diagnosis"); }
        if (estimate != job.EstimateAmount)
        {
            changes.Add($"estimate {job.EstimateAmount:N2} → {estimate:N2}"); job.EstimateAmount = estimate;
        }
        if (promised != job.PromisedDate) { job.PromisedDate = promised; changes.Add("promised date"); }
        if (technicianId != job.TechnicianId)
        {
            // A new technician must be an active user; clearing the technician (null) skips this
            // check.
            if (technicianId.HasValue && !await _db.Users.AnyAsync(u => u.Id == technicianId && u.IsActive, ct))
                throw new NotFoundException("Technician");
            job.TechnicianId = technicianId; changes.Add("technician");
        }
        if (changes.Count > 0) Log(job, "Updated " + string.Join(", ", changes));
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Handed-over, unrepaired and cancelled jobs are frozen for edits, parts, labour and advances.
    /// SetStatusAsync leaves moves to RepairFlow, and HandOverAsync makes its own closed-job check.
    /// </summary>
    private static void RequireOpen(RepairJob job)
    {
        if (job.Status is RepairStatus.HandedOver or RepairStatus.Unrepaired or RepairStatus.Cancelled)
            throw new AppException($"{job.JobNo} is {job.Status.ToString().ToLowerInvariant()}; it can no longer be changed.");
    }

    /// <summary>Moves the job on the <see cref="RepairFlow"/> DAG, timestamping the
    /// ready moment. A reason note is required for unrepaired and cancelled, and those
    /// moves are also written to the audit log.</summary>
    public async Task SetStatusAsync(Guid id, RepairStatus to, string? note, CancellationToken ct = default)
    {
        await GuardAsync(ct);
        var job = await LoadAsync(id, ct);
        // Delivery is refused here because HandOverAsync settles money and stock when the job
        // closes.
        if (to == RepairStatus.HandedOver)
            throw new AppException("Use Hand over to deliver the device.");
        if (!RepairFlow.CanMove(job.Status, to))
            throw new AppException($"A job that is {job.Status} cannot move to {to}.");
        // Quoting needs an estimate or a positive job total, unless the job is a warranty repair.
        if (to == RepairStatus.Quoted && job.EstimateAmount <= 0 && job.Total <= 0 && !job.IsWarranty)
            throw new AppException("Enter an estimate before quoting the customer.");
        if (to is RepairStatus.Unrepaired or RepairStatus.Cancelled && string.IsNullOrWhiteSpace(note))
            throw new AppException("Give a reason.");

        // Only the move to Ready stamps ReadyAtUtc; moving on from Ready leaves the earlier stamp
        // in place.
        if (to == RepairStatus.Ready) job.ReadyAtUtc = _clock.UtcNow;
        job.Status = to;
        Log(job, string.IsNullOrWhiteSpace(note) ? $"Status → {to}" : $"Status → {to}: {note.Trim()}", to);
        // The job change is saved before the audit entry, so the audit records only a move that
        // was stored.
        await _db.SaveChangesAsync(ct);

        if (to is RepairStatus.Unrepaired or RepairStatus.Cancelled)
            await _audit.LogAsync("Repair." + to, "RepairJob", job.Id,
                $"{job.JobNo} {to.ToString().ToLowerInvariant()}: {note!.Trim()}", ct);
    }

    // ---------- parts --------------------------------------------------------------

    public async Task AddPartAsync(Guid id, string sku, decimal quantity, decimal? unitPrice,
        CancellationToken ct = default)
    {
        await GuardAsync(ct);
        var job = await LoadAsync(id, ct);
        RequireOpen(job);
        if (quantity <= 0) throw new AppException("Quantity must be more than zero.");
        // Looked up by SKU first, then by any of the product's barcodes.
        var code = Guard.Required(sku, "Part SKU or barcode");
        // The SKU match is tried first; only if none is found are the barcodes joined to products.
        // Inactive products never match either way.
        var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(x => x.Sku == code && x.IsActive, ct)
                      ?? await (from b in _db.ProductBarcodes.AsNoTracking()
                                join x in _db.Products.AsNoTracking() on b.ProductId equals x.Id
                                where b.Code == code && x.IsActive
                                select x).FirstOrDefaultAsync(ct)
                      ?? throw new AppException($"No active product has the SKU or barcode '{code}'.");
        // Only stock goods can be parts; services are refused with a pointer to the labour charge.
        if (product.Kind != ProductKind.Goods)
            throw new AppException($"{product.Name} is not a stock item. Labour is entered as the labour charge.");
        // Whole-unit products reject fractions: 2.5 truncates to 2, differs and is refused, while
        // 2.0 passes.
        if (!product.AllowDecimalQty && quantity != decimal.Truncate(quantity))
            throw new AppException($"{product.Name} is sold in whole {product.Unit}.");
        // Serial-tracked products are refused only while the SerialIMEI feature is on; with it off
        // they are accepted like other goods.
        if (product.TracksSerial && (await _settings.GetAsync(ct)).Has(FeatureFlags.SerialIMEI))
            throw new AppException($"{product.Name} is a serial-numbered unit; sell it on an invoice instead of using it as a repair part.");
        // A given price overrides the catalogue selling price, and zero is allowed. UnitCost
        // snapshots the product's cost price when the part is added, and that snapshot is the cost
        // used when a warranty job writes its parts off stock.
        var price = unitPrice ?? product.SellingPrice;
        if (price < 0) throw new AppException("Price cannot be negative.");
        job.Parts.Add(new RepairPart
        {
            TenantId = _ctx.TenantId, RepairJobId = job.Id, ProductId = product.Id,
            Description = product.Name, Quantity = quantity, UnitPrice = price, UnitCost = product.CostPrice,
        });
        // The part goes into the loaded collection and into the set, so the in-memory job and the
        // saved rows agree.
        _db.RepairParts.Add(job.Parts[^1]);
        Log(job, $"Part added: {quantity:0.###} × {product.Name} @ {price:N2}");
        await _db.SaveChangesAsync(ct);
    }

    public async Task RemovePartAsync(Guid id, Guid partId, CancellationToken ct = default)
    {
        await GuardAsync(ct);
        var job = await LoadAsync(id, ct);
        RequireOpen(job);
        // The lookup runs over this job's loaded Parts, so a part id from another job gives
        // NotFoundException.
        var part = job.Parts.FirstOrDefault(p => p.Id == partId) ?? throw new NotFoundException("Part");
        _db.RepairParts.Remove(part);
        Log(job, $"Part removed: {part.Quantity:0.###} × {part.Description}");
        await _db.SaveChangesAsync(ct);
    }

    public async Task SetLabourAsync(Guid id, decimal amount, CancellationToken ct = default)
    {
        await GuardAsync(ct);
        var job = await LoadAsync(id, ct);
        RequireOpen(job);
        if (amount < 0) throw new AppException("Labour cannot be negative.");
        // An unchanged amount returns early, with no timeline line and no save.
        if (amount == job.LabourCharge) return;
        // Logged before the assignment so the text shows the old value, then the new one.
        Log(job, $"Labour charge {job.LabourCharge:N2} → {amount:N2}");
        job.LabourCharge = amount;
        await _db.SaveChangesAsync(ct);
    }

    // ---------- advance ------------------------------------------------------------

    public async Task TakeAdvanceAsync(Guid id, decimal amount, string? note, CancellationToken ct = default)
    {
        await GuardAsync(ct);
        var job = await LoadAsync(id, ct);
        RequireOpen(job);
        // Warranty jobs take no advance, just as CreateAsync ignores an intake advance on them.
        if (job.IsWarranty) throw new AppException("A warranty repair is free; no advance is needed.");
        if (amount <= 0) throw new AppException("Advance must be more than zero.");
        // Advances add up: 20 and then 30 leave AdvancePaid at 50. The cash drop is posted before
        // the job is saved, and the audit entry follows the save.
        job.AdvancePaid += amount;
        await _cash.PostRepairCashAsync(job.JobNo, amount, refund: false, job.BranchId, ct);
        Log(job, $"Advance taken: {amount:N2}{(string.IsNullOrWhiteSpace(note) ? "" : $" ({note.Trim()})")}");
        await _db.SaveChangesAsync(ct);
        await _audit.LogAsync("Repair.Advance", "RepairJob", job.Id,
            $"{job.JobNo}: advance {amount:N2} taken.", ct);
    }

    // ---------- hand over ----------------------------------------------------------

    /// <summary>
    /// Delivers the device. A billed repair becomes a sale built from the labour + parts,
    /// with the advance applied as an advance payment on the invoice — so the till records
    /// only the balance. An unrepaired or cancelled device is handed back, with the advance
    /// refunded or kept. Returns the sale id for the "print invoice" button, or null when
    /// there was no invoice to print.
    /// </summary>
    public async Task<Guid?> HandOverAsync(Guid id, RepairBilling? billing, bool keepAdvance = false,
        CancellationToken ct = default)
    {
        await GuardAsync(ct);
        var job = await LoadAsync(id, ct);
        // A job closed by status or by ClosedAtUtc cannot be handed over again, which keeps
        // refunds and invoices from being posted twice.
        if (job.Status is RepairStatus.HandedOver || job.ClosedAtUtc != null)
            throw new AppException($"{job.JobNo} has already been handed over.");

        // Hand-back path for unrepaired or cancelled jobs, taken before the Ready check. Unless
        // keepAdvance is set, the advance still held is refunded as cash; with keepAdvance it is
        // only noted on the timeline as a diagnosis fee. No invoice is made, so null is returned.
        if (job.Status is RepairStatus.Unrepaired or RepairStatus.Cancelled)
        {
            if (job.AdvanceHeld > 0 && !keepAdvance)
            {
                // The refund amount is read before AdvanceRefunded changes, so the timeline and
                // the cash posting use the amount that was still held.
                var refund = job.AdvanceHeld;
                Log(job, $"Advance refunded: {refund:N2}");
                job.AdvanceRefunded = job.AdvancePaid;
                await _cash.PostRepairCashAsync(job.JobNo, refund, refund: true, job.BranchId, ct);
            }
            else if (job.AdvanceHeld > 0)
                Log(job, $"Advance {job.AdvanceHeld:N2} kept as diagnosis fee");
            Finish(job, "Device handed back unrepaired.");
            await _db.SaveChangesAsync(ct);
            await _audit.LogAsync("Repair.HandBack", "RepairJob", job.Id,
                $"{job.JobNo} ({job.Status}) handed back unrepaired; advance " +
                $"{(job.AdvanceHeld > 0 ? $"kept {job.AdvanceHeld:N2}" : "refunded or none")}.", ct);
            return null;
        }

        // Billed and warranty hand-overs both need the job to have reached Ready.
        if (job.Status != RepairStatus.Ready)
            throw new AppException("Mark the job Ready before handing the device over.");

        // Warranty path: no invoice and no money. The job is closed in memory first. With parts,
        // they are written off at their snapshot cost under RepairConsumption, with the job number
        // as reference, and no explicit SaveChanges runs here; with no parts, the close is saved
        // directly.
        if (job.IsWarranty)
        {
            // Fitting is free — only the parts that were used reduce stock.
            Finish(job, "Warranty repair handed over.");
            // On failure ClearTracking runs before the exception is rethrown, so the closing state
            // staged above is not left tracked for a later save.
            try
            {
                if (job.Parts.Count > 0)
                    await _adjustments.CreateAsync(new StockAdjustmentRequest(job.BranchId,
                        AdjustmentReason.RepairConsumption, job.JobNo, "Warranty repair " + job.JobNo,
                        job.Parts.Select(p => new StockAdjustmentLineRequest(p.ProductId, p.Quantity, p.UnitCost)).ToList()),
                        ct);
                else
                    await _db.SaveChangesAsync(ct);
            }
            catch { _db.ClearTracking(); throw; }
            await _audit.LogAsync("Repair.Warranty", "RepairJob", job.Id,
                $"{job.JobNo} warranty repair handed over; {job.Parts.Count} part line(s) written off stock.", ct);
            return null;
        }

        // Billing needs a positive job total and a chosen payment method, even when the advance
        // covers everything. Only cash, card, bank transfer or credit are accepted, and credit
        // needs a customer record to carry the balance.
        if (job.Total <= 0)
            throw new AppException("There is nothing to bill: add labour or parts first.");
        if (billing == null) throw new AppException("Choose how the customer pays the balance.");
        if (billing.Method is not (PaymentMethod.Cash or PaymentMethod.Card or PaymentMethod.BankTransfer or PaymentMethod.Credit))
            throw new AppException("Choose cash, card, bank transfer or credit.");
        if (billing.Method == PaymentMethod.Credit && job.CustomerId == null)
            throw new AppException("Billing to an account needs a customer record on the job.");

        // Each part becomes an invoice line at the price stored on the part. Labour becomes one
        // unit of the labour product at the labour charge, described with the device and job
        // number; a zero labour charge adds no line.
        var lines = new List<CheckoutLineRequest>();
        foreach (var p in job.Parts)
            lines.Add(new CheckoutLineRequest(p.ProductId, p.Quantity, p.UnitPrice));
        if (job.LabourCharge > 0)
            lines.Add(new CheckoutLineRequest(await LabourProductAsync(ct), 1, job.LabourCharge,
                Description: $"Repair labour - {job.DeviceBrand} {job.DeviceModel} ({job.JobNo})"));

        // The advance is a payment on the invoice: the till takes only the rest, and if
        // the bill is the advance's whole value the advance alone settles it.
        var applied = Math.Min(job.AdvanceHeld, job.Total);
        // Worked example: an advance of 50 on a bill of 120 adds an Advance payment of 50,
        // referenced by job number, and leaves 70 for the chosen method. An advance of 150 on the
        // same bill applies 120, and the 30 over is refunded below. With no advance, no Advance
        // payment is added.
        var payments = new List<CheckoutPaymentRequest>();
        if (applied > 0) payments.Add(new CheckoutPaymentRequest(PaymentMethod.Advance, applied, job.JobNo));

        // The sale is rung up on the user's browser terminal for the job's branch; with no
        // signed-in user the hand-over stops with a 401 error.
        var terminal = (await _terminals.EnsureBrowserTerminalAsync(
            _ctx.UserId ?? throw new AppException("Sign in first.", 401), job.BranchId, ct)).Id;
        var req = new CheckoutRequest(job.Id, SaleKind.Invoice, null, OrderType.DineIn,
            null, job.CustomerId, null, null, null,
            $"Repair {job.JobNo}: {job.DeviceBrand} {job.DeviceModel}", lines, payments);
        // An advance larger than the bill is refunded in cash before checkout, and AdvanceRefunded
        // grows by the excess, e.g. the 30 from a 150 advance on a 120 bill.
        var excessAdvance = job.AdvanceHeld - applied;
        if (excessAdvance > 0)
        {
            job.AdvanceRefunded += excessAdvance;
            Log(job, $"Advance above the bill refunded: {excessAdvance:N2}");
            await _cash.PostRepairCashAsync(job.JobNo, excessAdvance, refund: true, job.BranchId, ct);
        }
        // Stamp the bill pointer first and let CheckoutService's own SaveChanges write it
        // with the sale.
        job.SaleId = job.Id;
        // Closing is staged before checkout so the HandedOver status, close time and timeline line
        // are pending when CheckoutService saves. If checkout throws, ClearTracking runs and the
        // exception is rethrown.
        Finish(job, $"Invoiced ({job.Total:N2}) and handed over.");
        CheckoutResult result;
        try
        {
            result = await _checkout.CheckoutAsync(req, new CheckoutOptions(job.BranchId,
                TerminalId: terminal, SettleRemainderAs: billing.Method, RemainderReference: billing.Reference ?? job.JobNo), ct);
        }
        catch { _db.ClearTracking(); throw; }
        // The job is fetched again after checkout and given the invoice's document number in a
        // separate save. The audit entry then records document number, grand total, method and
        // advance applied.
        var saved = await _db.RepairJobs.FirstAsync(j => j.Id == id, ct);
        saved.SaleDocumentNo = result.DocumentNo;
        await _db.SaveChangesAsync(ct);
        await _audit.LogAsync("Repair.Invoice", "RepairJob", id,
            $"{saved.JobNo} invoiced as {result.DocumentNo} for {result.GrandTotal:N2} ({billing.Method}); advance applied {applied:N2}.", ct);
        return result.SaleId;
    }

    /// <summary>
    /// Unrepaired and cancelled jobs keep their status; any other becomes HandedOver. Close time
    /// and note are set, and the note is logged with the final status. It does not save; each
    /// caller saves.
    /// </summary>
    private void Finish(RepairJob job, string text)
    {
        if (job.Status is not (RepairStatus.Unrepaired or RepairStatus.Cancelled))
            job.Status = RepairStatus.HandedOver;
        job.ClosedAtUtc = _clock.UtcNow;
        job.CloseNote = text;
        Log(job, text, job.Status);
    }

    /// <summary>The generic "Repair labour" product — created on demand so a tenant that
    /// turns this feature on without the seed still bills correctly, and ignore-filtered
    /// so an operator who left it soft-deleted is told to restore it rather than getting
    /// a swallowed unique-constraint error on a second copy.</summary>
    private async Task<Guid> LabourProductAsync(CancellationToken ct)
    {
        // Query filters are bypassed, so the tenant is matched explicitly and soft-deleted rows
        // are found too.
        var existing = await _db.Products.IgnoreQueryFilters()
            .Where(p => p.TenantId == _ctx.TenantId && p.Sku == LabourSku)
            .Select(p => new { p.Id, p.IsDeleted }).FirstOrDefaultAsync(ct);
        if (existing is not null)
        {
            if (existing.IsDeleted) throw new AppException($"The product {LabourSku} was deleted; restore it so repair labour can be billed.");
            return existing.Id;
        }
        // A new labour product uses the tenant's active default tax, or no tax and rate 0 when
        // there is none. Its price and cost are zero because each invoice line passes the job's
        // labour charge as the price. It is saved at once so its id exists for the checkout line.
        var defaultTax = await _db.Taxes.AsNoTracking().Where(t => t.IsDefault && t.IsActive).FirstOrDefaultAsync(ct);
        var p = new Product
        {
            TenantId = _ctx.TenantId, Sku = LabourSku, Name = "Repair labour", Kind = ProductKind.Service,
            TrackStock = false, Unit = "pcs", TaxId = defaultTax?.Id, TaxRate = defaultTax?.Rate ?? 0,
            SellingPrice = 0, CostPrice = 0,
        };
        _db.Products.Add(p);
        await _db.SaveChangesAsync(ct);
        return p.Id;
    }
}
