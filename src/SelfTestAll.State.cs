using System.Windows;
using System.Windows.Media.Imaging;
using Clip.Capture;
using Clip.Editor;
using Clip.Library;
using Clip.Model;
using Clip.Text;

namespace Clip;

/// <summary>The state the pieces' bodies read: each nested class is the closure of one run of the driver,
/// filled before its bodies are called.</summary>
public static partial class SelfTestAll
{
    /// <summary>The state of the new-features run (Solvivan Text, screen draw, camera, editor tools, modes).</summary>
    sealed partial class Ctx
    {
        public TextWindow text;
        public BitmapSource shot;
        public Selection? next;
        public Int32Rect vs;
        public ClipLibrary library;
        public CaptureService svc;
        /// <summary>A saved capture of the billing shot with its OCR words.</summary>
        public ClipDocument billing;
        public EditorWindow ed;
        public AnnotationSurface surface;
        public string cloudRoot;
        public CaptureWindow cw;
        /// <summary>The last hint the selection hook was given.</summary>
        public string? lastHint;
    }

    /// <summary>An editor over a 2400×1500 document holding an arrow, with the capture bar beside it.</summary>
    sealed partial class EditorSession
    {
        public EditorWindow editor;
        public CaptureWindow cw;
        public CaptureService svc;

        /// <summary>A real pointer drag in screen pixels.</summary>
        Task DragAsync(Point from, Point to) => Drag(from, to);
    }

    /// <summary>The state of the library/file runs: the saved billing capture (billing) and the main editor.</summary>
    sealed partial class LibraryRun
    {
        public CaptureService svc;
        public ClipDocument billing;
        public EditorWindow ed;
        /// <summary>Paths of sample .snagx files (may be empty).</summary>
        public string[] samples = [];
        public ClipLibrary library;
        public BitmapSource shot;
    }

    /// <summary>The signed news feed of the news checks.</summary>
    sealed partial class NewsRun
    {
        /// <summary>News items ("pro-launch" offer, "renew-3d" important notice) as the manifest holds them.</summary>
        public object promo, renew;
        /// <summary>The news signing private key.</summary>
        public string newsPrivateKey;
    }
}
