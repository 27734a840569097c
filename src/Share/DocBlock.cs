using System.Windows.Media.Imaging;

namespace Clip.Share;

/// <summary>One block read out of a supported document.</summary>
public sealed record DocBlock(string? Heading, string? Text, BitmapSource? Image);
