/*
 * Runs the Node relay script with a chosen port, pairing code, token and QR image path, all passed
 * through environment variables, and hands its Host and QrPath to the tests in the serial
 * collection. The constructor returns only after the relay prints its Pairing QR line, and Dispose
 * kills the process. WaitFor is the polling helper the tests use for every asynchronous result.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Cursormote.Tests;

/// <summary>Starts the relay stand-in (stubs/relay) on a free port with a known code and token.</summary>
public sealed class RelayFixture : IDisposable
{
    public const string Code = "246810";
    public const string Token = "test-token";

    private readonly Process _relay;

    public RelayFixture()
    {
        // Port 0 lets the system pick a free port. The listener is stopped at once so the relay
        // can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Host = $"127.0.0.1:{port}";

        var start = new ProcessStartInfo("node", $"\"{Path.Combine(RepoRoot, "stubs", "relay", "server.js")}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        start.EnvironmentVariables["CURSORMOTE_RELAY_PORT"] = port.ToString();
        start.EnvironmentVariables["CURSORMOTE_RELAY_CODE"] = Code;
        start.EnvironmentVariables["CURSORMOTE_RELAY_TOKEN"] = Token;
        QrPath = Path.Combine(Path.GetTempPath(), $"cursormote-qr-{port}.png");
        start.EnvironmentVariables["CURSORMOTE_RELAY_QR"] = QrPath;
        _relay = Process.Start(start)!;
        string? line;
        // Reads output until the Pairing QR line, which the relay prints once it is ready. If the
        // process ends first, ReadLine returns null and the loop stops.
        while ((line = _relay.StandardOutput.ReadLine()) != null && !line.StartsWith("Pairing QR"))
        {
        }
        // Keeps reading the relay's output so the process does not block on a full pipe.
        _ = Task.Run(() => _relay.StandardOutput.ReadToEnd());
    }

    public string Host { get; }

    public string QrPath { get; }

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test binaries' folder to the first folder that holds the relay
            // script, and throws once it passes the root.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "relay", "server.js")))
                dir = dir.Parent ?? throw new DirectoryNotFoundException("stubs/relay not found above the test folder");
            return dir.FullName;
        }
    }

    public static void WaitFor(Func<bool> condition, string what)
    {
        // Polls every 50 ms for up to 15 seconds, then throws a TimeoutException that names what
        // was awaited.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Timed out waiting for " + what);
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        if (!_relay.HasExited)
            _relay.Kill();
        _relay.Dispose();
    }
}

/// <summary>
/// Binds the "serial" name to one shared RelayFixture.
/// </summary>
[CollectionDefinition("serial")]
public sealed class SerialCollection : ICollectionFixture<RelayFixture>
{
}
