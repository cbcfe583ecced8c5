// Stand-in for the app's Windows VPN service (the privileged service that runs the OpenVPN
// tunnel), which this machine cannot have. It runs no tunnel: it listens on 127.0.0.1, checks that
// each start has an OpenVPN client config and names a username (the password may be empty: Apple
// and Google sessions hold none; no username is AUTH_FAILED), and keeps the tunnel's state and
// growing byte counters, answering as shared/standins.md describes. The test-only command "drop" ends the tunnel as if the server
// went away.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VpnService;

/// <summary>
/// One request a connection: a JSON line {command, config, username, password, stealth} in, one
/// JSON line {ok, output} out. Start it with <see cref="Start"/> (port 0 picks a free port).
/// </summary>
public sealed class VpnServiceStandIn : IDisposable
{
    private readonly TcpListener _listener;
    private readonly object _gate = new();
    private readonly Stopwatch _tunnel = new();
    private bool _running;

    private VpnServiceStandIn(TcpListener listener)
    {
        _listener = listener;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>The port it listens on.</summary>
    public int Port { get; }

    /// <summary>"host:port" as the app's VpnServiceEndpoint setting takes it.</summary>
    public string Endpoint => $"{IPAddress.Loopback}:{Port}";

    /// <summary>Usage: VpnService.exe [--port N] (default 7505). Runs until killed.</summary>
    public static void Main(string[] args)
    {
        int port = 7505;
        int at = Array.IndexOf(args, "--port");
        if (at >= 0 && at + 1 < args.Length)
            port = int.Parse(args[at + 1]);
        using var service = Start(port);
        Console.WriteLine($"VPN service stand-in listening on {service.Endpoint}");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Listens on 127.0.0.1:port and serves requests in the background.</summary>
    public static VpnServiceStandIn Start(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        var service = new VpnServiceStandIn(listener);
        _ = Task.Run(service.AcceptLoop);
        return service;
    }

    /// <summary>Ends the tunnel as if the server went away (the "drop" command).</summary>
    public void Drop() => Handle("drop", null, null, null);

    public void Dispose() => _listener.Stop();

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                string? line = await new StreamReader(stream, Encoding.UTF8).ReadLineAsync();
                (bool ok, string output) answer = (false, "Invalid Command");
                string command = "";
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(line ?? "");
                    command = Text(doc.RootElement, "command") ?? "";
                    answer = Handle(command, Text(doc.RootElement, "config"),
                        Text(doc.RootElement, "username"), Text(doc.RootElement, "password"));
                    if (command == "start")
                        command += doc.RootElement.TryGetProperty("stealth", out var s) ? " stealth=" + s : "";
                }
                catch (JsonException) { }
                Console.WriteLine($"{command} -> ok={answer.ok} {answer.output.Split('\r')[0]}");
                byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { answer.ok, answer.output }) + "\n");
                await stream.WriteAsync(bytes, 0, bytes.Length);
            }
            catch (IOException) { }
        }
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private (bool, string) Handle(string command, string? config, string? username, string? password)
    {
        lock (_gate)
        {
            switch (command)
            {
                case "start":
                    string? error = ConfigError(config);
                    if (error is not null)
                        return (false, error);
                    if (string.IsNullOrEmpty(username))
                        return (false, "AUTH_FAILED");
                    _running = true;
                    _tunnel.Restart();
                    return (true, "");
                case "stop":
                case "drop":
                    _running = false;
                    _tunnel.Stop();
                    return (true, "");
                case "reset":
                    _running = false;
                    _tunnel.Reset();
                    return (true, "");
                case "status":
                    return (true, _running ? "running" : "terminated");
                case "statistics":
                    return (true, Statistics(_tunnel.Elapsed.TotalSeconds));
                default:
                    return (false, "Invalid Command");
            }
        }
    }

    /// <summary>Null when the config has a "client" line and a "remote host" line.</summary>
    private static string? ConfigError(string? config)
    {
        string[] lines = (config ?? "").Split('\n').Select(l => l.Trim())
            .Where(l => l.Length > 0 && l[0] != '#' && l[0] != ';').ToArray();
        if (!lines.Contains("client"))
            return "Options error: not an OpenVPN client config (no 'client' line)";
        if (!lines.Any(l => l.StartsWith("remote ", StringComparison.Ordinal) || l.StartsWith("remote\t", StringComparison.Ordinal)))
            return "Options error: no 'remote' host in the client config";
        return null;
    }

    /// <summary>
    /// The management interface's greeting, then an OpenVPN status block, so "TUN/TAP read bytes"
    /// is line 3 and "TUN/TAP write bytes" line 4. Counters start at 0 with each tunnel, grow at a
    /// rate that wavers while it runs (more written to the tunnel, i.e. downloaded, than read from
    /// it), and hold still once it ends.
    /// </summary>
    private static string Statistics(double t)
    {
        long read = (long)(t * 60_000 + 10_000 * Math.Sin(t * 1.7));
        long write = (long)(t * 250_000 + 40_000 * Math.Sin(t));
        return string.Join("\r\n",
            ">INFO:OpenVPN Management Interface Version 5 -- type 'help' for more info",
            "OpenVPN STATISTICS",
            "Updated," + DateTime.Now.ToString("ddd MMM d HH:mm:ss yyyy"),
            "TUN/TAP read bytes," + read,
            "TUN/TAP write bytes," + write,
            "TCP/UDP read bytes," + (write + write / 10),
            "TCP/UDP write bytes," + (read + read / 10),
            "Auth read bytes," + write,
            "END");
    }
}
