using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Catalog;

public class Customer : SyncEntity
{
    public string? Code { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? TaxNo { get; set; }
    public CustomerKind Kind { get; set; }
    public Guid? GroupId { get; set; }
    /// <summary>0 = no limit.</summary>
    public decimal CreditLimit { get; set; }
    /// <summary>Days until an on-account invoice is due; 0 = due the same day.</summary>
    public int PaymentTermsDays { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
}
