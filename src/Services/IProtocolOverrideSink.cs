using System.Collections.Generic;

namespace VeldeRo.App.Services;

/// <summary>
/// Seam through which override sets are pushed into <c>VeldeRo.PhotonWire</c>.
/// </summary>
public interface IProtocolOverrideSink
{
    /// <summary>GET enum-name table (value → case name).</summary>
    void SetNames(IReadOnlyDictionary<string, string> names);

    /// <summary>SET/Event aliases (synthetic SET value → base code).</summary>
    void SetAliases(IReadOnlyDictionary<string, int> aliases);
}
