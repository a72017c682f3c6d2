namespace TelsaTia.Domain.Sales;

/// <summary>IMEI / serial number rules shared by the till, repairs and warranty lookup.</summary>
public static class Serials
{
    /// <summary>The stored form: no spaces or dashes, upper case; null becomes "".</summary>
    public static string Normalise(string? value) =>
        string.Concat((value ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-')).ToUpperInvariant();

    /// <summary>Why a normalised serial is not acceptable, or null when it is.</summary>
    public static string? Problem(string serial)
    {
        if (serial.Length == 0) return "enter the IMEI / serial number";
        if (serial.Length is < 4 or > 30) return "an IMEI / serial number has 4 to 30 characters";
        if (!serial.All(char.IsLetterOrDigit)) return "use only letters and digits";
        return null;
    }

    /// <summary>The last day of a warranty of so many months starting today.</summary>
    public static DateOnly WarrantyEnd(DateOnly today, int months) => today.AddMonths(months);
}
