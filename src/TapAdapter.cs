using System;
using System.IO;
using System.Net.NetworkInformation;

namespace TorroRel;

/// <summary>
/// Whether this machine has the virtual network adapter the tunnel needs: a TAP adapter on
/// Windows, a tun/tap interface or the /dev/net/tun device elsewhere.
/// </summary>
internal static class TapAdapter
{
    /// <summary>False when the interfaces cannot be listed and no device is found.</summary>
    public static bool IsPresent()
    {
        bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        try
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (windows
                    ? nic.Description.IndexOf("TAP", StringComparison.Ordinal) >= 0
                    : nic.Name.StartsWith("tun", StringComparison.Ordinal) || nic.Name.StartsWith("tap", StringComparison.Ordinal))
                    return true;
            }
        }
        catch { }
        return !windows && File.Exists("/dev/net/tun");
    }

    /// <summary>
    /// Adding the adapter needs the installer with administrator rights, so this only reports
    /// whether it is there.
    /// </summary>
    public static bool TryEnsure() => IsPresent();
}
