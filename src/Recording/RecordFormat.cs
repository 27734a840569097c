namespace Clip.Recording;

/// <summary>What a recording produces: MP4 (H.264/AAC with sound) or a silent GIF.</summary>
public enum RecordFormat { Mp4, Gif }
