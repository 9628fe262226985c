/*
 * Declares three immutable row records that hold only preformatted strings, counts and times
 * included, and compare by value.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
namespace VeldeRo.App.ViewModels;

public sealed record DestinyCandidateRow(string Name, string Code, string Hits, string LastSeen);
public sealed record EventCandidateRow(string Name, string Code, string Hits, string LastSeen);
/// <summary>
/// Unlike the candidate rows, this row also carries Id and State columns.
/// </summary>
public sealed record EventDetectionRow(string Id, string Label, string State, string FirstSeen, string LastSeen, string Count);
