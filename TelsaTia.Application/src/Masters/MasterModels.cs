/*
 * List rows and edit forms for the simple master-data screens (bank accounts, customers, expense
 * categories, scale-barcode layouts, suppliers, taxes and units). Rows are immutable positional
 * records built by the services' ListAsync; edit forms are mutable POST bodies with IsActive
 * defaulting to true, and a null Id meaning "create".
 */
using TelsaTia.Domain.Catalog;

namespace TelsaTia.Application.Masters;

/// <summary>A bank account with the total deposited into it (voided deposits excluded).</summary>
public sealed record BankAccountRow(Guid Id, string Name, string BankName, string AccountNo, string? BranchName,
    bool IsActive, bool IsDeleted, decimal Deposited);

/// <summary>POST body for creating (Id null) or updating a bank account.</summary>
public sealed class BankAccountEdit
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = "";
    public string BankName { get; set; } = "";
    public string AccountNo { get; set; } = "";
    public string? BranchName { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>One customer on the admin list.</summary>
public sealed record CustomerRow(Guid Id, string? Code, string Name, string? Phone, CustomerKind Kind,
    decimal CreditLimit, int PaymentTermsDays, bool IsActive, bool IsDeleted);

/// <summary>POST body for creating (Id null) or updating a customer. A blank Code is generated.</summary>
public sealed class CustomerEdit
{
    public Guid? Id { get; set; }
    public string? Code { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? TaxNo { get; set; }
    public CustomerKind Kind { get; set; }
    public Guid? GroupId { get; set; }
    public decimal CreditLimit { get; set; }
    public int PaymentTermsDays { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>An expense category with how many cash movements were booked against it.</summary>
public sealed record ExpenseCategoryRow(Guid Id, string Name, int SortOrder, bool IsActive, bool IsDeleted, int Used);

/// <summary>POST body for creating (Id null) or updating an expense category.</summary>
public sealed class ExpenseCategoryEdit
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>One scale-label barcode layout.</summary>
public sealed record ScaleBarcodeProfileRow(Guid Id, string Name, bool IsActive, int SortOrder,
    int TotalLength, string Prefix, int PluStart, int PluLength, int ValueStart, int ValueLength,
    ScaleBarcodeValueKind ValueKind, int ValueDecimals, bool HasCheckDigit, bool IsDeleted);

/// <summary>
/// POST body for creating (Id null) or updating a scale-label layout. TestCode is only used by
/// Preview and is never stored.
/// </summary>
public sealed class ScaleBarcodeProfileEdit
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
    public int TotalLength { get; set; } = 13;
    public string Prefix { get; set; } = "";
    public int PluStart { get; set; }
    public int PluLength { get; set; }
    public int ValueStart { get; set; }
    public int ValueLength { get; set; }
    public ScaleBarcodeValueKind ValueKind { get; set; }
    public int ValueDecimals { get; set; }
    public bool HasCheckDigit { get; set; }
    public string? TestCode { get; set; }
}

/// <summary>One supplier on the admin list.</summary>
public sealed record SupplierRow(Guid Id, string Code, string Name, string? ContactPerson, string? Phone, string? Email,
    int PaymentTermsDays, bool IsActive, bool IsDeleted);

/// <summary>POST body for creating (Id null) or updating a supplier. A blank Code is generated.</summary>
public sealed class SupplierEdit
{
    public Guid? Id { get; set; }
    public string? Code { get; set; }
    public string Name { get; set; } = "";
    public string? ContactPerson { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? TaxNo { get; set; }
    public int PaymentTermsDays { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A tax with how many products use it.</summary>
public sealed record TaxRow(Guid Id, string Code, string Name, decimal Rate, bool IsDefault, bool IsActive, bool IsDeleted,
    int Products);

/// <summary>POST body for creating (Id null) or updating a tax. Rate is a percentage 0..100.</summary>
public sealed class TaxEdit
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Rate { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A unit of measure with how many products use it.</summary>
public sealed record UnitRow(Guid Id, string Code, string Name, bool AllowDecimal, int DecimalPlaces,
    bool IsActive, bool IsDeleted, int Products);

/// <summary>POST body for creating (Id null) or updating a unit of measure.</summary>
public sealed class UnitEdit
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool AllowDecimal { get; set; }
    public int DecimalPlaces { get; set; }
    public bool IsActive { get; set; } = true;
}
