/*
 * Protects stored provider secrets (fiscal gateway credentials) with ASP.NET Core Data Protection,
 * so they are encrypted with the host's key ring and readable only by a host that holds it.
 */
using Microsoft.AspNetCore.DataProtection;
using TelsaTia.Application.Fiscal;

namespace TelsaTia.Infrastructure.Services;

/// <summary><see cref="ISecretProtector"/> over a Data Protection purpose of its own.</summary>
public sealed class DataProtectionSecretProtector(IDataProtectionProvider provider) : ISecretProtector
{
    private readonly IDataProtector _protector = provider.CreateProtector("TelsaTia.Fiscal.ProviderSecret");

    public string Protect(string plain) => _protector.Protect(plain);

    public string Unprotect(string protectedText) => _protector.Unprotect(protectedText);
}
