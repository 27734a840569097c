/*
 * Immutable media entry record whose Tags and Caption default to empty strings.
 */
using System;
using System.Windows;

namespace Clip.Library;

public sealed record MediaEntry(string Id, string Path, DateTime CapturedAt,
	string Title, string App, string Kind, string Tags = "", string Caption = "");
