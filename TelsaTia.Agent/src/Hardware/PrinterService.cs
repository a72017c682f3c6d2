/*
 * Prints on the till's receipt and kitchen printers. Each job is laid out in the printer's
 * Columns as ESC/POS text (EscPosDocument), then sent as it is: over TCP to Host:Port in Network
 * mode, or as a RAW job to the named Windows queue in Windows mode. Settings are read from the
 * agent config on every job, so a change on the Settings page applies to the next print.
 *
 * Receipts kick the drawer when the sale asks for it (ReceiptDto.OpenDrawer) and the receipt
 * printer's KickDrawer is set; OpenDrawerAsync kicks on whichever printer has KickDrawer set.
 * Receipts, kitchen tickets and reports are cut when the printer's Cut is set. A printer in None
 * mode skips receipts and tickets (logged), while a test print or a drawer kick with no printer
 * set up fails with a message saying so. Jobs go out one at a time.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using TelsaTia.Contracts;

namespace TelsaTia.Agent.Hardware;

/// <summary>
/// Each public job reads the current settings once, returns early through Skip when the printer is
/// in None mode, and builds an EscPosDocument with one of the Layout methods. It then appends a
/// drawer kick and either a cut or a feed, and hands the finished bytes to SendAsync. SendAsync
/// takes the single-slot gate and sends the bytes either to SendNetworkAsync or to the nested
/// WindowsSpooler. Format and Local turn report cells and UTC stamps into paper text. Send failures
/// reach the caller as IOException, TimeoutException, InvalidOperationException or
/// PlatformNotSupportedException.
/// </summary>
public sealed class PrinterService(AgentConfigStore store, ILogger<PrinterService> log)
{
    /// <summary>
    /// One budget covers connecting, writing and flushing together, because a single linked token
    /// source is made per job rather than one per step.
    /// </summary>
    private static readonly TimeSpan NetworkTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// One permit, shared by both printers, so a receipt and a kitchen ticket sent at the same
    /// moment go out one after the other.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// A missing section falls back to a fresh PrinterSettings with its defaults.
    /// </summary>
    private PrinterSettings ReceiptSettings => store.Current.ReceiptPrinter ?? new PrinterSettings();
    /// <summary>
    /// KickDrawer is forced off when the kitchen section is missing, so OpenDrawerAsync never
    /// counts a missing kitchen printer as a drawer target, whatever the default of KickDrawer is.
    /// </summary>
    private PrinterSettings KitchenSettings => store.Current.KitchenPrinter ?? new PrinterSettings { KickDrawer = false };

    // ---- jobs -----------------------------------------------------------------

    public Task PrintReceiptAsync(ReceiptDto r, CancellationToken ct = default)
    {
        // Read once into a local, so the Skip check, the width and the transport all come from one
        // snapshot even if the settings are saved mid-job.
        var s = ReceiptSettings;
        if (Skip(s, "receipt")) return Task.CompletedTask;
        var d = new EscPosDocument(s.Columns);
        // Kicked first, so the drawer is open while the receipt prints.
        if (s.KickDrawer && r.OpenDrawer) d.KickDrawer();
        LayoutReceipt(d, r);
        // Without a cut, the same four-line feed that Cut uses is still sent, only without the cut
        // command.
        if (s.Cut) d.Cut(); else d.Feed(4);
        // The document number is used only in the log line and the Windows job name.
        return SendAsync(s, "receipt " + r.DocumentNo, d.ToArray(), ct);
    }

    public Task PrintKitchenAsync(KitchenTicketDto t, CancellationToken ct = default)
    {
        var s = KitchenSettings;
        if (Skip(s, "kitchen")) return Task.CompletedTask;
        var d = new EscPosDocument(s.Columns);
        LayoutKitchen(d, t);
        if (s.Cut) d.Cut(); else d.Feed(4);
        return SendAsync(s, "kitchen ticket " + t.OrderLabel, d.ToArray(), ct);
    }

    /// <summary>Reports print on the receipt printer.</summary>
    public Task PrintReportAsync(ReportTable t, CancellationToken ct = default)
    {
        var s = ReceiptSettings;
        if (Skip(s, "report")) return Task.CompletedTask;
        var d = new EscPosDocument(s.Columns);
        LayoutReport(d, t);
        if (s.Cut) d.Cut(); else d.Feed(4);
        return SendAsync(s, "report " + t.Key, d.ToArray(), ct);
    }

    /// <summary>Kick the cash drawer on each printer whose KickDrawer is set (normally the receipt printer).</summary>
    public async Task OpenDrawerAsync(CancellationToken ct = default)
    {
        // Receipt first, then kitchen; a printer in None mode is left out even when its KickDrawer
        // is set.
        var targets = new[] { ReceiptSettings, KitchenSettings }
            .Where(p => p.KickDrawer && p.Mode != PrinterMode.None).ToList();
        if (targets.Count == 0)
            throw new InvalidOperationException("No printer is set to open the cash drawer. Set one up on the Settings page.");
        // Kicks are sent one after another; if the first send throws, the second printer is not
        // tried. Each kick is its own short job, made of the initialise bytes followed by the
        // pulse.
        foreach (var p in targets)
            await SendAsync(p, "drawer kick", new EscPosDocument(p.Columns).KickDrawer().ToArray(), ct);
    }

    /// <summary>
    /// A test page on the receipt printer, or the kitchen printer when kitchen is true: its
    /// settings, a ruler as wide as Columns, then the drawer kick and cut it is set for.
    /// </summary>
    public Task TestAsync(bool kitchen, CancellationToken ct = default)
    {
        var s = kitchen ? KitchenSettings : ReceiptSettings;
        var name = kitchen ? "Kitchen printer" : "Receipt printer";
        // Unlike Skip, this throws, so the person running the test sees why nothing printed.
        if (s.Mode == PrinterMode.None)
            throw new InvalidOperationException($"The {name.ToLowerInvariant()} is not set up: choose Network or Windows mode and save first.");

        var d = new EscPosDocument(s.Columns);
        d.Bold(true).Center("TEST PAGE").Bold(false).Center(name).Rule();
        d.LeftRight("Mode", s.Mode.ToString());
        // Any mode other than Network reaching here is Windows, since None has already thrown.
        if (s.Mode == PrinterMode.Network) d.LeftRight("Printer", $"{s.Host}:{s.Port}");
        else d.LeftRight("Queue", s.QueueName);
        // Shows the clamped width, so a setting of 100 prints as 80.
        d.LeftRight("Columns", d.Columns.ToString(CultureInfo.InvariantCulture));
        d.LeftRight("Cut", s.Cut ? "yes" : "no");
        d.LeftRight("Open drawer", s.KickDrawer ? "yes (kicked now)" : "no");
        d.LeftRight("Till", $"{store.Current.BranchName} {store.Current.TerminalCode}".Trim());
        d.LeftRight("Printed", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        d.Rule();
        // Prints digit i % 10 for each column from 1 to Columns; with 32 columns it reads
        // 1234567890 three times, then 12, and the last digit marks the last printable column.
        d.Line(string.Concat(Enumerable.Range(1, d.Columns).Select(i => (char)('0' + i % 10))));
        d.Rule().Center("If this reads cleanly, the printer is ready.");
        // Here the kick comes after the text, whereas receipts kick before laying out.
        if (s.KickDrawer) d.KickDrawer();
        if (s.Cut) d.Cut(); else d.Feed(4);
        return SendAsync(s, "test page", d.ToArray(), ct);
    }

    // ---- layouts --------------------------------------------------------------

    private static void LayoutReceipt(EscPosDocument d, ReceiptDto r)
    {
        d.Bold(true).Center(r.Title).Bold(false);
        // A null list is treated as empty; the same holds for lines and payments below.
        foreach (var h in r.HeaderLines ?? []) d.Center(h);
        if (r.IsReprint) d.Center("*** REPRINT ***");
        d.Rule();
        d.LeftRight("No", r.DocumentNo);
        d.LeftRight("Date", Local(r.OccurredAtUtc).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(r.CashierName)) d.LeftRight("Cashier", r.CashierName);
        if (!string.IsNullOrWhiteSpace(r.CustomerName)) d.LeftRight("Customer", r.CustomerName);
        d.Rule();

        foreach (var l in r.Lines ?? [])
        {
            d.Wrap(l.Description);
            // With quantity 1.5 and unit price 1234.5, the left side reads "1.5 x 1,234.50" and
            // the line total sits flush right, both indented two spaces under the description.
            d.LeftRight($"{EscPosDocument.Qty(l.Quantity)} x {EscPosDocument.Money(l.UnitPrice)}",
                EscPosDocument.Money(l.LineTotal), indent: 2);
            if (l.Discount != 0) d.LeftRight("Discount", "-" + EscPosDocument.Money(l.Discount), indent: 2);
            if (!string.IsNullOrWhiteSpace(l.BatchNo)) d.Wrap("Batch " + l.BatchNo, indent: 2);
        }
        d.Rule();

        d.LeftRight("Subtotal", EscPosDocument.Money(r.SubTotal));
        if (r.DiscountTotal != 0) d.LeftRight("Discount", "-" + EscPosDocument.Money(r.DiscountTotal));
        // The percent is shown only when one is supplied, formatted as "0.##", so 10.50 prints as
        // "10.5%". The indent marks this line as part of the discount above.
        if (r.BillDiscount != 0)
            d.LeftRight(r.BillDiscountPercent is decimal pct
                    ? $"incl. bill discount {pct.ToString("0.##", CultureInfo.InvariantCulture)}%"
                    : "incl. bill discount",
                "-" + EscPosDocument.Money(r.BillDiscount), indent: 2);
        if (r.TaxTotal != 0) d.LeftRight("Tax", EscPosDocument.Money(r.TaxTotal));
        // Tall keeps the character width, so LeftRight's column maths still holds. TrimEnd drops
        // the trailing space when CurrencyCode is empty or null, leaving "TOTAL" or "REFUND". Both
        // modes are switched off afterwards so the payments print at normal size.
        d.Bold(true).Tall(true)
            .LeftRight(r.IsReturn ? $"REFUND {r.CurrencyCode}".TrimEnd() : $"TOTAL {r.CurrencyCode}".TrimEnd(),
                EscPosDocument.Money(r.GrandTotal))
            .Tall(false).Bold(false);

        foreach (var p in r.Payments ?? []) d.LeftRight(p.Method, EscPosDocument.Money(p.Amount));
        if (r.ChangeDue != 0) d.LeftRight("Change", EscPosDocument.Money(r.ChangeDue));
        if (!string.IsNullOrWhiteSpace(r.AuthorizedByName)) d.LeftRight("Authorised by", r.AuthorizedByName);

        if (!string.IsNullOrWhiteSpace(r.Footer)) d.Rule().Center(r.Footer);
    }

    private static void LayoutKitchen(EscPosDocument d, KitchenTicketDto t)
    {
        // The station name is printed bold and double height; only the height stays on for the
        // item lines below.
        d.Bold(true).Tall(true).Center(t.Station).Tall(false).Bold(false);
        if (!string.IsNullOrWhiteSpace(t.OrderLabel)) d.Tall(true).Center(t.OrderLabel).Tall(false);
        d.LeftRight(Local(t.AtUtc).ToString("HH:mm", CultureInfo.InvariantCulture), t.StaffName);
        d.Rule();
        d.Tall(true);
        foreach (var l in t.Lines ?? [])
        {
            // With 32 columns and "2 x " taking 4, the description wraps at 28 and its further
            // lines are indented by 4, so they line up under the first word. An empty description
            // prints the prefix alone.
            var qty = EscPosDocument.Qty(l.Quantity) + " x ";
            var text = EscPosDocument.WrapLines(l.Description ?? "", d.Columns - qty.Length).ToList();
            d.Line(qty + (text.Count > 0 ? text[0] : ""));
            foreach (var more in text.Skip(1)) d.Line(new string(' ', qty.Length) + more);
            // The note wraps under the same indent as the description.
            if (!string.IsNullOrWhiteSpace(l.Note)) d.Wrap(">> " + l.Note, indent: qty.Length);
        }
        d.Tall(false).Rule();
    }

    /// <summary>
    /// A table prints as columns when every column fits the paper; otherwise each row prints as a
    /// block: the first column as its heading and every other column as "title ... value".
    /// </summary>
    private static void LayoutReport(EscPosDocument d, ReportTable t)
    {
        d.Bold(true).Center(t.Title).Bold(false);
        foreach (var h in t.HeaderLines ?? []) d.Center(h);
        foreach (var f in t.Filters ?? []) d.Wrap(f);
        d.LeftRight("Printed", Local(t.GeneratedAtUtc).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(t.GeneratedBy)) d.LeftRight("By", t.GeneratedBy);
        d.Rule();

        if (t.Kpis is { Count: > 0 })
        {
            foreach (var k in t.Kpis) d.LeftRight(k.Label, k.Value);
            d.Rule();
        }

        var cols = t.Columns ?? [];
        var rows = t.Rows ?? [];
        // A null row, or a row shorter than the column list, gives an empty cell; values past the
        // last column are ignored.
        string Cell(IReadOnlyList<object?>? row, int i) =>
            row is not null && i < row.Count ? Format(row[i], cols[i].Kind) : "";

        if (cols.Count > 0)
        {
            // Width of each column: the longest of its title and values.
            var widths = cols.Select((c, i) => Math.Max(c.Title.Length,
                rows.Select(r => Cell(r, i).Length).Append(t.Totals is null ? 0 : Cell(t.Totals, i).Length).Max())).ToList();
            // Column widths plus one space between each pair; for example widths 10, 6 and 8 need
            // 26 characters, which fits a 32-column printer.
            var asTable = widths.Sum() + widths.Count - 1 <= d.Columns;

            if (asTable)
            {
                // Text columns pad on the right and all other kinds on the left, so numbers line
                // up by their last digit.
                string Row(Func<int, string> text) => string.Join(" ", cols.Select((c, i) =>
                    c.Kind == ReportColumnKind.Text ? text(i).PadRight(widths[i]) : text(i).PadLeft(widths[i])));
                d.Bold(true).Line(Row(i => cols[i].Title)).Bold(false).Rule();
                foreach (var r in rows) d.Line(Row(i => Cell(r, i)));
                if (t.Totals is not null) d.Rule().Bold(true).Line(Row(i => Cell(t.Totals, i))).Bold(false);
            }
            else
            {
                foreach (var r in rows)
                {
                    // In block layout the first column is the row's heading, wrapped rather than
                    // cut.
                    d.Bold(true).Wrap(Cell(r, 0)).Bold(false);
                    for (var i = 1; i < cols.Count; i++)
                    {
                        var v = Cell(r, i);
                        // Empty cells are left out, so a sparse row prints only the values it has.
                        if (v.Length > 0) d.LeftRight(cols[i].Title, v, indent: 2);
                    }
                }
                if (t.Totals is not null)
                {
                    d.Rule().Bold(true).Line("TOTAL").Bold(false);
                    for (var i = 0; i < cols.Count; i++)
                    {
                        var v = Cell(t.Totals, i);
                        // Text columns are skipped in the totals block, so only numbers and dates
                        // appear there.
                        if (v.Length > 0 && cols[i].Kind != ReportColumnKind.Text) d.LeftRight(cols[i].Title, v, indent: 2);
                    }
                }
            }
            // Printed in either layout, after the headings, but only when the report has columns.
            if (rows.Count == 0) d.Center("(no rows)");
        }

        if (!string.IsNullOrWhiteSpace(t.Note)) d.Rule().Wrap(t.Note);
        if (!string.IsNullOrWhiteSpace(t.Footer)) d.Rule().Center(t.Footer);
    }

    /// <summary>
    /// One cell as text. Posted reports arrive with cells as JsonElement, reports built in
    /// process with CLR values; both are handled.
    /// </summary>
    private static string Format(object? v, ReportColumnKind kind)
    {
        // A JSON number becomes a decimal when it fits one, otherwise a double.
        if (v is JsonElement e)
            v = e.ValueKind switch
            {
                JsonValueKind.Number => e.TryGetDecimal(out var dec) ? dec : e.GetDouble(),
                JsonValueKind.String => e.GetString(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null or JsonValueKind.Undefined => null,
                _ => e.GetRawText(),
            };
        if (v is null) return "";

        // A string is parsed as a number only for Money, Number and Percent columns, with
        // invariant culture, so "1,234.5" reads as 1234.5.
        decimal? number = v switch
        {
            decimal m => m, int i => i, long l => l, double db => (decimal)db, float f => (decimal)f,
            short s => s, byte b => b,
            string s when kind is ReportColumnKind.Money or ReportColumnKind.Number or ReportColumnKind.Percent
                && decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var p) => p,
            _ => null
        };
        // DateTimeOffset is taken as UTC so that the DateTime branch below can convert it to local
        // time. With RoundtripKind, a parsed string ending in Z keeps Kind Utc.
        DateTime? date = v switch
        {
            DateTime dt => dt,
            DateTimeOffset dto => dto.UtcDateTime,
            DateOnly d => d.ToDateTime(TimeOnly.MinValue),
            string s when kind is ReportColumnKind.Date or ReportColumnKind.DateTime
                && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var p) => p,
            _ => null
        };

        // A kind with no usable value falls back to plain text, so a Money column holding "n/a"
        // prints "n/a". Only DateTime columns are moved to local time; Date columns print the date
        // as it stands.
        return kind switch
        {
            ReportColumnKind.Money when number is decimal n => EscPosDocument.Money(n),
            ReportColumnKind.Number when number is decimal n => EscPosDocument.Qty(n),
            ReportColumnKind.Percent when number is decimal n => n.ToString("0.##", CultureInfo.InvariantCulture) + "%",
            ReportColumnKind.Date when date is DateTime dt => dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ReportColumnKind.DateTime when date is DateTime dt =>
                (dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""
        };
    }

    /// <summary>Times on paper are the till's wall clock; the DTOs carry UTC.</summary>
    private static DateTime Local(DateTime utc)
        => (utc.Kind == DateTimeKind.Local ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToLocalTime();

    // ---- transport ------------------------------------------------------------

    private bool Skip(PrinterSettings s, string what)
    {
        // Any mode other than None goes ahead; None is logged and skipped without an error.
        if (s.Mode != PrinterMode.None) return false;
        log.LogInformation("No printer set up for the {What}; nothing printed.", what);
        return true;
    }

    private async Task SendAsync(PrinterSettings s, string job, byte[] bytes, CancellationToken ct)
    {
        // Waited on outside the try, so a cancel while queued throws before any permit is taken
        // and nothing is released.
        await _gate.WaitAsync(ct);
        try
        {
            switch (s.Mode)
            {
                case PrinterMode.Network:
                    await SendNetworkAsync(s, bytes, ct);
                    break;
                case PrinterMode.Windows:
                    // Checked before any winspool call.
                    if (!OperatingSystem.IsWindows())
                        throw new PlatformNotSupportedException(
                            "Windows printer queues can only be used on Windows. Set this printer to Network mode with its address and port.");
                    WindowsSpooler.SendRaw(s.QueueName, "TelsaTia " + job, bytes);
                    break;
                // Reached by OpenDrawerAsync and TestAsync only through settings other than
                // Network or Windows; jobs in None mode stop at Skip first.
                default:
                    throw new InvalidOperationException("This printer is not set up.");
            }
            // Logged only after a send returns without throwing.
            log.LogInformation("Printed {Job} ({Bytes} bytes) via {Mode}.", job, bytes.Length, s.Mode);
        }
        finally { _gate.Release(); }
    }

    private static async Task SendNetworkAsync(PrinterSettings s, byte[] bytes, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(s.Host))
            throw new InvalidOperationException("The printer's network address (Host) is empty.");
        // The port must lie between 1 and 65535 to be accepted.
        if (s.Port is < 1 or > 65535)
            throw new InvalidOperationException($"The printer's port {s.Port} is not a valid TCP port.");

        // Linked, so either the caller's token or the ten-second timer stops the connect and the
        // write.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(NetworkTimeout);
        using var client = new TcpClient { NoDelay = true };
        try
        {
            // The host is trimmed, so spaces left around a saved address still connect.
            await client.ConnectAsync(s.Host.Trim(), s.Port, timeout.Token);
            var stream = client.GetStream();
            await stream.WriteAsync(bytes, timeout.Token);
            await stream.FlushAsync(timeout.Token);
            // Closing our side tells the printer the job is complete.
            client.Client.Shutdown(SocketShutdown.Send);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"The printer at {s.Host}:{s.Port} did not answer within {NetworkTimeout.TotalSeconds:0} seconds.");
        }
        catch (SocketException ex)
        {
            // Wrapped so the message names the host and port, with the socket error kept as the
            // inner exception.
            throw new IOException($"Could not reach the printer at {s.Host}:{s.Port}: {ex.Message}", ex);
        }
    }

    /// <summary>Hands bytes to a Windows print queue as a RAW document (winspool).</summary>
    private static class WindowsSpooler
    {
        /// <summary>
        /// Laid out as three string pointers in order, the shape StartDocPrinter expects at level
        /// 1; OutputFile left null sends the job to the printer rather than to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class DocInfo
        {
            public string? DocName;
            public string? OutputFile;
            public string? DataType;
        }

        /// <summary>
        /// The W entry points with Unicode marshalling, so queue and document names are passed as
        /// UTF-16.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr handle);
        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo info);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);

        public static void SendRaw(string? queue, string docName, byte[] bytes)
        {
            if (string.IsNullOrWhiteSpace(queue))
                throw new InvalidOperationException("The Windows printer queue name is empty.");
            if (!OpenPrinter(queue.Trim(), out var h, IntPtr.Zero))
                throw new IOException($"Could not open the Windows printer '{queue}' (error {Marshal.GetLastWin32Error()}).");
            try
            {
                // StartDocPrinter returns the job id and returns zero on failure.
                if (StartDocPrinter(h, 1, new DocInfo { DocName = docName, DataType = "RAW" }) == 0)
                    throw new IOException($"The Windows printer '{queue}' refused the job (error {Marshal.GetLastWin32Error()}).");
                try
                {
                    StartPagePrinter(h);
                    // A write that reports success but wrote fewer bytes than given also counts as
                    // a failure.
                    if (!WritePrinter(h, bytes, bytes.Length, out var written) || written != bytes.Length)
                        throw new IOException($"Writing to the Windows printer '{queue}' failed (error {Marshal.GetLastWin32Error()}).");
                    EndPagePrinter(h);
                }
                finally { EndDocPrinter(h); }
            }
            finally { ClosePrinter(h); }
        }
    }
}
