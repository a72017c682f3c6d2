/*
 * Flags naming the shared report filters. Each value is a distinct power of two, so filters
 * combine: DateRange | Branch is 3.
 */
namespace TelsaTia.Application.Reports;

using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Inventory;
using TelsaTia.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

/// <summary>Which of the shared filters a report reads.</summary>
[Flags]
public enum ReportInputs
{
    None = 0,
    DateRange = 1,
    Branch = 2,
    Category = 4,
    Supplier = 8,
    Days = 16,
    AsOfDate = 32,
}
