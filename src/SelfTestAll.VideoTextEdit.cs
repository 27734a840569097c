/*
 * Tests the edit-by-text feature in two stages. First it runs the TextCut helpers on a hand-built
 * word list with known timings. Then it drives TextEditWindow end to end on a copy of the largest
 * .mp4 in the library, giving the copy a made-up eight-word transcript saved as SRT and as a word
 * file. The test removes fillers with the button and one word with the Delete key, snapshots the
 * window to a PNG and exports. All checks fold into one boolean, and the detail string reports
 * each check so a failure can be traced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Video;
using Windows.Media.Editing;
using Windows.Storage;
using Button = System.Windows.Controls.Button;
namespace Clip;public static partial class SelfTestAll{static async Task<(bool ok, string detail)> RunTextEdit(CaptureService s){
// Fillers "um," and "Uh" sit at indices 1 and 5, and the 2.4–5.0 s silence between "is" and
// "great." is the long pause that the clean cut must shorten.
var timedWords=new List<TranscriptWord>{
W(0.5,0.9,"So"),W(1.0,1.3,"um,"),W(1.4,1.9,"this"),W(2.0,2.4,"is"),W(5.0,5.6,"great."),W(5.7,6.1,"Uh"),W(6.2,6.8,"really.")};
// With nothing marked, the kept ranges must add up to the full 8 s.
var allKept=Video.TextCut.KeepRanges(timedWords,new HashSet<int>(),TimeSpan.FromSeconds(8),false,0.8);
var umHits=Enumerable.Range(0,timedWords.Count).Where(i=>Video.TextCut.IsFiller(timedWords[i])).ToHashSet();
var clean=Video.TextCut.KeepRanges(timedWords,umHits,TimeSpan.FromSeconds(8),true,0.8);
var findsOnlyAndEvery=umHits.SetEquals(new[]{1,5});
var nothingRemoved=Math.Abs(Sum(allKept)-8)<0.01;
// 1.15 and 5.9 are the midpoints of "um," (1.0–1.3) and "Uh" (5.7–6.1), so no kept range may
// straddle either one.
var noneLeft=!clean.Any(r=>r.Start.TotalSeconds<1.15&&r.End.TotalSeconds>1.15)&&
    !clean.Any(r=>r.Start.TotalSeconds<5.9&&r.End.TotalSeconds>5.9);
// No range may still cover 3–4.5 s inside the pause, and the total must fall below 5 of the 8
// seconds.
var gapsShortened=!clean.Any(r=>r.Start.TotalSeconds<=3&&r.End.TotalSeconds>=4.5)&&Sum(clean)<5;
// If no .mp4 exists, the test fails early.
var src=s.Library.Search("",500,"video").Select(v=>v.Path).Where(v=>File.Exists(v)&&v.EndsWith(".mp4")).OrderByDescending(v=>new FileInfo(v).Length).FirstOrDefault();
if(src==null)return(false,"no test video");

// The test works on an overwritten copy, so the sidecar files written beside it and the deletions
// at the end don't touch the library video.
var copyPath=Path.Combine(Path.GetDirectoryName(src)!,"text-edit-test.mp4");
File.Copy(src,copyPath,true);
var original=await MediaClip.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(copyPath));
var originalSeconds=original.OriginalDuration.TotalSeconds;
var segs=new List<TranscriptSegment>();
var words=new[]{"Hello","um","and","welcome","to","the","uh","demo."};
// The words are spread evenly between 0.2 s and originalSeconds−0.2 s, each filling 80% of its slot; "um" and
// "uh" land at 1 and 6.
for(int i=0;i<words.Length;i++){var w0=.2+i*(originalSeconds-.4)/words.Length;var w1=w0+(originalSeconds-.4)/words.Length*.8;
    segs.Add(new(TimeSpan.FromSeconds(w0),TimeSpan.FromSeconds(w1),words[i])
        {Words=new(){W(w0,w1,words[i])}});}
File.WriteAllText(Path.ChangeExtension(copyPath,".srt"),Transcriber.ToSrt(segs));
Transcriber.SaveWords(copyPath,segs);
var savedPaths=new List<string>();

// The editor window, saving what it makes to a new file.
var win=new TextEditWindow(copyPath,async p=>savedPaths.Add(p));
win.Show();
await Settle();await Task.Delay(500);
// Its one-click removal of filler words.
Click(Descendants<Button>(win).First(b=>b.Content as string=="Remove ums"));
// The Delete key removes the word at the caret.
win.Select(3,3);
win.Text.Focus();win.Text.RaiseEvent(new System.Windows.Input.KeyEventArgs(System.Windows.Input.Keyboard.PrimaryDevice,
    PresentationSource.FromVisual(win.Text),0,System.Windows.Input.Key.Delete){RoutedEvent=System.Windows.Input.Keyboard.PreviewKeyDownEvent});
var buttonsWork=win.Removed.OrderBy(i=>i).SequenceEqual(new[]{1,3,6});
// The total of the window's kept ranges is the length the exported video is held to.
var played=Sum(win.Ranges());var count=win.Ranges().Count;
var content=(FrameworkElement)win.Content;
var rtb=new RenderTargetBitmap((int)content.ActualWidth,(int)content.ActualHeight,96,96,PixelFormats.Pbgra32);
// The theme background is drawn under a VisualBrush of the content, so the PNG shows the backdrop
// instead of transparent areas.
var vis=new DrawingVisual();using(var ctx=vis.RenderOpen()){ctx.DrawRectangle(Ui.Theme.Brush("Bg"),null,new System.Windows.Rect(0,0,content.ActualWidth,content.ActualHeight));
    ctx.DrawRectangle(new VisualBrush(content),null,new System.Windows.Rect(0,0,content.ActualWidth,content.ActualHeight));}
rtb.Render(vis);
File.WriteAllBytes(Path.Combine(_dir,"edit-by-text.png"),Model.ClipFile.EncodePng(rtb));

// Export → a new video with the words gone.
var mp4=await win.MakeAsync();win.Close();
if(mp4==null)return(false,"no video made: "+win.Status.Text);
var newClip=await MediaClip.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(mp4));
var newDur=newClip.OriginalDuration.TotalSeconds;
var transcript=Transcriber.LoadWords(mp4).Select(x=>x.Text).ToList();

// The new duration must be within 0.8 s of the kept total and below 90% of the original.
bool lengthOk=Math.Abs(newDur-played)<0.8&&newDur<originalSeconds*.9;
// "Hello and to the demo." is what's left.
bool wordsOk=transcript.SequenceEqual(new[]{"Hello","and","to","the","demo."})&&savedPaths.Contains(mp4);
// Cleanup is best effort, and a file that can't be deleted is skipped.
foreach(var f in new[]{copyPath,Path.ChangeExtension(copyPath,".srt"),Transcriber.WordsPath(copyPath)})try{File.Delete(f);}catch{}
return(findsOnlyAndEvery&&nothingRemoved&&noneLeft&&gapsShortened&&buttonsWork&&lengthOk&&wordsOk,
    $"finds ums={findsOnlyAndEvery}, nothing cut = whole video={nothingRemoved}, ums cut={noneLeft}, long pause shortened={gapsShortened}; window: Delete + Remove ums marked {string.Join(",",win.Removed.OrderBy(i=>i))}, "+
    $"video {originalSeconds:0.0} s → {newDur:0.0} s (expected {played:0.0}, {count} pieces), new transcript \"{string.Join(" ",transcript)}\"={wordsOk}");}}
