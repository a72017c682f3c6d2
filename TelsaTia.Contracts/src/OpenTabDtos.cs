/*
 * Immutable records for dining tables, credit-holding customers and quick customer sign-up.
 */
using TelsaTia.Domain.Catalog;

namespace TelsaTia.Contracts;

public sealed record TableDto(Guid Id, string Name, string Area, int Seats, bool Occupied);
/// <summary>
/// Available credit and outstanding may be left null.
/// </summary>
public sealed record CustomerDto(Guid Id, string Name, string Phone, string Email, CustomerKind Kind, decimal CreditLimit,
    decimal? AvailableCredit = null, decimal? Outstanding = null);
public sealed record QuickCustomerRequest(string Name, string Phone, string Email);
