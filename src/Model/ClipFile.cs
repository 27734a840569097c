/*
 * Reads and writes .clip documents as zip archives holding a manifest, metadata, one page's PNG
 * and JSON state, and a thumbnail. Save builds the archive in a temporary file, moves it over the
 * target, and for project paths also renders a flattened picture through WritePicture. Load
 * reverses this by finding the page entries through the manifest's first page id. All JSON uses
 * the shared Json options, and images pass through WPF PNG encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media.Imaging;
using Clip.Library;
using Clip.Render;
using Clip.Share;

namespace Clip.Model;

public static class ClipFile
{
	/// <summary>
	/// Shared by writing and reading, so changing naming or enum handling breaks loading of
	/// existing files.
	/// </summary>
	public static readonly JsonSerializerOptions Json = new()
	{
		WriteIndented = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
	};

	public static void Save(ClipDocument doc, string path)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		var tmp = path + ".tmp";
		using (var fs = File.Create(tmp))
		using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
		{
			// Format N gives 32 hex digits with no hyphens, which Load parses back after the
			// "page-" prefix.
			var id = $"page-{doc.Id:N}";
			WriteJson(zip, "manifest.json", new Manifest("clip", 1, [id]));
			WriteJson(zip, "meta.json", doc.Meta);
			WriteBytes(zip, id + ".png", EncodePng(doc.Original));
			WriteJson(zip, id + ".json", doc.Page);
			WriteBytes(zip, "thumb.png", EncodePng(Renderer.Thumbnail(doc, 480)));
		}
		// The archive is closed before this move, so a failed write leaves any earlier file at
		// path untouched.
		File.Move(tmp, path, overwrite: true);
		doc.FilePath = path;
		if (AppPaths.IsProject(path))
			WritePicture(doc, path);
	}

	public static string WritePicture(ClipDocument doc, string projectPath)
	{
		// The picture goes two levels above the project: for pool/projects/a.clip it becomes
		// pool/a.png or pool/a.jpg.
		var pool = Path.GetDirectoryName(Path.GetDirectoryName(projectPath))!;
		var stem = Path.GetFileNameWithoutExtension(projectPath);
		var ext = AppPaths.PictureFormat == "jpg" ? ".jpg" : ".png";
		var target = Path.Combine(pool, stem + ext);
		var tmp = target + ".tmp" + ext;
		ShareService.Export(Renderer.Flatten(doc), tmp, null);
		File.Move(tmp, target, overwrite: true);
		// Removes the picture in the other format so each stem keeps one picture.
		var other = Path.Combine(pool, stem + (ext == ".png" ? ".jpg" : ".png"));
		if (File.Exists(other)) File.Delete(other);
		CopyOut(doc, target);
		return target;
	}

	private static void CopyOut(ClipDocument doc, string picture)
	{
		var dir = AppPaths.PictureCopyDir;
		if (dir is null) return;
		try
		{
			var dest = Path.Combine(dir, Path.GetFileName(picture));
			// New copies are made only within ten minutes of capture; an existing copy is always
			// refreshed, and any failure is ignored.
			if (!File.Exists(dest) && DateTime.Now - doc.Meta.CapturedAt > TimeSpan.FromMinutes(10)) return;
			Directory.CreateDirectory(dir);
			File.Copy(picture, dest, overwrite: true);
		}
		catch { }
	}

	public static ClipDocument Load(string path)
	{
		using var zip = ZipFile.OpenRead(path);
		var manifest = ReadJson<Manifest>(zip, "manifest.json");
		if (manifest.Format != "clip") throw new InvalidDataException("Not a .clip file");
		// Only the first page is read; an empty Pages list throws.
		var id = manifest.Pages[0];
		var doc = new ClipDocument
		{
			FilePath = path,
			Meta = ReadJson<ClipMeta>(zip, "meta.json"),
			Page = ReadJson<PageState>(zip, id + ".json"),
			Original = DecodePng(zip.GetEntry(id + ".png")!)
		};
		// If the suffix is not a valid Guid, doc.Id is left unchanged.
		if (Guid.TryParse(id["page-".Length..], out var g))
			doc.Id = g;
		return doc;
	}

	public static BitmapSource LoadThumbnail(string path)
	{
		using var zip = ZipFile.OpenRead(path);
		return DecodePng(zip.GetEntry("thumb.png")!);
	}

	public static byte[] EncodePng(BitmapSource bmp)
	{
		var enc = new PngBitmapEncoder();
		enc.Frames.Add(BitmapFrame.Create(bmp));
		using var ms = new MemoryStream();
		enc.Save(ms);
		return ms.ToArray();
	}

	private static BitmapSource DecodePng(ZipArchiveEntry entry)
	{
		using var s = entry.Open();
		using var ms = new MemoryStream();
		s.CopyTo(ms);
		ms.Position = 0;
		var bmp = new BitmapImage();
		bmp.BeginInit();
		// OnLoad decodes everything during EndInit, so disposing the stream afterwards is fine,
		// and Freeze lets the bitmap cross threads.
		bmp.CacheOption = BitmapCacheOption.OnLoad;
		bmp.StreamSource = ms;
		bmp.EndInit();
		bmp.Freeze();
		return bmp;
	}

	private static void WriteJson<T>(ZipArchive zip, string name, T value)
		=> WriteBytes(zip, name, JsonSerializer.SerializeToUtf8Bytes(value, Json));

	private static void WriteBytes(ZipArchive zip, string name, byte[] bytes)
	{
		// PNG data is already compressed, so it is stored as is; JSON entries get Optimal
		// compression.
		using var s = zip.CreateEntry(name, name.EndsWith(".png") ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open();
		s.Write(bytes);
	}

	private static T ReadJson<T>(ZipArchive zip, string name)
	{
		using var s = zip.GetEntry(name)?.Open() ?? throw new InvalidDataException("Missing " + name);
		return JsonSerializer.Deserialize<T>(s, Json)!;
	}

	private sealed record Manifest(string Format, int Version, List<string> Pages);
}
