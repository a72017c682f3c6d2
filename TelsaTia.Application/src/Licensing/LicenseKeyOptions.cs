/*
 * Licence-key configuration: the public half every installation verifies with, and on the central
 * server only, the private signing half. Registered as a singleton; a host that has keys replaces
 * the empty default registered by AddApplication.
 */
namespace TelsaTia.Application.Licensing;

public sealed class LicenseKeyOptions
{
    /// <summary>Base64 SubjectPublicKeyInfo (P-256). Empty means keys cannot be verified here.</summary>
    public string PublicKey { get; set; } = "";

    /// <summary>Base64 PKCS#8 private key; set only on the server that issues keys.</summary>
    public string? SigningKey { get; set; }
}
