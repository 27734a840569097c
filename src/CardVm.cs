using System.Windows;
using System.Windows.Media.Imaging;
using Clip.Library;

namespace Clip;

/// <summary>Card view-model: a library item plus its pre-rendered thumbnail image,
/// title/subtitle lines, and a one-line tag summary.</summary>
public sealed record CardVm(LibraryItem Item, BitmapSource Thumb, string Title, string Subtitle, string Tags)
{
    /// <summary>Date section header for grouped views ("Today", "This Week", etc.).
    /// Empty for ungrouped views.</summary>
    public string Group { get; init; } = "";

    /// <summary>
    /// Kind must match "video" or "gif" exactly; any other kind yields an empty badge.
    /// </summary>
    public string Badge => Item.Kind switch { "video" => "▶ VIDEO", "gif" => "GIF", _ => "" };
    /// <summary>
    /// Keyed on IsImage rather than on Badge, so visibility and label are decided separately.
    /// </summary>
    public Visibility BadgeVisibility => Item.IsImage ? Visibility.Collapsed : Visibility.Visible;
}
