/*
 * An exception that carries the HTTP status to answer with. NotFoundException fixes the status at
 * 404 and appends " not found." to the given name, so "Sale" becomes "Sale not found."
 */
namespace TelsaTia.Application.Abstractions;

/// <summary>
/// A failure the USER caused or can act on: a validation problem, or a business rule being broken.
/// Carries the HTTP status to answer with (400 unless given).
/// </summary>
public class AppException(string message, int statusCode = 400) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}

public sealed class NotFoundException(string what) : AppException(what + " not found.", 404);
