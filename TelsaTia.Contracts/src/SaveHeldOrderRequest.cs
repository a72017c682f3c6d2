namespace TelsaTia.Contracts;

/// <summary>
/// Cart state as raw JSON string.
/// </summary>
public sealed record SaveHeldOrderRequest(Guid? Id, string Label, Guid? TableId, string CartJson);
