/*
 * A hash and verify pair; Verify takes the stored hash first and the typed value second, as
 * OverrideAuthorizationService calls it.
 */
namespace TelsaTia.Application.Abstractions;

/// <summary>
/// Hashes secrets for storage and checks a typed secret against a stored hash.
/// </summary>
public interface IPasswordHasher
{
    string Hash(string value);
    bool Verify(string hash, string value);
}
