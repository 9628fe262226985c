namespace VeldeRo.App.Services;

/// <summary>One difference between the client's enum (<c>EventCodes</c> / <c>OperationCodes</c>) and the compiled one.</summary>
public sealed record ProtocolChange(ProtocolChangeType Type, string Enum, string Name, int? AppCode, int? ClientCode);
