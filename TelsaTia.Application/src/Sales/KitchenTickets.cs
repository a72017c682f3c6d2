/*
 * Immutable records pair an inbound fire request, whose lines hold description, quantity and
 * optional note, with an outbound ticket view reusing those line fields plus status and times.
 */
using TelsaTia.Domain.Sales;

namespace TelsaTia.Application.Sales;

public sealed record KitchenFireLine(string Description, decimal Quantity, string? Note);

/// <summary>
/// Only Lines is non-nullable here.
/// </summary>
public sealed record KitchenFireRequest(
    string? Station,
    string? OrderLabel,
    Guid? TableId,
    string? Note,
    IReadOnlyList<KitchenFireLine> Lines);

public sealed record KitchenLineDto(string Description, decimal Quantity, string? Note);

/// <summary>
/// Station is non-nullable on the ticket even though the request allows null; start and ready times
/// are nullable, creation time is not.
/// </summary>
public sealed record KitchenTicketDto(
    Guid Id,
    string TicketNo,
    string Station,
    string? OrderLabel,
    string? StaffName,
    string? Note,
    KitchenStatus Status,
    DateTime CreatedAtUtc,
    DateTime? StartedAtUtc,
    DateTime? ReadyAtUtc,
    IReadOnlyList<KitchenLineDto> Lines);
