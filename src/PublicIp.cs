using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace TorroRel;

/// <summary>
/// Public-facing IP: portal raw IPv4 first, then ipify as fallback
/// for the status label only.
/// </summary>
internal static class PublicIp
{
    /// <summary>
    /// One shared client is used. The 8-second timeout applies per request, so the two-source
    /// lookup can take about 16 seconds.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>Placeholder shown when no public address is available.</summary>
    public const string HiddenAddress = "—";

    /// <summary>
    /// True when <paramref name="value"/> is a valid external IPv4 (not
    /// loopback, RFC1918, link-local, etc.). Never treat these as public.
    /// </summary>
    public static bool IsPublicIPv4(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !IPAddress.TryParse(value.Trim(), out var address))
        {
            return false;
        }

        // IPv6 addresses are always rejected, including IPv4-mapped forms.
        if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return false;
        }

        var b = address.GetAddressBytes();
        if (b[0] == 0 || b[0] == 10 || b[0] == 127)
        {
            return false;
        }
        if (b[0] == 169 && b[1] == 254)
        {
            return false;
        }
        if (b[0] == 192 && b[1] == 168)
        {
            return false;
        }
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Keeps <paramref name="candidate"/> only when it is a real external IPv4.
    /// </summary>
    public static string PreferPublicIPv4(string? candidate) =>
        IsPublicIPv4(candidate) ? candidate!.Trim() : "";

    /// <summary>
    /// Status-label text: external IPv4 when connected and populated, otherwise
    /// a neutral placeholder.
    /// </summary>
    public static string DisplayAddress(string? candidate, bool connected)
    {
        // While disconnected the placeholder is always shown, whatever the candidate.
        if (!connected)
        {
            return HiddenAddress;
        }

        var published = PreferPublicIPv4(candidate);
        if (!string.IsNullOrEmpty(published))
        {
            return published;
        }

        return HiddenAddress;
    }

    /// <summary>IP *and* city in one fetch so the UI can render both in the same frame.</summary>
    public static async Task<(string Ip, string City)> FetchAsync()
    {
        var city = "";
        try
        {
            using var doc = JsonDocument.Parse(await Client.GetStringAsync("https://portal.vpnservice.example/api/ip.php"));
            var raw = doc.RootElement.TryGetProperty("ip", out var ipEl) ? ipEl.GetString() ?? "" : "";
            // City is kept even when the portal's IP is rejected, so a fallback ipify address is
            // paired with the portal's city.
            city = doc.RootElement.TryGetProperty("city", out var cityEl) ? cityEl.GetString() ?? "" : "";
            var portalIp = PreferPublicIPv4(raw);
            if (!string.IsNullOrEmpty(portalIp))
            {
                return (portalIp, city);
            }
        }
        catch
        {
            // fall through to ipify
        }

        try
        {
            var ip = PreferPublicIPv4((await Client.GetStringAsync("https://api.ipify.org")).Trim());
            if (!string.IsNullOrEmpty(ip))
            {
                return (ip, city);
            }
        }
        catch
        {
            // ignore
        }

        // Both sources failed, so the IP is empty; city may still be set from the portal response.
        return ("", city);
    }
}
