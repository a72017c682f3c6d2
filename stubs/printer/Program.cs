// STAND-IN FOR A NETWORK RECEIPT PRINTER. Not a real device and not part of the till.
//
// A raw ESC/POS network printer (the kind the till reaches on Host:Port, normally 9100) accepts a
// TCP connection, reads every byte until the sender closes, and prints it. This stand-in does the
// same on a loopback port and writes each job to the output folder instead of paper:
//   job-0001.bin  the bytes exactly as received
//   job-0001.txt  the text, with the ESC/POS commands it knows shown as [CUT], [DRAWER], [BOLD] ...
//
// Usage: dotnet run --project stubs/printer -- <port> <output-folder>
// Stop it with Ctrl+C.
using System.Net;
using System.Net.Sockets;
using System.Text;

if (args.Length < 2 || !int.TryParse(args[0], out var port) || port is < 1 or > 65535)
{
    Console.Error.WriteLine("usage: NetworkPrinterStub <port> <output-folder>");
    return 2;
}
var outDir = Path.GetFullPath(args[1]);
Directory.CreateDirectory(outDir);
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var text = Encoding.GetEncoding(1252);

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Printer stand-in listening on 127.0.0.1:{port}, writing jobs to {outDir}");
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };

var jobNo = Directory.GetFiles(outDir, "job-*.bin").Length;
try
{
    while (!stop.IsCancellationRequested)
    {
        using var client = await listener.AcceptTcpClientAsync(stop.Token);
        // One job per connection, read until the sender closes (or 30 s of silence).
        using var buffer = new MemoryStream();
        var stream = client.GetStream();
        var chunk = new byte[8192];
        try
        {
            while (true)
            {
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                idle.CancelAfter(TimeSpan.FromSeconds(30));
                var n = await stream.ReadAsync(chunk, idle.Token);
                if (n == 0) break;
                buffer.Write(chunk, 0, n);
            }
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested) { }
        catch (IOException) { }
        if (buffer.Length == 0) continue;

        var name = $"job-{Interlocked.Increment(ref jobNo):D4}";
        var bytes = buffer.ToArray();
        await File.WriteAllBytesAsync(Path.Combine(outDir, name + ".bin"), bytes);
        await File.WriteAllTextAsync(Path.Combine(outDir, name + ".txt"), Render(bytes, text));
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {name}: {bytes.Length} bytes");
    }
}
catch (OperationCanceledException) { }
listener.Stop();
return 0;

// Text as printed, with the common ESC/POS commands named in brackets.
static string Render(byte[] b, Encoding text)
{
    var sb = new StringBuilder();
    var run = new List<byte>();
    void Flush() { if (run.Count > 0) { sb.Append(text.GetString(run.ToArray())); run.Clear(); } }
    for (var i = 0; i < b.Length; i++)
    {
        byte c = b[i];
        byte At(int k) => i + k < b.Length ? b[i + k] : (byte)0;
        if (c == 0x1B)
        {
            Flush();
            switch ((char)At(1))
            {
                case '@': sb.Append("[INIT]"); i += 1; break;
                case 't': i += 2; break;                                            // code page
                case 'E': sb.Append(At(2) != 0 ? "[BOLD]" : "[/BOLD]"); i += 2; break;
                case 'a': i += 2; break;                                            // alignment
                case 'd': sb.Append($"[FEED {At(2)}]"); i += 2; break;
                case 'p': sb.Append("[DRAWER]"); i += 4; break;
                default: sb.Append($"[ESC {At(1):X2}]"); i += 1; break;
            }
        }
        else if (c == 0x1D)
        {
            Flush();
            switch ((char)At(1))
            {
                case '!': sb.Append(At(2) != 0 ? "[SIZE]" : "[/SIZE]"); i += 2; break;
                case 'V': sb.Append("[CUT]"); i += At(2) is 65 or 66 ? 3 : 2; break;
                default: sb.Append($"[GS {At(1):X2}]"); i += 1; break;
            }
        }
        else if (c == 0x0A) { Flush(); sb.Append('\n'); }
        else if (c < 0x20) { Flush(); sb.Append($"[{c:X2}]"); }
        else run.Add(c);
    }
    Flush();
    return sb.ToString();
}
