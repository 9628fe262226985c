using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VeldeRo.App.ViewModels;

/// <summary>
/// Feed row (Sender + Body + Time).
/// </summary>
public sealed record MessageRow(string Sender, string Body, string Time);
