using System;
using System.Net.NetworkInformation;

namespace VeldeRo.App.Network;

/// <summary>
/// Information about a network interface
/// </summary>
public record NetworkDeviceInfo(string Name, string DisplayName, int Index)
{
    // The capture device's name (Npcap's \Device\NPF_{id} on Windows, the interface name elsewhere)
    // shown as the OS calls the interface; the description when the OS knows none.
    public static NetworkDeviceInfo Of(string name, string? description, int index)
    {
        string? os = null;
        try
        {
            os = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.Name == name || name.EndsWith(n.Id, StringComparison.OrdinalIgnoreCase))?.Name;
        }
        catch { }
        return new(name, os ?? (string.IsNullOrEmpty(description) ? name : description), index);
    }
}
