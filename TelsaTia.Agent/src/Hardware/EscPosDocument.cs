/*
 * Builds one ESC/POS print job as plain text laid out in a fixed number of characters per line,
 * with the few printer commands a receipt needs: bold, double height, drawer kick and cut. Text is
 * sent in Windows-1252 (the printer is told so with ESC t 16); characters outside it print as '?'.
 */
using System.Globalization;
using System.Text;

namespace TelsaTia.Agent.Hardware;

public sealed class EscPosDocument
{
    private const byte Esc = 0x1B, Gs = 0x1D, Lf = 0x0A;
    private static readonly Encoding Text;

    static EscPosDocument()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Text = Encoding.GetEncoding(1252, new EncoderReplacementFallback("?"), DecoderFallback.ReplacementFallback);
    }

    private readonly List<byte> _bytes = [];

    /// <summary>Characters per line, kept between 16 and 80 whatever the settings hold.</summary>
    public int Columns { get; }

    public EscPosDocument(int columns)
    {
        Columns = Math.Clamp(columns, 16, 80);
        Raw(Esc, (byte)'@');          // initialise
        Raw(Esc, (byte)'t', 16);      // character table: WPC1252
    }

    public static string Money(decimal v) => v.ToString("#,0.00", CultureInfo.InvariantCulture);
    public static string Qty(decimal v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    public EscPosDocument Raw(params byte[] bytes) { _bytes.AddRange(bytes); return this; }

    /// <summary>One line as given (cut to the width), then a line feed.</summary>
    public EscPosDocument Line(string text = "")
    {
        text = Clean(text);
        if (text.Length > Columns) text = text[..Columns];
        _bytes.AddRange(Text.GetBytes(text));
        _bytes.Add(Lf);
        return this;
    }

    /// <summary>Word-wrapped to the width, each line optionally indented.</summary>
    public EscPosDocument Wrap(string? text, int indent = 0)
    {
        foreach (var l in WrapLines(text ?? "", Columns - indent)) Line(new string(' ', indent) + l);
        return this;
    }

    public EscPosDocument Center(string? text)
    {
        foreach (var l in WrapLines(text ?? "", Columns))
            Line(new string(' ', (Columns - l.Length) / 2) + l);
        return this;
    }

    /// <summary>
    /// Left text and right text on one line, the right one flush right. When both do not fit, the
    /// left text wraps and the right text goes on the last line if room is left, else on its own.
    /// </summary>
    public EscPosDocument LeftRight(string? left, string? right, int indent = 0)
    {
        left = Clean(left ?? ""); right = Clean(right ?? "");
        if (right.Length >= Columns) { Wrap(left, indent); return Line(right); }
        var lines = WrapLines(left, Columns - indent).ToList();
        if (lines.Count == 0) lines.Add("");
        for (var i = 0; i < lines.Count - 1; i++) Line(new string(' ', indent) + lines[i]);
        var last = new string(' ', indent) + lines[^1];
        if (last.Length + 1 + right.Length <= Columns)
            return Line(last + new string(' ', Columns - last.Length - right.Length) + right);
        Line(last);
        return Line(new string(' ', Columns - right.Length) + right);
    }

    public EscPosDocument Rule(char c = '-') => Line(new string(c, Columns));

    public EscPosDocument Bold(bool on) => Raw(Esc, (byte)'E', (byte)(on ? 1 : 0));

    /// <summary>Double-height characters: taller, same width, so the layout keeps its columns.</summary>
    public EscPosDocument Tall(bool on) => Raw(Gs, (byte)'!', (byte)(on ? 0x01 : 0x00));

    public EscPosDocument Feed(int lines) => Raw(Esc, (byte)'d', (byte)Math.Clamp(lines, 0, 255));

    /// <summary>Pulse on drawer pin 2 (the usual cash-drawer socket): 50 ms on, 500 ms off.</summary>
    public EscPosDocument KickDrawer() => Raw(Esc, (byte)'p', 0, 0x19, 0xFA);

    /// <summary>Feed the paper clear of the cutter, then a partial cut.</summary>
    public EscPosDocument Cut() => Feed(4).Raw(Gs, (byte)'V', 1);

    public byte[] ToArray() => [.. _bytes];

    /// <summary>Control characters (tabs, stray line breaks) would upset the layout; they become spaces.</summary>
    private static string Clean(string s)
    {
        if (s.All(c => !char.IsControl(c))) return s;
        var sb = new StringBuilder(s.Length);
        foreach (var c in s) sb.Append(char.IsControl(c) ? ' ' : c);
        return sb.ToString();
    }

    /// <summary>Splits on line breaks, then wraps each paragraph at spaces; a word longer than the width is cut.</summary>
    public static IEnumerable<string> WrapLines(string text, int width)
    {
        width = Math.Max(1, width);
        foreach (var para in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = new StringBuilder();
            foreach (var w in Clean(para).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var word = w;
                if (line.Length > 0 && line.Length + 1 + word.Length > width) { yield return line.ToString(); line.Clear(); }
                while (word.Length > width) { yield return word[..width]; word = word[width..]; }
                if (line.Length > 0) line.Append(' ');
                line.Append(word);
            }
            if (line.Length > 0) yield return line.ToString();
        }
    }
}
