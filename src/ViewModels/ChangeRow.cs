/*
 * Immutable row of five strings, compared by value across all fields.
 */
namespace VeldeRo.App.ViewModels;

public sealed record ChangeRow(string Type, string Enum, string Name, string AppCode, string ClientCode);
