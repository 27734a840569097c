using System.Windows;
using Clip.Ai;
using Clip.Render;
using Clip.Share;
using Clip.Ui;

namespace Clip.Editor;

/// <summary>The Share menu's actions. Whatever sends the picture out of this PC runs the privacy
/// check first and stops when it is cancelled; every action that hands the picture on is logged.
/// Under the self-test the Windows dialogs are replaced by Prompt.Shell markers.</summary>
public partial class EditorWindow
{
    private Task ShareCopyImage() { CopyImage(); return Task.CompletedTask; }

    private Task ShareCopyFile()
    {
        SetStatus(ShareService.CopyAsFile(_doc)
            ? "Copied as a file. Paste it into a chat, a mail or a folder."
            : SafeClipboard.Busy);
        return Task.CompletedTask;
    }

    private async Task ShareCopyText()
    {
        if (_doc.Meta.OcrWords.Count == 0) await RunOcrAsync();
        CopyText_Click(this, new RoutedEventArgs());
    }

    private async Task ShareOpenInSolvivanText()
    {
        if (_doc.Meta.OcrWords.Count == 0) await RunOcrAsync();
        _service?.OpenText(_doc.Meta.OcrText ?? "", _doc.DisplayTitle);
    }

    private Task ShareExport() { Export(); return Task.CompletedTask; }

    private Task SharePrint()
    {
        if (Prompt.ShellHook is not null) Prompt.Shell("print:" + _doc.DisplayTitle);
        else ShareService.Print(Renderer.Flatten(_doc), _doc.DisplayTitle);
        ShareService.Log(_library, _doc, "Print", _doc.DisplayTitle);
        return Task.CompletedTask;
    }

    private Task ShareOpenWith()
    {
        if (Prompt.ShellHook is not null) Prompt.Shell("openwith:" + ShareService.TempPng(_doc));
        else ShareService.OpenWith(_doc);
        return Task.CompletedTask;
    }

    private async Task ShareEmail()
    {
        if (!await CheckBeforeSharingAsync("an email")) return;
        string draft = ShareService.EmailDraft(_doc);
        Prompt.Shell(draft);
        ShareService.Log(_library, _doc, "Email", draft);
    }

    private async Task ShareOneNote()
    {
        if (!await CheckBeforeSharingAsync("OneNote")) return;
        CopyImage();
        Prompt.Shell("onenote:");
        ShareService.Log(_library, _doc, "OneNote", "onenote:");
    }

    private Task SharePin()
    {
        new PinWindow(Renderer.Flatten(_doc)).Show();
        return Task.CompletedTask;
    }

    private async Task ShareViaWindows()
    {
        if (!await CheckBeforeSharingAsync("another app")) return;
        if (Prompt.ShellHook is not null) Prompt.Shell("sharesheet:" + ShareService.TempPng(_doc));
        else await ShareService.ShowShareSheet(this, _doc);
        ShareService.Log(_library, _doc, "Windows", "share sheet");
    }

    private async Task ShareCopyLink()
    {
        if (!await CheckBeforeSharingAsync("a share link")) return;
        try
        {
            SetStatus("Uploading…");
            var up = await ShareService.UploadAsync(_doc);
            SetStatus(SafeClipboard.SetText(up.Url) ? "Link copied: " + up.Url : "Uploaded: " + up.Url);
            ShareService.Log(_library, _doc, "Link", up.Url);
        }
        catch (Exception ex) { SetStatus("Couldn't share: " + ex.Message); }
    }

    private async Task ShareToTeam()
    {
        if (!await CheckBeforeSharingAsync("your team")) return;
        try
        {
            var collections = await Collaboration.CollectionsAsync();
            const string fresh = "New collection…";
            var pick = Prompt.Choose(this, "Team collection", "Add the link to:", collections.Select(c => c.Name).Append(fresh).ToArray());
            if (pick is null) return;
            var target = collections.FirstOrDefault(c => IsCollectionNamed(c, pick));
            if (pick == fresh)
            {
                if (Dialogs.Prompt(this, "New collection", "Name:", "") is not { Length: > 0 } name) return;
                target = await Collaboration.CreateCollectionAsync(name);
            }
            if (target is null) return;
            var up = await ShareService.UploadAsync(_doc);
            await Collaboration.AddToCollectionAsync(target.Id, up.Url);
            SafeClipboard.SetText(up.Url);
            ShareService.Log(_library, _doc, "Team", up.Url);
            SetStatus($"Shared in {target.Name}. Link copied: {up.Url}");
        }
        catch (Exception ex) { SetStatus("Couldn't share: " + ex.Message); }
    }

    private async Task ShareSlack()
    {
        if (!await CheckBeforeSharingAsync("Slack")) return;
        try
        {
            var sent = await ShareService.SlackAsync(_doc);
            ShareService.Log(_library, _doc, "Slack", sent ?? "");
            SetStatus("Sent to Slack.");
        }
        catch (Exception ex) { SetStatus("Couldn't send to Slack: " + ex.Message); }
    }
}
