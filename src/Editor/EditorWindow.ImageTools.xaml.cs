using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FontFamily = System.Windows.Media.FontFamily;
using System.Windows.Shapes;
using Clip.Capture;
using Clip.Model;
using Clip.Render;
using Clip.Share;
using static Clip.Share.CloudFolders;
using static Clip.Share.Collaboration;
using Clip.Ui;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;

namespace Clip.Editor;

/// <summary>
/// Snagit-style editor.
/// </summary>
public partial class EditorWindow : Window
{
	// One quick local write after the sharing check: flatten, register in the
	// library, tell the user where.
	private async Task SaveToCloudFolderAsync(Folder cloud)
	{
		// When the sharing check fails, nothing is written, logged or opened.
		if (!await CheckBeforeSharingAsync(cloud.Name))
		{
			return;
		}
		string savedPath = ShareService.SaveToCloud(Renderer.Flatten(_doc), _doc.DisplayTitle, cloud);
		// The log records the path that SaveToCloud returned, so it has to run after the save.
		ShareService.Log(_library, _doc, cloud.Name, savedPath);
		SetStatus($"Saved to {cloud.Name}: {savedPath}, it syncs and can be shared from there.");
		Prompt.Shell("explorer.exe", string.Concat("/select,\"", savedPath, "\""));
	}

	private static bool IsCollectionNamed(CollectionInfo c, string? pick)
	{
		return c.Name == pick;
	}

	/// <summary>Use the glyph for the stamp and for the selected stamps, and stay in Stamp.</summary>
	private void StampGlyph(string? g)
	{
		Surface.Style.Glyph = g;
		// Only stamps in the selection take the glyph; other kinds keep theirs.
		Surface.ApplyToSelection(delegate (Annotation a)
		{
			if (a.Kind == ShapeKind.Stamp)
			{
				a.Glyph = g;
			}
		});
		SelectTool("Stamp");
		HighlightStamp();
	}

	// ---- Image menu: turn the picture ---------------------------------

	private static void AddMenuItem(ContextMenu menu, string header, Action a)
	{
		System.Windows.Controls.MenuItem t = new System.Windows.Controls.MenuItem
		{
			Header = header
		};
		t.Click += delegate
		{
			a();
		};
		menu.Items.Add(t);
	}

	/// <summary>Snapshot then rotate (90, 180, 270) or flip.</summary>
	private void RotateClockwise()
	{
		Surface.ImageEdit(delegate (ClipDocument d)
		{
			ImageOps.Rotate(d, 90);
		});
	}

	private void RotateCounterClockwise()
	{
		Surface.ImageEdit(delegate (ClipDocument d)
		{
			// A 270-degree clockwise turn is a quarter turn counterclockwise.
			ImageOps.Rotate(d, 270);
		});
	}

	private void RotateHalfTurn()
	{
		Surface.ImageEdit(delegate (ClipDocument d)
		{
			ImageOps.Rotate(d, 180);
		});
	}

	private void FlipHorizontal()
	{
		Surface.ImageEdit(delegate (ClipDocument d)
		{
			// true flips left-right, false flips top-bottom.
			ImageOps.Flip(d, true);
		});
	}

	private void FlipVertical()
	{
		Surface.ImageEdit(delegate (ClipDocument d)
		{
			ImageOps.Flip(d, false);
		});
	}

	// ---- Pick it from the picture ---------------------------------------

	private void StartCutOut()
	{
		SelectTool("CutOut");
	}

	private double RemoveBackgroundShare()
	{
		double share = 0.0;
		Surface.ImageEdit(delegate (ClipDocument d)
		{
			share = ImageOps.RemoveBackground(d, 26);
		});
		return share;
	}

	private void RemoveBackground()
	{
		double share = RemoveBackgroundShare();
		// A share at or below 0.001 (a tenth of a percent) counts as nothing removed. The edit has
		// already been applied through ImageEdit, so Undo takes that no-op step back off the
		// history.
		if (share <= 0.001)
		{
			Surface.Undo();
			SetStatus("No flat background found around the edges.");
		}
		else
		{
			// The share is a fraction of the picture, so 0.25 prints as "25 %" with P0.
			SetStatus($"Removed the background ({share:P0} of the picture). Export as PNG to keep the transparency.");
		}
	}

	/// <summary>Add what is known about the capture as annotations.</summary>
	private void AddCaptureInfo()
	{
		// The details go on once; a second request only says so.
		bool added = !_doc.Page.Objects.Any(o => o.Reason == "capture-info");
		if (added)
		{
			Surface.AddAnnotations([CaptureInfo.Make(_doc)], true);
		}
		SetStatus(added ? "Added the capture details at the bottom." : "The details are already on this image.");
	}

	// ---- Drag the elements apart: each one becomes its own piece you can move, resize and delete

	private async void SeparateElements()
	{
		// Element detection takes the OCR words as input, so OCR runs first when no words are
		// stored yet.
		if (_doc.Meta.OcrWords.Count == 0)
		{
			await RunOcrAsync();
		}
		List<WpfRect> parts = ImageOps.DetectElements(_doc.Original, _doc.Meta.OcrWords);
		if (parts.Count == 0)
		{
			SetStatus("No separate elements found.");
			return;
		}
		// BeginChange and Commit bracket the whole loop, so all the pieces are added as one
		// change.
		Surface.BeginChange();
		foreach (WpfRect p in parts)
		{
			// The Fill goes into the list before the Image on the same rectangle. It covers the
			// original pixels, so dragging the piece away leaves filled space behind it. The
			// "smart-move" reason marks these fills.
			_doc.Page.Objects.Add(new Annotation
			{
				Kind = ShapeKind.Fill,
				X1 = p.X,
				Y1 = p.Y,
				X2 = p.Right,
				Y2 = p.Bottom,
				Reason = "smart-move"
			});
			// The source rectangle equals the placement, so the piece first shows exactly what was
			// already there.
			_doc.Page.Objects.Add(new Annotation
			{
				Kind = ShapeKind.Image,
				X1 = p.X,
				Y1 = p.Y,
				X2 = p.Right,
				Y2 = p.Bottom,
				SrcX = p.X,
				SrcY = p.Y,
				SrcW = p.Width,
				SrcH = p.Height
			});
		}
		Surface.Commit();
		SelectTool("Move");
		SetStatus($"{parts.Count} elements are now movable. Drag them, resize them, or press Delete.");
	}

	// ---- Stroke style live while drawing / with a selection ---------------

	/// <summary>Carry the chosen style over to one selected object.</summary>
	private void ApplyStyleTo(Annotation x, ToolStyle st, object sender, bool spotBlur)
	{
		if (x.Kind == ShapeKind.Arrow)
		{
			x.ArrowStyle = st.ArrowStyle;
		}
		// The shape name changes only when the shape combo raised the event, so other style
		// controls never replace a selected shape.
		if (x.Kind == ShapeKind.Shape && sender == ShapeCombo)
		{
			x.ShapeName = st.ShapeName;
		}
		if (x.Kind == ShapeKind.Rect || x.Kind == ShapeKind.Ellipse || x.Kind == ShapeKind.Shape)
		{
			x.Filled = st.Filled;
		}
		if (x.Kind == ShapeKind.Spotlight)
		{
			x.Redact = spotBlur ? RedactStyle.Blur : RedactStyle.Blackout;
		}
	}
}
