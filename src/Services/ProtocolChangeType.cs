namespace VeldeRo.App.Services;

/// <summary>
/// Label for a difference between the verified opcode map and what the live client actually sent.
/// </summary>
public enum ProtocolChangeType
{
    /// <summary>Wire id absent in the verified map but emitted by the live client.</summary>
    Added,

    /// <summary>Verified map carries the opcode but the client used it zero times.</summary>
    Removed,

    /// <summary>Both present, but the captured sample diverges.</summary>
    Shifted,
}
