/*
 * Whether an outbox row carries an invoice or a credit note.
 */
namespace TelsaTia.Domain.Fiscal;

public enum FiscalKind
{
    Fiscal,
    Credit,
}
