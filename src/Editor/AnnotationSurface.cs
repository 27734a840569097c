using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Clip.Model;
using Clip.Render;

namespace Clip.Editor;

/// <summary>The on-screen picture: renders the model, and turns pointer gestures into model edits
/// through the active Tool. All coordinates are picture pixels.</summary>
public sealed class AnnotationSurface : FrameworkElement
{
    /// <summary>The text retype started by the most recent click, if any.</summary>
    internal Task<Annotation?>? LastReplace { get; private set; }

    private ClipDocument? _doc;
    private Point _down, _last;
    private Annotation? _draft;
    private Guid? _selected;
    private Handle _handle;
    private Rect? _cropDraft, _liftDraft;
    private bool _dragging, _moved, _changeOpen;

    /// <summary>The document. Changing it resets all editing state.</summary>
    public ClipDocument? Document
    {
        get => _doc;
        set
        {
            _doc = value;
            // Snapshots from another document must never be restored into this one.
            _undo.Clear();
            _redo.Clear();
            _selected = null;
            if (value is not null)
            {
                // The surface is sized in picture pixels. Zoom comes from the transforms above it.
                Width = value.Original.PixelWidth;
                Height = value.Original.PixelHeight;
            }
            InvalidateVisual();
        }
    }
    public Tool Tool { get; set; } = Tool.Arrow;
    public new ToolStyle Style { get; } = new();

    /// <summary>Host supplies a text prompt (shown by the Text and Step tools).</summary>
    public Func<string?>? PromptText { get; set; }

    /// <summary>Host edits an existing text in place; returns null when cancelled. This is how
    /// re-running OCR on your own output works: double-click a label and correct it.</summary>
    public Func<string, string?>? EditText { get; set; }

    /// <summary>Host makes sure the text under the cursor is known (runs OCR on demand). Without
    /// it the smart move only recognises words that were found when the capture was taken.</summary>
    public Func<Task>? EnsureOcr { get; set; }
    public event EventHandler? Changed;
    public event EventHandler? SelectionChanged;
    public event EventHandler? Cropped;
    /// <summary>Raised when the user starts an edit with any tool but a plain Select.</summary>
    public event EventHandler? EditStarting;

    public Annotation? Selected => _selected is { } id && _doc is not null
        ? _doc.Page.Objects.FirstOrDefault(o => o.Id == id) : null;

    private readonly Stack<(string Page, System.Windows.Media.Imaging.BitmapSource Original)> _undo = new();
    private readonly Stack<(string Page, System.Windows.Media.Imaging.BitmapSource Original)> _redo = new();
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public AnnotationSurface()
    {
        Focusable = true;
        Cursor = Cursors.Cross;
        ClipToBounds = true;
    }

    /// <summary>
    /// An undo step stores the page serialised to JSON together with the picture reference.
    /// Annotation edits share the same bitmap, so Restore can compare by reference to tell an image
    /// edit apart.
    /// </summary>
    private (string Page, System.Windows.Media.Imaging.BitmapSource Original) Snapshot()
        => (System.Text.Json.JsonSerializer.Serialize(_doc!.Page, ClipFile.Json), _doc!.Original);

    private void Restore((string Page, System.Windows.Media.Imaging.BitmapSource Original) s)
    {
        // Restore replaces the page object with a fresh deserialised copy. Anything holding an
        // Annotation from before the restore now points at an object that is no longer in the
        // document.
        _doc!.Page = System.Text.Json.JsonSerializer.Deserialize<PageState>(s.Page, ClipFile.Json)!;
        // Width and Height are reset only when the picture itself differs, that is when undoing or
        // redoing a crop or cut-out.
        if (!ReferenceEquals(_doc.Original, s.Original))
        {
            _doc.Original = s.Original;
            _doc.Meta.OcrWords = new();
            Width = s.Original.PixelWidth;
            Height = s.Original.PixelHeight;
        }
        // The restored page may no longer hold the selected id, so the selection is cleared.
        Select(null);
        Commit();
    }

