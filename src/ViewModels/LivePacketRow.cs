/*
 * Immutable four-string row; Time is stored as text, not a timestamp.
 */
namespace VeldeRo.App.ViewModels;

public sealed record LivePacketRow(string Time, string Kind, string Code, string Name);
