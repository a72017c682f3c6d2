using System.Security.Cryptography;
using System.Text;
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Support;

/// <summary>
/// A recorded fault. Repeats of an open fault with the same fingerprint bump Occurrences on one
/// row; the reference is what a user quotes to support.
/// </summary>
public class ErrorLog : TenantEntity
{
    public string Reference { get; set; } = NewReference();
    public ErrorSeverity Severity { get; set; }
    public ErrorSource Source { get; set; }

    public string Kind { get; set; } = "";
    public string Message { get; set; } = "";
    public string? Detail { get; set; }
    public string? Path { get; set; }
    public string? Method { get; set; }

    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
    public string? BranchName { get; set; }
    public string? TerminalCode { get; set; }
    public string? MachineName { get; set; }
    public string? AppVersion { get; set; }

    public DateTime OccurredAtUtc { get; set; }
    public DateTime LastSeenAtUtc { get; set; }
    public int Occurrences { get; set; } = 1;
    public string Fingerprint { get; set; } = "";

    public bool IsResolved { get; set; }
    public DateTime? ResolvedAtUtc { get; set; }
    public string? ResolvedNote { get; set; }

    /// <summary>Unambiguous characters only (no 0/O, 1/I/L).</summary>
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    /// <summary>A fresh upper-case reference such as "ERR-7KQ2M9XA".</summary>
    public static string NewReference() =>
        "ERR-" + new string(Enumerable.Range(0, 8)
            .Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]).ToArray());

    /// <summary>
    /// 32 hex characters identifying a fault by its kind, where it happened and its stable part
    /// (first stack frame or trimmed message), so repeats of one fault share a fingerprint.
    /// </summary>
    public static string FingerprintOf(string kind, string? path, string? where)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{kind}\n{path}\n{where}"));
        return Convert.ToHexString(bytes, 0, 16);
    }
}
