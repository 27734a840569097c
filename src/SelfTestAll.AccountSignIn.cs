using System; using System.Collections.Generic; using System.Diagnostics; using System.Linq; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Media.Imaging; using Clip.Ai; using Clip.Editor; using Clip.Setup;
namespace Clip {
public static partial class SelfTestAll {
 private sealed partial class AccountRun {
 /// <summary>The sign-in picker offers Microsoft and "Not now" only. A Microsoft sign-in without an answer changes nothing; with one it signs in for about half a year, sends the version and closes the picker. Settings then show the signed-in row with Sign out.</summary>
 async Task<(bool ok, string detail)> AccountSignInAsync() {
  // A card left open by an earlier test would be reused by Present, so it is closed first and
  // allowed to settle before a fresh sign-in card is shown.
  AccountWindow.Open?.Close();
  await Settle();
  var card = AccountWindow.Present(AccountWindow.Step.SignIn, null);
  await Settle();
  var buttons = Descendants<Button>(card).ToList();
  bool picker = card.MicrosoftButton.IsVisible && !Descendants<TextBox>(card).Any()
   && !buttons.Any(b => TextOf(b).Contains("Google") || TextOf(b).Contains("Email"))
   && TextOf(card.NotNowButton) == "Not now"
   && card.Heading.Text == "Solvivan, never miss the moment" && card != null && !card.Topmost;
  Shot(card, "account-signin.png");
  // a Microsoft account picker closed without an answer leaves the card as it was
  pickerAnswer = null; await card.MicrosoftAsync();
  bool closedNotNow = Account.SignedIn==false && card.IsVisible && card.Status.Visibility!=Visibility.Visible;
  // a Microsoft answer signs in and closes the card
  pickerAnswer = Jwt(new { email = "lena.berg@example.com", given_name = "Lena", family_name = "Berg", name = "Lena Berg" });
  await card.MicrosoftAsync();
  await Settle();
  var account = Account.Current; var expires = AiSettings.Load().AccountExpires;
  double sessionDays = expires==null ? 0 : (expires.Value-DateTime.UtcNow).TotalDays;
  bool signedIn = account!=null && account.Email=="lena.berg@example.com" && account.FirstName=="Lena" && account.LastName=="Berg"
            && card.IsVisible==false && AccountWindow.Open==null;
  // The window from 178 to 181 days covers a session of about half a year, for example 180 days,
  // while allowing for clock drift and rounding between storing the expiry and reading it back.
  bool session = sessionDays>178 && sessionDays<181;
  bool versionSent = sb.LastVersion == Installer.CurrentVersion.ToString(3);
  // the settings page shows the one signed-in row, with Sign out under it
  Dialogs.WakeTaskHook = _ => {};
  var sett = new SettingsWindow(null, libraryRun.svc); sett.Show(); await Settle();
  bool settings = sett.AccountPanel.Visibility==Visibility.Visible && sett.AccountText.Text.Contains("lena.berg@example.com") && sett.AccountSignOut.IsVisible;
  sett.Close();
  return (picker && closedNotNow && signedIn && session && versionSent && settings,
          $"Microsoft only + Not now={picker}, closing the picker did nothing={closedNotNow}, signed in as {account?.FirstName} {account?.LastName} <{account?.Email}>={signedIn}, session {sessionDays:0} days={session}, version sent={versionSent}, Settings={settings}");
 }
 /// <summary>Once a week the sign-in card holds a new editor until its wait counts down; while held, the editor is disabled. The same week the editor opens at once; a week later the card is back and its Microsoft button signs in; signed in, no card is shown.</summary>
 async Task<(bool ok, string detail)> AccountWaitAndNudgeAsync() {
  // The real wait is saved before it is shortened to 3 seconds, and the result requires it to have
  // been 10, so any change to the default wait fails this test.
  int pause = AccountWindow.WaitSeconds; SignInNudge.Off=false; AccountWindow.WaitSeconds=3;
  // This fills a 320×200 Bgra32 image with one opaque colour, four bytes per pixel, as editor
  // content; it is frozen so the editors can share it.
  byte[] pix = new byte[320*200*4]; for (int i=0;i<pix.Length;i+=4){pix[i]=230;pix[i+1]=200;pix[i+2]=170;pix[i+3]=255;}
  var pic = BitmapSource.Create(320,200,96,96,PixelFormats.Bgra32,null,pix,320 * 4); pic.Freeze();
  try {
   // Clearing the last nudge time makes the card due on the next editor.
   Edit(st => st.SignInNudgeAt = null);
   var ed = MakeEditor(pic);
   await Settle(); await Task.Delay(300);
   var card = AccountWindow.Open;
   bool held = card!=null && card.Shown==AccountWindow.Step.BeforeEdit && card.Owner==ed
            && !ed.IsEnabled && !card.NotNowButton.IsEnabled && TextOf(card.NotNowButton).Contains("(") && card.MicrosoftButton.IsEnabled;
   if(card!=null) Shot(card,"account-before-edit.png");
   // This polls for up to 6 seconds, twice the 3-second wait, until Not now becomes enabled, and
   // stops early once it returns text.
   await Until(() => card!=null && card.NotNowButton.IsEnabled ? TextOf(card.NotNowButton) : null, 6000);
   bool greyed = card?.NotNowButton.IsEnabled==true && TextOf(card.NotNowButton)=="Continue without signing in";
   if(card!=null) Click(card.NotNowButton);
   await Settle();
   bool hidden = AccountWindow.Open==null && ed.IsEnabled;
   ed.Close(); await Settle();
   // the same week the editor opens at once
   var ed2 = MakeEditor(pic); await Settle(); await Task.Delay(300);
   bool endsAtOnce = AccountWindow.Open==null && ed2.IsEnabled;
   ed2.Close(); await Settle();
   // eight days later the card is back, and its Microsoft button signs in
   Edit(st => st.SignInNudgeAt = DateTime.Now.AddDays(-8));
   var ed3 = MakeEditor(pic);
   await Settle(); await Task.Delay(300);
   var heldAgain = AccountWindow.Open;
   pickerAnswer = Jwt(new { email = "lena.berg@example.com", given_name = "Lena", family_name = "Berg" });
   if(heldAgain!=null) await heldAgain.MicrosoftAsync();
   await Settle();
   bool signedInAnswer = heldAgain!=null && Account.SignedIn && AccountWindow.Open==null && ed3.IsEnabled;
   ed3.Close(); await Settle();
   // signed in, no card even after a month
   Edit(st => st.SignInNudgeAt = DateTime.Now.AddDays(-30));
   var ed4 = MakeEditor(pic);
   await Settle(); await Task.Delay(300);
   bool givesWay = AccountWindow.Open==null;
   ed4.Close(); await Settle();
   return (held && greyed && hidden && endsAtOnce && signedInAnswer && givesWay && pause==10,
           $"card over the editor, wait counting down={held}, unlocked={greyed}, then editing={hidden}, not again the same week={endsAtOnce}, a week later + one click signs in={signedInAnswer}, signed in → no card={givesWay}, wait {pause} s");
  } finally { SignInNudge.Off=true; AccountWindow.WaitSeconds=pause; AccountWindow.Open?.Close(); }
 }
 /// <summary>An editor over the picture, opened the way the nudge test opens one.</summary>
 EditorWindow MakeEditor(BitmapSource pic) { var p = new NudgePicture { pic = pic }; return libraryRun.NudgeWindow(ref p); }
 }
}
}
