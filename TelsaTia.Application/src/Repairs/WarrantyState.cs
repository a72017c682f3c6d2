using TelsaTia.Application.Abstractions;
using TelsaTia.Domain.Repairs;

namespace TelsaTia.Application.Repairs;

/// <summary>Where a returned item sits against its warranty.</summary>
public enum WarrantyState { Active, Expired, Returned, NoWarranty }
