/*
 * Creates, signs and checks licence keys made of a JSON payload and an ECDSA P-256 signature over
 * SHA-256. Sign encodes the payload as unpadded base64url and signs the ASCII bytes of that
 * encoded text, giving Prefix.body.signature. Verify splits the same three parts, checks the
 * signature against the body text exactly as received, and only then decodes it. GenerateKeyPair
 * supplies the matching base64 key strings: the PKCS#8 private key for Sign and the
 * SubjectPublicKeyInfo public key for Verify.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelsaTia.Application.Licensing;

/// <summary> The P-256 licence key (<c>CPOSL1.</c> prefix). The central server holds the private key and signs; the installation stores
/// only the public key and verifies — so a copied client database still cannot be switched on without a licence signed for THIS installation. </summary>
public static class LicenseTokens
{
    public const string Prefix = "CPOSL1";
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively. Sign and Verify must
    /// share these options or payload fields would not round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Generate a fresh server signing key pair (the PRIVATE half is shown once).</summary>
    public static (string PublicKey, string PrivateKey) GenerateKeyPair()
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo()), Convert.ToBase64String(ec.ExportPkcs8PrivateKey()));
    }

    /// <summary>Server side: sign a payload with the server's private key.</summary>
    public static string Sign(LicensePayload p, string privateKeyBase64)
    {
        using var ec = ECDsa.Create();
        ec.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyBase64), out _);
        var body = B64(JsonSerializer.SerializeToUtf8Bytes(p, Json));
        // The fixed-field format gives a 64-byte signature for P-256 (r followed by s), and Verify
        // must ask for the same format.
        var sig = ec.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return $"{Prefix}.{body}.{B64(sig)}";
    }

    /// <summary>Client side: verify a pasted key against the embedded public key. Returns the payload (null if rejected) and the reason.</summary>
    public static (LicensePayload? Payload, string? Reason) Verify(string token, string publicKeyBase64)
    {
        if (string.IsNullOrWhiteSpace(publicKeyBase64)) return (null, "This installation has no licence public key.");
        string[] parts = (token ?? "").Trim().Split('.');
        // A token without exactly three dot-separated parts, or with another prefix, is refused
        // before any key is loaded. A null token is treated as empty.
        if (parts.Length != 3 || parts[0] != Prefix) return (null, "That is not a licence key.");
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            if (!ec.VerifyData(Encoding.ASCII.GetBytes(parts[1]), FromB64(parts[2]), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return (null, "The licence key is not genuine.");
            var payload = JsonSerializer.Deserialize<LicensePayload>(FromB64(parts[1]), Json);
            return payload is null ? (null, "The licence key is damaged.") : (payload, null);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException or ArgumentException)
        {
            // A bad public key, bad base64 or bad JSON all end here. Other exception types still
            // propagate.
            return (null, "The licence key is damaged.");
        }
    }

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static byte[] FromB64(string s)
    {
        string t = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding that B64 strips: a 10-character string gets (4 - 2) % 4 = 2 '='
        // signs, and a 12-character one gets none.
        return Convert.FromBase64String(t.PadRight(t.Length + (4 - t.Length % 4) % 4, '='));
    }
}
