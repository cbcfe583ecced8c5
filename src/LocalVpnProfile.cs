using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace TorroRel;

/// <summary>
/// What the app leaves on this machine outside the VPN service: the cached server list and, on
/// Windows, a firewall rule blocking outbound traffic.
/// </summary>
internal static class LocalVpnProfile
{
    /// <summary>Deletes the cached server list; a missing file or a failed delete is ignored.</summary>
    public static void ClearCachedFiles()
    {
        try
        {
            if (File.Exists(Global.ServersCachePath))
                File.Delete(Global.ServersCachePath);
        }
        catch { }
    }

    /// <summary>
    /// Deletes the "&lt;product&gt; outbound block" firewall rule with netsh, hidden and not
    /// waited for. Off Windows there is no such rule and nothing runs; any failure is ignored.
    /// </summary>
    public static void RemoveLeftoverOutboundBlock()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            return;
        try
        {
            Process.Start(new ProcessStartInfo("netsh",
                $"advfirewall firewall delete rule name=\"{Application.ProductName} outbound block\" dir=out")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
            })?.Dispose();
        }
        catch { }
    }
}
