using System.Windows;
using System.Windows.Input;

namespace Clip.Capture;

/// <summary>The overlay's keys.</summary>
public sealed partial class RegionSelectWindow
{
    /// <summary>The hint shown before S started typing a size.</summary>
    private string? _hintBefore;

    private void OnKey(object sender, KeyEventArgs e)
    {
        e.Handled = true;
        switch (e.Key)
        {
            case Key.Escape:
                if (_typing is not null) { _typing = null; _hintText.Text = _hintBefore ?? ""; return; }
                Result = null;
                Close();
                return;
            case Key.Enter:
                if (_typing is not null) ApplyTypedSize();
                else if (_opt.Multiple) FinishMultiple();
                // A drag or the fixed frame is taken where it stands; otherwise Enter is the whole screen, as the hint says.
                else if ((_fixed is not null || _start is not null) && _current.Width >= 4 && _current.Height >= 4) Take();
                else Finish(new Selection(_vs, null));
                return;
            case Key.Back:
                if (_typing is not null)
                {
                    if (_typing.Length > 0) _typing = _typing[..^1];
                    ShowTyping();
                }
                else if (_opt.Multiple && _areas.Count > 0)
                {
                    _areas.RemoveAt(_areas.Count - 1);
                    _canvas.Children.Remove(_areaFrames[^1]);
                    _areaFrames.RemoveAt(_areaFrames.Count - 1);
                    _hintText.Text = _areas.Count == 0
                        ? "Drag each area you want · Backspace = undo last · Enter = done · Esc = cancel"
                        : $"{_areas.Count} area{(_areas.Count == 1 ? "" : "s")} · drag another · Backspace = undo last · Enter = done";
                }
                return;
            case Key.S when _typing is null && !_opt.Multiple && _fixed is null:
                _hintBefore = _hintText.Text;
                _typing = "";
                ShowTyping();
                return;
            case Key.C when _typing is null:
                PickColor();
                return;
            case Key.Left or Key.Right or Key.Up or Key.Down when _fixed is not null && _current.Width > 0:
                // One pixel a press, ten with Shift; the frame stays on the screen.
                var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
                var dx = e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0;
                var dy = e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0;
                _current = new Int32Rect(
                    Math.Clamp(_current.X + dx, _vs.X, _vs.X + _vs.Width - _current.Width),
                    Math.Clamp(_current.Y + dy, _vs.Y, _vs.Y + _vs.Height - _current.Height),
                    _current.Width, _current.Height);
                UpdateVisuals();
                return;
        }
        e.Handled = false;
    }
}
