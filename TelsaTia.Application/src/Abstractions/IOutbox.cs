/*
 * Records a typed event with its aggregate id and payload, inside the caller's open transaction,
 * for later processing.
 */
namespace TelsaTia.Application.Abstractions;

/// <summary>
/// Written in the SAME transaction as the business change.
/// The handler calls this inside its transaction; the row is read later.
/// </summary>
public interface IOutbox
{
    void Enqueue(string type, Guid aggregateId, object payload);
}
