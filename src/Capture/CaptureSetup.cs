namespace Clip.Ai;

/// <summary>What the capture bar is set to: the kind, the mode, where the capture goes and the
/// picture and recording options. Saved in <see cref="AiSettings.Capture"/>.</summary>
public sealed class CaptureSetup
{
    public string Tab { get; set; } = "Image";
    public string ImageSelection { get; set; } = "Region";
    public string VideoSelection { get; set; } = "Region";
    public string OpenIn { get; set; } = "Editor";
    public string Share { get; set; } = "None";
    public string Effect { get; set; } = "None";
    public bool Delay { get; set; }
    public int DelaySeconds { get; set; } = 3;
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public bool Cursor { get; set; }
    public bool CaptureInfo { get; set; }
    public bool CopyToClipboard { get; set; }
    public bool Microphone { get; set; } = true;
    public string? MicDevice { get; set; }
    public bool SystemAudio { get; set; } = true;
    public bool VideoCursor { get; set; } = true;
    public bool ScreenDraw { get; set; }
    public bool Gif { get; set; }
    public bool Camera { get; set; }
    public string? CameraDevice { get; set; }
    public bool StartAtOnce { get; set; }

    public CaptureSetup Copy() => (CaptureSetup)MemberwiseClone();
}