    /// <summary>Document surgery outside the per-annotation edit (cropping, cutting out a band):
    /// snapshotted, selection reset, and the surface takes the new picture size.</summary>
    public void ImageEdit(Action<ClipDocument> edit)
    {
        if (_doc is null) return;
        // The snapshot is taken before the edit runs, so one undo brings back both the old picture
        // and the old page.
        BeginChange();
        var words = _doc.Meta.OcrWords;
        edit(_doc);
        // A crop carries the words along in a new list; after any other edit their boxes no longer
        // fit the picture, so they are read again when needed.
        if (ReferenceEquals(words, _doc.Meta.OcrWords)) _doc.Meta.OcrWords = new();
        // A crop or cut-out changes the picture size, so the surface is resized to match.
        Width = _doc.Original.PixelWidth;
        Height = _doc.Original.PixelHeight;
        Select(null);
        Commit();
    }

    /// <summary>Records the current state for undo. Call once before any mutation that should
    /// become one undo step (a pointer-drag, a property change, a paste).</summary>
    public void BeginChange()
    {
        if (_doc is null) return;
        _undo.Push(Snapshot());
        // Any new change discards the redo history.
        _redo.Clear();
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        // The current state goes onto the opposite stack before restoring, so Undo and Redo stay
        // exact inverses of each other.
        _redo.Push(Snapshot());
        Restore(_undo.Pop());
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push(Snapshot());
        Restore(_redo.Pop());
    }

