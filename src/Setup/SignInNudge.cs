namespace Clip.Setup;

using Clip.Ai;

/// <summary>Progressive sign-in. If the person has never signed in they are not walked through a
/// window at the start: they see it once, gently, the moment they try to edit, because that is when
/// they have understood what Solvivan is for. A past step does not earn a trip: asking again has to be
/// worth it, so it waits a while between tries.</summary>
public static class SignInNudge
{
    /// <summary>Between one attempt and the next.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromDays(7);

    /// <summary>Leave the flow working and never put the window on screen.</summary>
    internal static bool Off;

    /// <summary>
    /// True only when the nudge may show: it is not switched off, Microsoft sign-in is available,
    /// nobody is signed in yet, and a full Every has passed since the last ask.
    /// </summary>
    public static bool Due
    {
        get
        {
            // Any one of these ends it before the settings are read, so a signed-in person never
            // costs a settings load.
            if (Off || !MicrosoftSignIn.Available || Account.SignedIn)
            {
                return false;
            }
            // A null stamp means the person has never been asked, so the first try is always due.
            var last = AiSettings.Load().SignInNudgeAt;
            // Local clock difference, e.g. asked Monday 09:00 means due again from the next Monday
            // 09:00 (exactly 7 days counts).
            return last is null || DateTime.Now - last.Value >= Every;
        }
    }

    /// <summary>Asked in front of the person before they open an editor, with proper artwork and one
    /// way through. Once per <see cref="Every"/>; while a window is already up, nothing more is
    /// asked, so it never doubles up.</summary>
    public static void BeforeEdit(System.Windows.Window over)
    {
        // A window that is already visible already covers this ask; showing it again here would
        // stack a second one over the editor.
        if (!Due || AccountWindow.Open is { IsVisible: true })
        {
            return;
        }
        // The stamp is saved before the window shows, so the week starts on being asked, whatever
        // the answer or even if the app stops mid-way.
        var settings = AiSettings.Load();
        settings.SignInNudgeAt = DateTime.Now;
        settings.Save();
        var window = AccountWindow.Present(AccountWindow.Step.BeforeEdit, over);
        // Sits in front of the editor until the person answers it.
        over.IsEnabled = false;
        // Closing is the only way out, whether by sign-in, by skipping or by Escape, so this is
        // the one place the editor comes back.
        window.Closed += (_, _) =>
        {
            over.IsEnabled = true;
            // Activate is only called while the editor is still visible; a hidden editor is left
            // where it is.
            if (over.IsVisible)
            {
                over.Activate();
            }
        };
    }
}
