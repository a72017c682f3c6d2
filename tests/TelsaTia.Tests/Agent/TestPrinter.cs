using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TelsaTia.Tests.Agent;

/// <summary>A network printer of the test's own on a loopback port; Job is the text of the first job it receives.</summary>
public sealed class TestPrinter : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    public int Port { get; }
    public Task<string> Job { get; }

    public TestPrinter()
    {
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Job = ReceiveAsync();
    }

    private async Task<string> ReceiveAsync()
    {
        using var client = await listener.AcceptTcpClientAsync();
        return await new StreamReader(client.GetStream(), Encoding.ASCII).ReadToEndAsync();
    }

    public void Dispose() => listener.Stop();
}
