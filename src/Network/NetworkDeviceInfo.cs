using System;
using System.Net.NetworkInformation;

namespace VeldeRo.App.Network;

/// <summary>
/// Information about a network interface
/// </summary>
public record NetworkDeviceInfo(string Name, string DisplayName, int Index);
