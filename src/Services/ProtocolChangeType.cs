namespace VeldeRo.App.Services;

/// <summary>
/// Label for a difference between the compiled code tables and the installed client's metadata, matched by name.
/// </summary>
public enum ProtocolChangeType
{
    /// <summary>The name is only in the client's table.</summary>
    Added,

    /// <summary>The name is only in the compiled table.</summary>
    Removed,

    /// <summary>Both tables hold the name, under different codes.</summary>
    Shifted,
}
