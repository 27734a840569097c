using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using System.Windows;

namespace Clip.Model;

public enum ShapeKind
{
	Rect, Ellipse, Shape, Callout, Line, Pen, Highlight, Arrow, Text, Step, Stamp, Image, Cursor, Label, Redact, Fill, Simplify, Spotlight, Magnify
}

/// <summary>How a redaction hides what it covers; Pixelate is the first choice.</summary>
public enum RedactStyle { Pixelate, Blackout, Blur }

/// <summary>One object drawn on a page, in Original pixels.</summary>
public sealed class Annotation
{
	public Guid Id { get; set; } = Guid.NewGuid();
	public ShapeKind Kind { get; set; }
	/// <summary>Box corners, line ends, or the anchor (X1,Y1) of steps, stamps and text.</summary>
	public double X1 { get; set; }
	public double Y1 { get; set; }
	public double X2 { get; set; }
	public double Y2 { get; set; }
	/// <summary>Flat x,y pairs: a pen stroke, a curved arrow's control point, a callout's tail.</summary>
	public List<double>? Points { get; set; }
	public string Color { get; set; } = "#E5484D";
	public double Stroke { get; set; } = 4;
	public double Opacity { get; set; } = 1;
	public bool Shadow { get; set; }
	public bool Filled { get; set; }
	public string? Text { get; set; }
	public double FontSize { get; set; } = 22;
	public bool Bold { get; set; } = true;
	public string? Font { get; set; }
	public int Step { get; set; }
	public string StepFormat { get; set; } = "1";
	public string ArrowStyle { get; set; } = "end";
	public string? ShapeName { get; set; }
	public string? Glyph { get; set; }
	/// <summary>Base64 PNG of a cursor.</summary>
	public string? Data { get; set; }
	/// <summary>Where a lifted image came from, in Original pixels.</summary>
	public double SrcX { get; set; }
	public double SrcY { get; set; }
	public double SrcW { get; set; }
	public double SrcH { get; set; }
	public double Zoom { get; set; } = 2;
	public RedactStyle Redact { get; set; }
	/// <summary>What made it: "click", "face", a pattern category, "capture-info", ...</summary>
	public string? Reason { get; set; }

	[JsonIgnore]
	public Rect Bounds => new(new Point(X1, Y1), new Point(X2, Y2));

	public Annotation Clone() => (Annotation)MemberwiseClone();

	/// <summary>A copy with its own id and points, for Duplicate.</summary>
	public Annotation DeepClone()
	{
		var a = Clone();
		a.Id = Guid.NewGuid();
		a.Points = Points?.ToList();
		return a;
	}

	public void Offset(double dx, double dy)
	{
		X1 += dx; Y1 += dy; X2 += dx; Y2 += dy;
		if (Points is null) return;
		for (int i = 0; i + 1 < Points.Count; i += 2)
		{
			Points[i] += dx;
			Points[i + 1] += dy;
		}
	}

	/// <summary>The label of step n: "1" digits, "A"/"a" letters (27 is "AA"), "I" Roman numerals.</summary>
	public static string StepLabel(int n, string? format)
	{
		switch (format)
		{
			case "A" or "a":
				var sb = new StringBuilder();
				for (int k = n; k > 0; k = (k - 1) / 26)
					sb.Insert(0, (char)((format == "A" ? 'A' : 'a') + (k - 1) % 26));
				return sb.ToString();
			case "I":
				var r = new StringBuilder();
				int[] vals = [1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1];
				string[] syms = ["M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I"];
				int m = n;
				for (int i = 0; i < vals.Length; i++)
					for (; m >= vals[i]; m -= vals[i]) r.Append(syms[i]);
				return r.ToString();
			default:
				return n.ToString();
		}
	}
}
