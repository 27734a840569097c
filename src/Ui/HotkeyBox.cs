/*
 * Records a keyboard shortcut into a read-only text box and converts between its text form and
 * Win32 hotkey values. Key presses go to HotkeyText.Format. A finished combination is stored
 * through Set, which raises Changed. HotkeyText.TryParse reads that text back into modifier flags
 * and a virtual-key code, using the same '+'-joined names that Format writes.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Clip.Ui;

/// <summary>A box that records a key combination: it shows the combo as Windows writes it (Ctrl+Shift+S).</summary>
public sealed class HotkeyBox : TextBox
{
    public event EventHandler? Changed;

    public HotkeyBox(string value)
    {
        Text = value ?? "";
        // Read-only keeps typed characters out of the text, while PreviewKeyDown still sees every
        // key.
        IsReadOnly = true;
        IsReadOnlyCaretVisible = false;
        MinWidth = 150;
        Cursor = Cursors.Hand;
        ToolTip = "Click, then press the shortcut (e.g. Ctrl+Alt+K). Backspace clears it.";

        PreviewKeyDown += (_, e) =>
        {
            // While Alt is held, the pressed key arrives as Key.System with the real key in
            // SystemKey, so Alt+K is read as K.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Clearing works with or without modifiers held and also raises Changed.
            if (key == Key.Back || key == Key.Delete) { Set(""); e.Handled = true; return; }
            // Tab and Escape are left unhandled so they keep their normal keyboard behaviour.
            if (key is Key.Tab or Key.Escape) return;

            string? combo = HotkeyText.Format(Keyboard.Modifiers, key);
            // The key is swallowed even when nothing is recorded.
            e.Handled = true;
            if (combo is null) return;                                      // still only modifiers held
            // A key without modifiers is accepted only if it is F1 to F24. A lone K is ignored,
            // while a lone F5 is stored.
            if (Keyboard.Modifiers == ModifierKeys.None && (key < Key.F1 || key > Key.F24)) return;
            Set(combo);
        };
    }

    /// <summary>
    /// Changed fires on every call, even when the text is unchanged.
    /// </summary>
    public void Set(string text) { Text = text; Changed?.Invoke(this, EventArgs.Empty); }
}

/// <summary>Writes and reads hotkeys the way Windows does: "Ctrl+Shift+S".</summary>
public static class HotkeyText
{
    public static bool TryParse(string text, out uint mods, out uint vk)
    {
        mods = 0; vk = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Parts are trimmed and empty parts dropped, so " ctrl + k " parses. Order does not
        // matter, and a later non-modifier part overwrites the earlier key.
        foreach (string raw in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string part = raw.ToLowerInvariant();
            switch (part)
            {
                case "ctrl" or "control": mods |= 2u; break;   // MOD_CONTROL
                case "alt": mods |= 1u; break;                 // MOD_ALT
                case "shift": mods |= 4u; break;               // MOD_SHIFT
                case "win": mods |= 8u; break;                 // MOD_WIN
                default:
                    // A single letter or digit maps to its uppercase character code, which matches
                    // the Win32 virtual-key code for A to Z and 0 to 9. Other names, such as F5,
                    // go through the Key enum.
                    if (raw.Length == 1 && char.IsLetterOrDigit(raw[0])) vk = char.ToUpperInvariant(raw[0]);
                    else if (Enum.TryParse<Key>(raw, ignoreCase: true, out Key k)) vk = (uint)KeyInterop.VirtualKeyFromKey(k);
                    else return false;
                    break;
            }
        }
        // A string of modifiers alone, like "Ctrl+Shift", fails because no key was set.
        return vk != 0;
    }

    public static string? Format(ModifierKeys mods, Key key)
    {
        // A modifier on its own returns null, so the box waits for the real key.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or
                   Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.System) return null;

        var parts = new List<string>();
        // Modifiers are always written in the order Ctrl, Alt, Shift, Win, whatever order they
        // were pressed in.
        if (mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (mods.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (mods.HasFlag(ModifierKeys.Windows)) parts.Add("Win");

        // Top-row digits arrive as D0–D9; spell those as the bare digit.
        string name = key switch
        {
            >= Key.D0 and <= Key.D9 => ((int)key - (int)Key.D0).ToString(),
            _ => key.ToString(),
        };
        // Keys other than digits use their Key enum name, which TryParse's Enum.TryParse reads
        // back.
        parts.Add(name);
        return string.Join("+", parts);
    }
}
