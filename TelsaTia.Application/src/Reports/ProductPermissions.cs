using TelsaTia.Domain.Tenancy;

namespace TelsaTia.Application.Reports;

/// <summary>The permission each group of the report catalogue asks for.</summary>
public static class ProductPermissions
{
    public const Permission ReportRead = Permission.ViewSalesReports;
    public const Permission ReportFinance = Permission.ViewReports;
    public const Permission ReportStock = Permission.ViewReports;
    public const Permission ReportPurchasing = Permission.ViewReports;
}
