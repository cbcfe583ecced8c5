using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace TorroRel;

/// <summary>
/// Talks to the VPN service at the VpnServiceEndpoint setting ("host:port"): one TCP connection a
/// request, a JSON line {command, config, username, password, stealth} out and a JSON line
/// {ok, output} back. Every call returns the response kind and the service's output text.
/// </summary>
internal sealed class VPNServiceBridge
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Sent with each start. On by default; ConnectionForm turns it off for some servers.</summary>
    public bool UseStealth { get; set; } = true;

    public ConnectionState connectionState { get; set; } = ConnectionState.Disconnected;

    /// <summary>
    /// Connecting until the service answers, then Connected on success and Disconnected on any
    /// other outcome. The config is the OpenVPN client config text.
    /// </summary>
    public async Task<(CommandResponse, string)> StartVPN(string config, string username, string password)
    {
        connectionState = ConnectionState.Connecting;
        var answer = await Send("start", config, username, password);
        connectionState = answer.Item1 == CommandResponse.Success
            ? ConnectionState.Connected
            : ConnectionState.Disconnected;
        return answer;
    }

    /// <summary>Disconnected afterwards whatever the service answered.</summary>
    public async Task<(CommandResponse, string)> StopVPN()
    {
        var answer = await Send("stop");
        connectionState = ConnectionState.Disconnected;
        return answer;
    }

    /// <summary>
    /// Output "running" or "terminated". A Connected tunnel that the service reports terminated,
    /// or a service that can no longer be reached, becomes Disconnected.
    /// </summary>
    public async Task<(CommandResponse, string)> Status()
    {
        var answer = await Send("status");
        if (connectionState == ConnectionState.Connected
            && (answer.Item1 != CommandResponse.Success || answer.Item2.Trim() == "terminated"))
            connectionState = ConnectionState.Disconnected;
        return answer;
    }

    /// <summary>OpenVPN STATISTICS lines joined with CRLF.</summary>
    public Task<(CommandResponse, string)> Statistics() => Send("statistics");

    /// <summary>The service ends the tunnel and forgets it; Disconnected afterwards.</summary>
    public async Task<(CommandResponse, string)> ResetProfile()
    {
        var answer = await Send("reset");
        connectionState = ConnectionState.Disconnected;
        return answer;
    }

    /// <summary>
    /// Connects and writes the request before the first await, so a call that is not awaited
    /// (as on exit) still reaches the service. A refused or timed-out connection, or no answer
    /// within AnswerTimeout, gives ServiceUnavailable with "Service unavailable: ..." output; a
    /// connection closed without a readable answer gives ServiceStartFailed.
    /// </summary>
    private async Task<(CommandResponse, string)> Send(string command, string? config = null,
        string? username = null, string? password = null)
    {
        var client = new TcpClient();
        try
        {
            string endpoint = Properties.Settings.Default.VpnServiceEndpoint ?? "";
            int colon = endpoint.LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(endpoint.Substring(colon + 1), out int port))
                return Unavailable("no endpoint '" + endpoint + "'");
            try
            {
                if (!client.ConnectAsync(endpoint.Substring(0, colon), port).Wait(ConnectTimeout))
                    return Unavailable("connection timed out");
            }
            catch (AggregateException ex)
            {
                return Unavailable(ex.InnerException?.Message ?? ex.Message);
            }

            NetworkStream stream = client.GetStream();
            string request = JsonSerializer.Serialize(new
            {
                command,
                config,
                username,
                password,
                stealth = UseStealth,
            });
            byte[] bytes = Encoding.UTF8.GetBytes(request + "\n");
            stream.Write(bytes, 0, bytes.Length);

            var reader = new StreamReader(stream, Encoding.UTF8);
            Task<string?> line = reader.ReadLineAsync()!;
            if (await Task.WhenAny(line, Task.Delay(AnswerTimeout)) != line)
                return Unavailable("no answer, timed out");
            string? text = await line;
            if (string.IsNullOrWhiteSpace(text))
                return (CommandResponse.ServiceStartFailed, "");
            using JsonDocument doc = JsonDocument.Parse(text!);
            bool ok = doc.RootElement.TryGetProperty("ok", out var okProp) && okProp.ValueKind == JsonValueKind.True;
            string output = doc.RootElement.TryGetProperty("output", out var outProp) && outProp.ValueKind == JsonValueKind.String
                ? outProp.GetString() ?? ""
                : "";
            return (ok ? CommandResponse.Success : CommandResponse.Failed, output);
        }
        catch (IOException)
        {
            return (CommandResponse.ServiceStartFailed, "");
        }
        catch (JsonException)
        {
            return (CommandResponse.ServiceStartFailed, "");
        }
        catch (SocketException ex)
        {
            return Unavailable(ex.Message);
        }
        finally
        {
            client.Close();
        }
    }

    private static (CommandResponse, string) Unavailable(string why) =>
        (CommandResponse.ServiceUnavailable, "Service unavailable: " + why);
}
