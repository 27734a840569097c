/*
 * Immutable record for one library entry; IsImage holds only when Kind is exactly "image".
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Clip.Library;

public sealed record LibraryItem(string Id, string Path, DateTime CapturedAt,
	string Title, string App, string Tags, string Caption, string Kind = "image")
{
	public bool IsImage => Kind == "image";
}
