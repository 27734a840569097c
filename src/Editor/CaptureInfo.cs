/*
 * Builds a short caption for a capture (date, OS, app or window title, URL) and wraps it in a text
 * annotation near the bottom-left of the visible content. Text assembles the caption lines and
 * uses Os to rewrite the OS string. Make measures that caption with the renderer and sizes its box
 * around it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Clip.Model;
using Clip.Render;

namespace Clip.Editor;

/// <summary>Capture metadata helpers.</summary>
public static class CaptureInfo
{
    private static string Os(string raw)
    {
        // A build of at least 22000 is a Windows 11 fingerprint.
        var v = Environment.OSVersion.Version;
        // A parsable last token replaces the running OS version, so "Windows 10.0.22631" yields
        // build 22631, which reports Windows 11.
        if (raw.Contains("10.0.") && Version.TryParse(raw.Split(' ').Last(), out var parsed)) v = parsed;
        if (v.Major == 10 && v.Build >= 22000) return $"Windows 11 (build {v.Build})";
        return v.Major == 10 ? $"Windows 10 (build {v.Build})" : raw;
    }

    public static string Text(ClipDocument doc)
    {
        var m = doc.Meta;
        var lines = new List<string>
        {
            $"{m.CapturedAt:MMMM d, yyyy  HH:mm}  ·  {Os(m.Os)}",
        };
        var app = string.Join("  ·  ", new[] { m.App, m.WindowTitle }.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());
        // Lines over 110 characters are cut to 107 plus an ellipsis.
        if (app.Length > 0) lines.Add(app.Length > 110 ? app[..107] + "…" : app);
        if (!string.IsNullOrWhiteSpace(m.Url)) lines.Add(m.Url.Length > 110 ? m.Url[..107] + "…" : m.Url);
        return string.Join("\n", lines);
    }

    public static Annotation Make(ClipDocument doc)
    {
        // Annotations live in the full image, so the stamp sits inside the drawn (cropped) content.
        var size = Renderer.ContentSize(doc);
        var crop = doc.Page.Crop ?? new Int32Rect();
        // Font size tracks width: 1620 px gives 18, while 900 px gives 10, clamped up to 11.
        double fs = Math.Clamp(size.Width / 90.0, 11, 18);
        var text = Text(doc);
        var ft = Renderer.Text(text, fs, Brushes.White, false);
        double x = 12 + crop.X;
        // The box (text height plus 12) ends 12 px above the bottom, but its top never rises above
        // 12.
        double y = Math.Max(12, size.Height - ft.Height - 12 - 12) + crop.Y;
        return new Annotation
        {
            Kind = ShapeKind.Text,
            Text = text,
            X1 = x,
            Y1 = y,
            X2 = x + ft.Width + 20,
            Y2 = y + ft.Height + 12,
            FontSize = fs,
            Bold = false,
            Color = "#1C2024",
            Opacity = 0.9,
            Reason = "capture-info",
        };
    }
}
