/*
 * Holds a WPF value converter that scales a numeric height by a ratio passed as the converter
 * parameter, along with a static clipboard helper. The helper retries writes that fail while
 * another process has the clipboard open. Each setter builds its DataObject inside a lambda so
 * every attempt gets a fresh one, and the setter returns false instead of throwing once all
 * attempts fail.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Clip.Ui;

/// <summary>Height data → bar height in device-independent pixels: height × ratio (ratio bound as ConverterParameter).</summary>
public sealed class RatioConverter : IValueConverter
{
    public object Convert(object? value, Type? targetType, object? parameter, CultureInfo? culture)
    {
        // Any value that is not a double, including null, gets the fixed 120 height.
        if (value is not double h) return 120.0;
        // The ratio is parsed with the invariant culture, so "0.5" reads the same under any
        // locale. For example, h 200 with parameter "0.5" gives 100, while h 0 or an unparsable
        // parameter gives 120.
        return double.TryParse(parameter?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var r) && h > 0 ? h * r : 120.0;
    }

    public object ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo? culture) => throw new NotSupportedException();
}

/// <summary>
/// Clipboard access that doesn't throw when another app holds it briefly.
/// </summary>
public static class SafeClipboard
{
    /// <summary>
    /// Message for callers to show when a setter returns false.
    /// </summary>
    public const string Busy = "Couldn't reach the clipboard (another app is using it). Try again in a moment.";
    private static bool Try(Func<System.Windows.DataObject> make)
    {
        // Up to 15 attempts, each failure waiting 60 ms. This is about 0.9 s of sleeping before
        // giving up.
        for (int i = 0; i < 15; i++)
        {
            // The second argument true asks Windows to keep the data on the clipboard after this
            // application exits.
            try { System.Windows.Clipboard.SetDataObject(make(), true); return true; }
            catch (System.Runtime.InteropServices.ExternalException) { System.Threading.Thread.Sleep(60); }
        }
        return false;
    }

    /// <summary>
    /// Empty text returns false without touching the clipboard.
    /// </summary>
    public static bool SetText(string text) => text.Length > 0 && Try(() => new System.Windows.DataObject(System.Windows.DataFormats.UnicodeText, text));
    public static bool SetImage(System.Windows.Media.Imaging.BitmapSource img) => Try(() =>
    {
        var d = new System.Windows.DataObject();
        d.SetImage(img);
        return d;
    });
    public static bool SetFiles(params string[] paths) => Try(() =>
    {
        var d = new System.Windows.DataObject();
        var fileList = new System.Collections.Specialized.StringCollection();
        fileList.AddRange(paths);
        d.SetFileDropList(fileList);
        return d;
    });
}
