/*
 * A supplier record that tills pull like other sync rows, with contact details, tax number and
 * payment terms.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Purchasing;

/// <summary>Supplier master; codes are tenant-assigned ("S0001").</summary>
public class Supplier : SyncEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? ContactPerson { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? TaxNo { get; set; }
    /// <summary>
    /// Days allowed for payment; zero unless set.
    /// </summary>
    public int PaymentTermsDays { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
}
