namespace Clip.Capture;

/// <summary>The kinds of capture the service runs (names are saved as hotkey keys).</summary>
public enum CaptureMode
{
    Capture, Image, Video, Camera, Scrolling, Text, FixedSize, MultiArea, TimeLapse, Timed
}