    public void Commit()
    {
        InvalidateVisual();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    internal void SelectObject(Annotation a) => Select(a.Id);

    private void Select(Guid? id)
    {
        _selected = id;
        InvalidateVisual();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Places already-built annotations (a picked cursor, an image, a stamp). Drawn
    /// marks stack with their original order preserved, so an arrow drawn first will not pop
    /// above a cursor placed afterwards; only explicit Send to back / Bring to front moves one
    /// over another.</summary>
    public void AddAnnotations(IEnumerable<Annotation> items, bool select = false)
    {
        var list = items.ToList();
        // An empty list records no undo step.
        if (_doc is null || list.Count == 0) return;
        BeginChange();
        _doc.Page.Objects.AddRange(list);
        // The last item is the one selected. Lift and ReplaceTextAsync rely on this to select the
        // image or label that sits above its fill.
        if (select) Select(list[^1].Id);
        Commit();
    }

    /// <summary>Applies a change to the selected object as one undoable step.</summary>
    public void ApplyToSelection(Action<Annotation> change)
    {
        var a = Selected;
        if (a is null) return;
        BeginChange();
        change(a);
        Commit();
    }

    public void DeleteSelected()
    {
        if (_doc is null || _selected is null) return;
        BeginChange();
        _doc.Page.Objects.RemoveAll(o => o.Id == _selected);
        Select(null);
        Commit();
    }

    public void DuplicateSelected()
    {
        var a = Selected;
        if (a is null) return;
        var copy = a.DeepClone();
        // A 16px offset keeps the copy from sitting exactly on top of the original.
        copy.Offset(16, 16);
        // step badges keep counting
        if (copy.Kind == ShapeKind.Step)
            copy.Step = _doc!.Page.Objects.Where(o => o.Kind == ShapeKind.Step).Max(o => o.Step) + 1;
        AddAnnotations([copy], select: true);
    }

    public void Reorder(bool toFront)
    {
        if (_doc is null || Selected is not { } a) return;
        BeginChange();
        // The list order is the drawing order: index 0 is drawn first, at the back, and the end of
        // the list is drawn on top.
        _doc.Page.Objects.Remove(a);
        if (toFront) _doc.Page.Objects.Add(a);
        else _doc.Page.Objects.Insert(0, a);
        Commit();
    }

    private Point OnPicture(Point q) => _doc is null
        ? q
        : new Point(Math.Clamp(q.X, 0, _doc.Original.PixelWidth), Math.Clamp(q.Y, 0, _doc.Original.PixelHeight));

    public void ClearCrop()
    {
        if (_doc?.Page.Crop is null) return;
        BeginChange();
        _doc!.Page.Crop = null;
        Commit();
    }

    // ---- pointer handling ---------------------------------------------------

    protected override void OnRender(DrawingContext dc)
    {
        if (_doc is null) return;
        Renderer.DrawDocument(dc, _doc, false);
        if (_draft is not null) Renderer.DrawAnnotation(dc, _draft, _doc.Original);

        var crop = _cropDraft ?? (_doc.Page.Crop is { } c0 ? new Rect(c0.X, c0.Y, c0.Width, c0.Height) : (Rect?)null);
        if (crop is { } c)
        {
            // dim what will be cut away, leave the keeper clear
            var dim = new SolidColorBrush(Color.FromArgb(0x96, 0, 0, 0));
            dc.DrawGeometry(dim, null, new CombinedGeometry(
                GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(0, 0, Width, Height)),
                new RectangleGeometry(c)));
            dc.DrawRectangle(null, new Pen(Brushes.White, 1.5) { DashStyle = DashStyles.Dash }, c);
        }
        if (_liftDraft is { } lift)
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(40, 62, 99, 221)),
                new Pen(new SolidColorBrush(Color.FromRgb(62, 99, 221)), 1.5) { DashStyle = DashStyles.Dash }, lift);
        }

        if (Selected is { } sel)
        {
            var accent = new SolidColorBrush(Color.FromRgb(62, 99, 221));
            var b = HitBounds(sel);
            b.Inflate(5, 5);
            dc.DrawRectangle(null, new Pen(accent, 1.5) { DashStyle = DashStyles.Dash }, b);
            var hs = HandleSize();
            foreach (var (_, p) in Handles(sel))
                dc.DrawRectangle(Brushes.White, new Pen(accent, 1.5),
                    new Rect(p.X - hs / 2, p.Y - hs / 2, hs, hs));
        }
    }

    enum Handle { None, Move, P1, P2, N, S, E, W, NE, NW, SE, SW }

    /// <summary>Constant-size handle metric: 9 screen pixels regardless of zoom (a 5dp handle at
    /// a 25% fit is 1.25 screen pixels, then hardware-downscaled into unreadable mush). The
    /// AnnotationSurface sits in a ScaleTransform chain; the cumulative scale is read from its
    /// transform to the window root.</summary>
    private double HandleSize()
    {
        var root = Window.GetWindow(this) is { } w ? (Visual)w : this;
        var t = TransformToAncestor(root);
        // When no ancestor transform can be read, m is 0 and the handle falls back to 9 units.
        double m = t is Transform tt ? tt.Value.M11 : 0.0;
        // Example: at a 25% fit m is 0.25, so the handle is 36 picture pixels and shows as 9 on
        // screen.
        return m > 0 ? 9 / m : 9;
    }

    private static bool Resizable(Annotation a) => a.Kind is ShapeKind.Rect or ShapeKind.Highlight
        or ShapeKind.Redact or ShapeKind.Ellipse or ShapeKind.Magnify or ShapeKind.Spotlight
        or ShapeKind.Fill or ShapeKind.Simplify or ShapeKind.Image or ShapeKind.Cursor or ShapeKind.Shape;

    private static IEnumerable<(Handle, Point)> Handles(Annotation a)
    {
        if (a.Kind is ShapeKind.Arrow or ShapeKind.Line)
        {
            yield return (Handle.P1, new Point(a.X1, a.Y1));
            yield return (Handle.P2, new Point(a.X2, a.Y2));
            yield break;
        }
        if (!Resizable(a)) yield break;
        var r = a.Bounds;
        yield return (Handle.NW, r.TopLeft); yield return (Handle.NE, r.TopRight);
        yield return (Handle.SW, r.BottomLeft); yield return (Handle.SE, r.BottomRight);
        yield return (Handle.N, new Point(r.X + r.Width / 2, r.Top));
        yield return (Handle.S, new Point(r.X + r.Width / 2, r.Bottom));
        yield return (Handle.W, new Point(r.Left, r.Y + r.Height / 2));
        yield return (Handle.E, new Point(r.Right, r.Y + r.Height / 2));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Double-clicking a drawn text, a label or a callout edits its text in place,
        // whatever tool is active.
        if (e.ClickCount == 2 && EditAt(e.GetPosition(this)))
        {
            e.Handled = true;
            return;
        }
        // Before the capture: the sign-in nudge may disable the window.
        if (Tool != Tool.Select) EditStarting?.Invoke(this, EventArgs.Empty);
        CaptureMouse();
        PointerDown(e.GetPosition(this));
        // Tools that act on the click alone clear _dragging. Capture is released at once so later
        // moves are not held by this element.
        if (!_dragging) ReleaseMouseCapture();
        e.Handled = true;
    }

    internal void PointerDown(Point at)
    {
        if (_doc is null) return;
        Focus();
        // Every drag point is clamped to the surface, so drafts never extend beyond the picture.
        _down = _last = Clamp(at);
        _dragging = true;
        _moved = false;
        _changeOpen = false;

        // hit-test handles first, then objects
        if (Selected is { } sel)
        {
            var b = HitBounds(sel);
            // On a small annotation the fixed 9px handle would swallow the whole box (a 16px
            // step badge is nothing but handles), so the radius never outgrows half the box.
            double tol = Math.Min(HandleSize() * 1.6, Math.Max(4, Math.Min(b.Width, b.Height) / 3));
            // Chebyshev distance: the square handle is hit anywhere inside a square of half-width
            // tol around it. The nearest handle wins when several lie within tol.
            var hit = Handles(sel).Select(h => (h.Item1, d: Math.Max(Math.Abs(h.Item2.X - _down.X), Math.Abs(h.Item2.Y - _down.Y))))
                .OrderBy(x => x.d).FirstOrDefault();
            if (hit.Item1 != Handle.None && hit.d <= tol)
            { _handle = hit.Item1; return; }
        }

        _handle = Handle.None;
        switch (Tool)
        {
            case Tool.Select:
            case Tool.Move:
            case Tool.Replace:
                // LastOrDefault takes the topmost object, since later objects are drawn over
                // earlier ones. Replace hits only Text and Label objects, Move also a lifted image.
                var hitObj = _doc.Page.Objects.LastOrDefault(o =>
                    (Tool == Tool.Select || o.Kind is ShapeKind.Text or ShapeKind.Label
                     || (Tool == Tool.Move && o.Kind == ShapeKind.Image))
                    && Inflated(HitBounds(o), 6).Contains(_down));
                Select(hitObj?.Id);
                _handle = hitObj is null ? Handle.None : Handle.Move;
                if (hitObj is null && Tool != Tool.Select)
                {
                    // Move lifts what is under the click, or what a drag frames; the text tool
                    // retypes the recognised line under the click.
                    if (Tool == Tool.Move) _liftDraft = new Rect(_down, _down);
                    else
                    {
                        _dragging = false;
                        // The task is not awaited. It runs the host prompt and the OCR step.
                        // LastReplace exposes the task so a caller can await its result.
                        LastReplace = ReplaceTextAsync(_down);
                    }
                }
                break;
            case Tool.Text:
                _dragging = false;
                if (PromptText?.Invoke() is { } txt && !string.IsNullOrWhiteSpace(txt))
                    AddAnnotations([New(ShapeKind.Text, a => a.Text = txt)], true);
                break;
            case Tool.Step:
            {
                _dragging = false;
                // DefaultIfEmpty(0) makes the first badge number 1.
                var nextStep = (_doc.Page.Objects.Where(o => o.Kind == ShapeKind.Step).Select(o => o.Step).DefaultIfEmpty(0).Max()) + 1;
                AddAnnotations([New(ShapeKind.Step, a => { a.Step = nextStep; a.StepFormat = Style.StepFormat; })], true);
                break;
            }
            case Tool.Stamp:
                _dragging = false;
                AddAnnotations([New(ShapeKind.Stamp, a => a.Glyph = Style.Glyph)], true);
                break;
            // draft shapes
            case Tool.Crop:
                _cropDraft = new Rect(_down, _down);
                break;
            case Tool.CutOut:
                _liftDraft = new Rect(_down, _down);
                break;
            case Tool.Callout:
                // A callout starts with its anchor at the press point. The dragged point X1/Y1
                // becomes the bubble centre.
                _draft = New(ShapeKind.Callout, a => { a.Points = [_down.X, _down.Y]; a.Text = "…"; });
                break;
            case Tool.Shape:
                _draft = New(ShapeKind.Shape, a => a.ShapeName = Style.ShapeName);
                break;
            case Tool.Pen:
                _draft = New(ShapeKind.Pen, a => a.Points = [_down.X, _down.Y]);
                break;
            default:
                _draft = New(Tool switch
                {
                    Tool.Arrow => ShapeKind.Arrow,
                    Tool.Line => ShapeKind.Line,
                    Tool.Rect => ShapeKind.Rect,
                    Tool.Ellipse => ShapeKind.Ellipse,
                    Tool.Highlight => ShapeKind.Highlight,
                    Tool.Magnify => ShapeKind.Magnify,
                    Tool.Spotlight => ShapeKind.Spotlight,
                    Tool.Fill => ShapeKind.Fill,
                    Tool.Simplify => ShapeKind.Simplify,
                    _ => ShapeKind.Redact,
                });
                break;
        }
    }

    private Annotation New(ShapeKind kind, Action<Annotation>? init = null)
    {
        var a = new Annotation
        {
            Kind = kind,
            X1 = _down.X, Y1 = _down.Y, X2 = _down.X, Y2 = _down.Y,
            Color = kind == ShapeKind.Highlight ? "#FFE629" : kind == ShapeKind.Simplify ? "#B9BBC6" : Style.Color,
            Stroke = Style.Stroke,
            FontSize = Style.FontSize,
            Opacity = Style.Opacity,
            Bold = Style.Bold,
            Shadow = Style.Shadow,
            Redact = Style.Redact,
            ArrowStyle = Style.ArrowStyle,
            Filled = Style.Filled,
        };
        init?.Invoke(a);
        return a;
    }

    protected override void OnMouseMove(MouseEventArgs e) => PointerMove(e.GetPosition(this));

    internal void PointerMove(Point at)
    {
        var p = Clamp(at);
        if (!_dragging || _doc is null)
        {
            // hover cursor feedback
            if (Selected is { } s && Handles(s).Any(h => (h.Item2 - p).Length < HandleSize() * 1.6))
                Cursor = Cursors.SizeAll;
            else
                Cursor = Tool == Tool.Select ? Cursors.Arrow : Cursors.Cross;
            return;
        }
        // The 2px threshold tells a click apart from a drag. It is measured from the press point,
        // not from the previous move.
        _moved |= (p - _down).Length > 2;
        // Moves are applied as deltas from the last point, so moving a body keeps the original
        // grab offset.
        var d = p - _last;
        _last = p;

        if (_handle != Handle.None)
        {
            if (Selected is { } a)
            {
                // The undo snapshot is taken only once the pointer has travelled more than 2px, so
                // a plain click on a handle records no undo step. Selected is read again after
                // BeginChange so the edit applies to the live object.
                if (!_changeOpen && _moved) { BeginChange(); _changeOpen = true; a = Selected!; }
                // Until the drag threshold is passed, handle drags change nothing.
                if (!_changeOpen) return;
                switch (_handle)
                {
                    case Handle.Move:
                        a.Offset(d.X, d.Y);
                        break;
                    case Handle.P1: a.X1 = p.X; a.Y1 = p.Y; break;
                    case Handle.P2: a.X2 = p.X; a.Y2 = p.Y; break;
                    default:
                    {
                        var r = a.Bounds;
                        double l = r.Left, t = r.Top, ri = r.Right, b = r.Bottom;
                        // Each edge stops 4px short of the opposite edge, so a resize never
                        // inverts the box or shrinks it below 4px.
                        if (_handle is Handle.W or Handle.NW or Handle.SW) l = Math.Min(p.X, ri - 4);
                        if (_handle is Handle.E or Handle.NE or Handle.SE) ri = Math.Max(p.X, l + 4);
                        if (_handle is Handle.N or Handle.NW or Handle.NE) t = Math.Min(p.Y, b - 4);
                        if (_handle is Handle.S or Handle.SW or Handle.SE) b = Math.Max(p.Y, t + 4);
                        a.X1 = l; a.Y1 = t; a.X2 = ri; a.Y2 = b;
                        break;
                    }
                }
            }
        }
        else if (Tool == Tool.Crop && _cropDraft is not null)
            _cropDraft = new Rect(OnPicture(_down), OnPicture(p));
        else if ((Tool == Tool.Move || Tool == Tool.CutOut) && _liftDraft is not null)
            _liftDraft = new Rect(_down, p);
        else if (_draft is not null)
        {
            if (_draft.Kind == ShapeKind.Pen) { _draft.Points.Add(p.X); _draft.Points.Add(p.Y); }
            else
            {
                bool constrain = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                                 && _draft.Kind is ShapeKind.Rect or ShapeKind.Ellipse or ShapeKind.Magnify;
                if (constrain)
                {
                    // a circle and a square are usually what was meant (shift, as everywhere)
                    var side = Math.Max(Math.Abs(p.X - _down.X), Math.Abs(p.Y - _down.Y));
                    // Sign keeps the drag direction. A zero-sign axis gives a degenerate box,
                    // which PointerUp then throws away.
                    _draft.X2 = _down.X + Math.Sign(p.X - _down.X) * side;
                    _draft.Y2 = _down.Y + Math.Sign(p.Y - _down.Y) * side;
                }
                else if (_draft.Kind == ShapeKind.Callout)
                { _draft.X1 = p.X; _draft.Y1 = p.Y; _draft.X2 = p.X; _draft.Y2 = p.Y; }
                else { _draft.X2 = p.X; _draft.Y2 = p.Y; }
            }
        }
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        ReleaseMouseCapture();
        PointerUp();
    }

    internal void PointerUp()
    {
        if (!_dragging) return;
        _dragging = false;
        if (_doc is null) return;

        if (_handle != Handle.None)
        {
            _handle = Handle.None;
            // Arrows and lines keep their point order, because P1 and P2 are the tail and the
            // head.
            if (_changeOpen && Selected is { } a && a.Kind is not (ShapeKind.Arrow or ShapeKind.Line))
                Normalize(a);
            if (_changeOpen) Commit();
        }
        else if (Tool == Tool.CutOut && _liftDraft is { } cut)
        {
            _liftDraft = null;
            // A cut-out needs only one side longer than 4px, since the band comes from a single
            // axis.
            if (cut.Width > 4 || cut.Height > 4)
            {
                // The longer axis decides: a wider-than-tall stroke is a horizontal band to cut.
                bool horiz = cut.Width >= cut.Height;
                // Example: a 200×30 drag from y=40 to y=70 cuts rows 40 to 70 across the full
                // width.
                int from = (int)(horiz ? cut.Top : cut.Left), to = (int)(horiz ? cut.Bottom : cut.Right);
                ImageEdit(d => ImageOps.CutOut(d, horiz, from, to, Style.Seam));
            }
            InvalidateVisual();
        }
        else if (Tool == Tool.Move && _liftDraft is { } m)
        {
            _liftDraft = null;
            // A framed drag bigger than 6×6 lifts exactly that rectangle. A click or a thin drag
            // lets SmartMove pick the element under the press point.
            Lift(m.Width > 6 && m.Height > 6 ? m : SmartMove.ElementAt(_doc.Original, _doc.Meta.OcrWords, _down));
        }
        else if (Tool == Tool.Crop && _cropDraft is { } c)
        {
            _cropDraft = null;
            if (c.Width > 8 && c.Height > 8)
            {
                // Both edges are rounded, not the width, so the kept rectangle lines up with the
                // rounded pixel grid.
                int x = (int)Math.Round(c.X), y = (int)Math.Round(c.Y);
                var keep = new Int32Rect(x, y, (int)Math.Round(c.Right) - x, (int)Math.Round(c.Bottom) - y);
                ImageEdit(d => ImageOps.Crop(d, keep));
                Cropped?.Invoke(this, EventArgs.Empty);
            }
            InvalidateVisual();
        }
        else if (_draft is { Kind: ShapeKind.Callout } cd)
        {
            // a callout needs its words straight away: ask, then size the bubble around the text
            _draft = null;
            if (PromptText?.Invoke() is { } note && !string.IsNullOrWhiteSpace(note))
            {
                cd.Text = note;
                var box = Renderer.CalloutBox(cd);
                // Before this line X1/Y1 is the bubble centre. Subtracting half the text box turns
                // it into the top-left corner.
                cd.X1 -= box.Width / 2; cd.Y1 -= box.Height / 2; cd.X2 = cd.X1; cd.Y2 = cd.Y1;
                AddAnnotations([cd], select: true);
            }
            InvalidateVisual();
        }
        else if (_draft is { } d)
        {
            _draft = null;
            if (d.Kind == ShapeKind.Pen)
            {
                // A pen stroke needs at least two points, since each point is two numbers.
                if (d.Points.Count >= 4)
                {
                    // a stroke's handles follow its drawn extent
                    var bb = Bounds(d.Points); d.X1 = bb.Left; d.Y1 = bb.Top; d.X2 = bb.Right; d.Y2 = bb.Bottom;
                    AddAnnotations([d], select: true);
                }
            }
            else
            {
                if (d.Kind is not (ShapeKind.Arrow or ShapeKind.Line)) Normalize(d);
                bool big = d.Kind is ShapeKind.Arrow or ShapeKind.Line
                    ? (new Point(d.X1, d.Y1) - new Point(d.X2, d.Y2)).Length > 6
                    : d.Bounds.Width > 3 && d.Bounds.Height > 3;
                // A shape is added only if the pointer actually moved and the result is larger
                // than a few pixels, so stray clicks add nothing.
                if (_moved && big) AddAnnotations([d], select: true);
            }
            InvalidateVisual();
        }
    }

    /// <summary>Lifts a smart-move element out of the picture: a fill underneath, the content as
    /// a movable image on top. Selects it so deliberate moving starts immediately.</summary>
    public Annotation? Lift(Rect area)
    {
        if (_doc is null) return null;
        // The area is clipped to the picture. A result under 2px on either side lifts nothing.
        var r = Rect.Intersect(area, new Rect(0, 0, _doc.Original.PixelWidth, _doc.Original.PixelHeight));
        if (r.IsEmpty || r.Width < 2 || r.Height < 2) return null;
        var fill = new Annotation { Kind = ShapeKind.Fill, X1 = r.X, Y1 = r.Y, X2 = r.Right, Y2 = r.Bottom, Reason = "smart-move" };
        var image = new Annotation
        {
            Kind = ShapeKind.Image, X1 = r.X, Y1 = r.Y, X2 = r.Right, Y2 = r.Bottom,
            SrcX = r.X, SrcY = r.Y, SrcW = r.Width, SrcH = r.Height,
        };
        // The fill is added before the image, so it is drawn underneath and hides the original
        // pixels behind the movable copy.
        AddAnnotations([fill, image], select: true);
        return image;
    }

    /// <summary>Retypes the recognised line under the point: a fill covers the old words and a
    /// label with the corrected text, in the line's own ink colour, goes on top. The label keeps
    /// the old words as "was: X".</summary>
    internal async Task<Annotation?> ReplaceTextAsync(Point p)
    {
        if (_doc is null) return null;
        // OCR runs on demand only when no words are known yet.
        if (_doc.Meta.OcrWords.Count == 0 && EnsureOcr is { } ensure) await ensure();
        if (SmartMove.TextLineAt(_doc.Meta.OcrWords, p) is not { } line) return null;
        var (box, text) = line;

        // A cancelled prompt or unchanged text adds nothing and records no undo step.
        if (EditText?.Invoke(text) is not { } updated || updated == text) return null;

        var area = box;
        // The fill is padded 3px by 2px so the edges of the old glyphs are covered too.
        area.Inflate(3, 2);
        var ink = SmartMove.Colors(_doc.Original, area).Item2;
        var fill = new Annotation { Kind = ShapeKind.Fill, X1 = area.X, Y1 = area.Y, X2 = area.Right, Y2 = area.Bottom, Reason = "text-replace" };
        var label = new Annotation
        {
            Kind = ShapeKind.Label,
            Text = updated,
            Color = ink,
            FontSize = SmartMove.FontSizeFor(box.Height),
            Bold = false,
            Font = "Segoe UI",
            X1 = box.X, Y1 = area.Y, X2 = Math.Max(area.Right, box.X + 10), Y2 = area.Bottom,
            Reason = "was: " + text,
        };
        AddAnnotations([fill, label], select: true);
        return label;
    }

    /// <summary>Double-click edits existing text in place: re-running OCR on your own output.</summary>
    internal bool EditAt(Point p)
    {
        if (_doc is null || EditText is null) return false;
        var hit = _doc.Page.Objects.LastOrDefault(o =>
            o.Kind is ShapeKind.Text or ShapeKind.Label or ShapeKind.Callout && Inflated(HitBounds(o), 4).Contains(p));
        if (hit is null) return false;
        Select(hit.Id);
        // A cancelled or unchanged edit still counts as handled, so the double-click does not fall
        // through to the tool.
        if (EditText(hit.Text ?? "") is not { } t || t == hit.Text) return true;
        ApplyToSelection(a => a.Text = t);
        return true;
    }

    // ---- selection manipulation --------------------------------------------

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Backspace deletes as well as Delete.
        if (e.Key is Key.Delete or Key.Back) { DeleteSelected(); e.Handled = true; return; }
        if (e.Key == Key.Escape) { Select(null); e.Handled = true; return; }
        // The "is" pattern binds first, so Selected is checked only for Left, while the other
        // arrow keys always nudge. ApplyToSelection ignores the call when nothing is selected.
        if (Selected is not null && e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            // arrow keys nudge, shift = bigger step
            double step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
            // Every nudge is its own undo step.
            ApplyToSelection(a => a.Offset(
                e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0,
                e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0));
            e.Handled = true;
        }
    }

    private Point Clamp(Point p) => new(
        Math.Clamp(p.X, 0, Width), Math.Clamp(p.Y, 0, Height));

    private static void Normalize(Annotation a)
    {
        var r = a.Bounds;
        a.X1 = r.Left; a.Y1 = r.Top; a.X2 = r.Right; a.Y2 = r.Bottom;
    }

    private static Rect Bounds(List<double> pts)
    {
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        for (int i = 0; i < pts.Count; i += 2)
        {
            minX = Math.Min(minX, pts[i]); maxX = Math.Max(maxX, pts[i]);
            minY = Math.Min(minY, pts[i + 1]); maxY = Math.Max(maxY, pts[i + 1]);
        }
        // A single-axis stroke is given a 1px extent so its bounds are never empty.
        return new Rect(minX, minY, Math.Max(1, maxX - minX), Math.Max(1, maxY - minY));
    }

    private static Rect Inflated(Rect r, double by) { r.Inflate(by, by); return r; }

    private static Rect HitBounds(Annotation a)
    {
        switch (a.Kind)
        {
            case ShapeKind.Step:
            {
                double d = Renderer.StepDiameter(a);
                return new Rect(a.X1 - d / 2, a.Y1 - d / 2, d, d);
            }
            case ShapeKind.Stamp:
                if (a.Glyph?.StartsWith("badge:") == true) return Renderer.BadgeBounds(a);
                if (a.Glyph?.StartsWith("cursor:") == true)
                {
                    double s = Renderer.CursorScale(a);
                    // An 18×22 box matches the cursor glyph at scale 1.
                    return new Rect(a.X1, a.Y1, 18 * s, 22 * s);
                }
                double sz = a.FontSize * 2.4;
                return new Rect(a.X1 - sz / 2, a.Y1 - sz / 2, sz, sz);
            case ShapeKind.Callout:
                return Renderer.CalloutBox(a);
            case ShapeKind.Label:
            {
                var t = Renderer.LabelText(a, Brushes.Black);
                return new Rect(a.X1, a.Y1, Math.Max(t.Width, a.X2 - a.X1), Math.Max(t.Height, a.Y2 - a.Y1));
            }
            case ShapeKind.Text:
                var ft = Renderer.Text(a.Text ?? "", a.FontSize, Brushes.Black, a.Bold);
                // The padding matches the space the text is drawn with, so clicks on its margin
                // still hit it.
                return new Rect(a.X1, a.Y1, ft.Width + 20, ft.Height + 12);
            default:
                return a.Bounds;
        }
    }
}
