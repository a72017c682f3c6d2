/*
 * An immutable positional record with value equality across all ten fields, whose WarrantyUntil
 * and DaysLeft may be null.
 */
using System;

namespace TelsaTia.Application.Repairs;

public sealed record WarrantyRow(
    Guid SaleId,
    string DocumentNo,
    DateTime SoldAtUtc,
    string CustomerName,
    string Phone,
    string Item,
    string SerialNo,
    DateOnly? WarrantyUntil,
    WarrantyState State,
    int? DaysLeft
);
