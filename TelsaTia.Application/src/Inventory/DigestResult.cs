namespace TelsaTia.Application.Inventory;

/// <summary>Outcome of building / sending the low-stock digest.</summary>
public sealed record DigestResult(bool Sent, int Recipients, string Message);
