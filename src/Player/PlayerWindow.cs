using System.Windows;
using System.Windows.Controls;
using Clip.Ui;
using Clip.Video;

namespace Clip.Player;

/// <summary>How a player opens; only plain playing is used.</summary>
public enum PlayerMode { Play }

/// <summary>The copy a filter made.</summary>
public sealed record PlayerFilter(string Output);

/// <summary>
/// A plain player over a screen area's recording, with the video window's
/// Enhance › Hide private details: checking it writes the covered copy beside the video and plays that.
/// </summary>
public sealed class PlayerWindow : Window
{
    readonly string _path;
    readonly MediaElement _player = new() { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Stop };
    readonly TextBlock _status = new() { Margin = new Thickness(10, 4, 10, 6) };

    public MenuItem EnhanceItem { get; }
    public MenuItem PrivateDetailsItem { get; }
    /// <summary>The filtered copy playing in place of the video, while a filter is on.</summary>
    public PlayerFilter? FilterView { get; private set; }

    public PlayerWindow(string path, Int32Rect region, PlayerMode mode)
    {
        _path = path;
        Theme.Dress(this);
        Title = Path.GetFileName(path) + " · Solvivan";
        if (region.Width > 0 && region.Height > 0) { Left = region.X; Top = region.Y; Width = region.Width; Height = region.Height; }
        else { Width = 800; Height = 520; }

        PrivateDetailsItem = new MenuItem { Header = L.T("Hide private details"), IsCheckable = true,
            ToolTip = "Cover emails, card numbers, keys and passwords wherever they appear (makes a new video)" };
        PrivateDetailsItem.Checked += async (_, _) => await HidePrivateAsync();
        PrivateDetailsItem.Unchecked += (_, _) => { FilterView = null; Play(_path); _status.Text = ""; };
        EnhanceItem = new MenuItem { Header = L.T("✦ Enhance"), Items = { PrivateDetailsItem } };
        var menu = new Menu { Items = { EnhanceItem } };
        DockPanel.SetDock(menu, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        Content = new DockPanel { Children = { menu, _status, _player } };

        Loaded += (_, _) => Play(_path);
        Closed += (_, _) => _player.Close();
    }

    void Play(string file) { _player.Source = new Uri(file); _player.Play(); }

    async Task HidePrivateAsync()
    {
        _status.Text = "Checking the video for private details (on this PC)…";
        try
        {
            var r = await VideoPrivacy.CoverAsync(_path, new Progress<double>(p => _status.Text = $"Checking the video for private details… {p:P0}"));
            if (!PrivateDetailsItem.IsChecked) return;
            var output = r.Changed ? VideoWindow.CoveredCopy(_path, r) : r.Path;
            FilterView = new PlayerFilter(output);
            Play(output);
            _status.Text = r.Changed ? $"Covered {VideoPrivacy.Describe(r.Finds)}: playing {Path.GetFileName(output)}."
                : "No private details found (emails, card numbers, keys, passwords, phone numbers).";
        }
        catch (Exception ex) { _status.Text = ex.Message; }
    }
}
