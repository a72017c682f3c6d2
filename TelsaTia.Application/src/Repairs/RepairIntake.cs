/*
 * Holds one repair drop-off as plain settable properties, with no logic or checks of its own.
 */
namespace TelsaTia.Application.Repairs;

/// <summary>
/// What the front desk captures when a customer drops a phone for repair:
/// who they are (by hand or via the customer picker), the device, the reported
/// fault, and the terms — advance, promised date, technician, warranty.
/// </summary>
public sealed class RepairIntake
{
    public Guid? BranchId { get; set; }

    /// <summary>Existing customer id; null to create a customer from the
    /// name/phone fields below.</summary>
    public Guid? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? Phone { get; set; }

    public string? DeviceBrand { get; set; }
    /// <summary>
    /// DeviceModel, Imei and Fault are non-nullable but start as null, so a caller must set all
    /// three before anything reads them.
    /// </summary>
    public string DeviceModel { get; set; } = null!;
    public string Imei { get; set; } = null!;
    public string? Accessories { get; set; }
    public string? ConditionNotes { get; set; }
    public string Fault { get; set; } = null!;

    public decimal EstimateAmount { get; set; }
    /// <summary>
    /// Nothing here relates the advance to the estimate; both are plain decimals set by the caller.
    /// </summary>
    public decimal AdvanceAmount { get; set; }
    public DateOnly? PromisedDate { get; set; }

    public Guid? TechnicianId { get; set; }
    /// <summary>
    /// The flag and WarrantyRef are independent, so setting one does not require the other.
    /// </summary>
    public bool IsWarranty { get; set; }
    /// <summary>Original sale number the device claims against.</summary>
    public string? WarrantyRef { get; set; }
}
