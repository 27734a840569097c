using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media.Imaging;
using Clip.Library;

namespace Clip.Model;

/// <summary>One capture: the untouched pixels, what is known about them and the page drawn over them.</summary>
public sealed class ClipDocument
{
	/// <summary>Stable identity; the library row id is Id.ToString("N").</summary>
	public Guid Id { get; set; } = Guid.NewGuid();
	/// <summary>Set by ClipFile.Save and Load; null until the document is saved.</summary>
	public string? FilePath { get; set; }
	/// <summary>The untouched pixels; every annotation coordinate is in this pixel space.</summary>
	public BitmapSource Original { get; set; }
	public ClipMeta Meta { get; set; } = new();
	public PageState Page { get; set; } = new();

	/// <summary>The AI or user title, else the window title, else the app, else the capture's friendly name.</summary>
	public string DisplayTitle
		=> new[] { Meta.Ai.Title, Meta.WindowTitle, Meta.App }.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))
		   ?? AppPaths.FriendlyName(Meta.CapturedAt, false);
}

/// <summary>What is known about a capture; saved as meta.json.</summary>
public sealed class ClipMeta
{
	public DateTime CapturedAt { get; set; } = DateTime.Now;
	public string App { get; set; } = "";
	public string WindowTitle { get; set; } = "";
	public string? Url { get; set; }
	public string Os { get; set; } = Environment.OSVersion.VersionString;
	public List<string> Tags { get; set; } = new();
	/// <summary>The text read from the picture, lines joined by "\n".</summary>
	public string OcrText { get; set; } = "";
	/// <summary>The words read, with boxes in Original pixels.</summary>
	public List<OcrWord> OcrWords { get; set; } = new();
	public AiMeta Ai { get; set; } = new();
	/// <summary>For step captures: the name and control role of the element under the click.</summary>
	public string ClickLabel { get; set; } = "";
	public string ClickRole { get; set; } = "";
}

/// <summary>The AI's description of a capture.</summary>
public sealed class AiMeta
{
	public string? Title { get; set; }
	public string? Caption { get; set; }
	/// <summary>Product, page and error names.</summary>
	public List<string> Entities { get; set; } = new();
	/// <summary>The provider that wrote the description.</summary>
	public string? Model { get; set; }
	public DateTime? GeneratedAt { get; set; }
}

/// <summary>The page over a capture; saved as page-&lt;id&gt;.json and used for undo.</summary>
public sealed class PageState
{
	/// <summary>Draw order is list order: the front is last.</summary>
	public List<Annotation> Objects { get; set; } = new();
	/// <summary>A crop in Original pixels; null is the whole image.</summary>
	public Int32Rect? Crop { get; set; }
	public Effects Effects { get; set; } = new();
}

/// <summary>The finishing effects of a page; a new one has none.</summary>
public sealed class Effects
{
	public bool Border { get; set; }
	public string BorderColor { get; set; } = "#8B8D98";
	public double BorderWidth { get; set; } = 3;
	public bool Shadow { get; set; }
	public bool Rounded { get; set; }
	public double Radius { get; set; } = 12;
	public bool TornEdge { get; set; }
	public bool WaveEdge { get; set; }
	public bool FadeEdge { get; set; }
	public bool Grayscale { get; set; }
	public bool Perspective { get; set; }
	public bool PageCurl { get; set; }
	public string? Caption { get; set; }
	public string? Watermark { get; set; }
	public string Background { get; set; } = "#FFFFFF";

	[JsonIgnore]
	public bool Any => Border || Shadow || Rounded || TornEdge || WaveEdge || FadeEdge || Grayscale || Perspective || PageCurl
		|| !string.IsNullOrWhiteSpace(Caption) || !string.IsNullOrWhiteSpace(Watermark);
}

/// <summary>A word read from the picture, its box in image pixels.</summary>
public sealed class OcrWord
{
	public string Text { get; set; } = "";
	public double X { get; set; }
	public double Y { get; set; }
	public double W { get; set; }
	public double H { get; set; }
	/// <summary>The OCR line; words on one line share it.</summary>
	public int Line { get; set; }

	[JsonIgnore]
	public Rect Rect => new(X, Y, W, H);
}
