namespace TelsaTia.Domain.Common;

/// <summary>A business rule of the domain was broken.</summary>
public class DomainException(string message) : Exception(message);
