/*
 * Runs the capture library window: the side-bar filters, the search box and the sort menu all end
 * in Refresh, which asks the library for up to 500 matches, rebuilds the grouped card grid and
 * rebuilds any side-bar list whose names have changed. Selecting one card fills a details panel.
 * Selecting several enables bulk actions, which load the selected image captures oldest first and
 * pass them to combining, exporting, describing or presenting. Changes raised by the capture
 * service also lead to Refresh. Closing only hides the window unless AllowClose is set, so one
 * instance is shown again and again.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Clip.Library;
using Clip.Model;
using Clip.Render;
using Clip.Ui;
using Clip.Video;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfVisibility = System.Windows.Visibility;

namespace Clip
{
    /// <summary>The capture library: search, filter by app, and a grid of everything.</summary>
    public partial class LibraryWindow : Window
    {
        /// <summary>
        /// The capture service owns the library and the editors. Its LibraryChanged event triggers
        /// Refresh.
        /// </summary>
        private readonly CaptureService _svc;
        /// <summary>
        /// The current filters passed to Library.Search. A null value means "all", and each
        /// side-bar radio button sets exactly one of these fields.
        /// </summary>
        private string? _kind;
        private string? _app;
        private string? _site;
        private string? _tag;
        /// <summary>
        /// Thumbnail cache keyed by capture id plus the file's last-write ticks. Rewriting a file
        /// gives it a new key, so an old picture is not shown after an edit.
        /// </summary>
        private readonly Dictionary<string, BitmapSource> _thumbs = new();
        /// <summary>
        /// Restarted on every status change, so a message disappears six seconds after the last one
        /// shown.
        /// </summary>
        private readonly DispatcherTimer _statusFade = new() { Interval = TimeSpan.FromSeconds(6) };
        public ClipLibrary Library => _svc.Library;
        /// <summary>
        /// While this is false, the Closing handler cancels the close and hides the window instead.
        /// Set it to true before closing to really close the window.
        /// </summary>
        public bool AllowClose { get; set; }

        // The bar's buttons say what they do.
        private static readonly (string Label, string Hint)[] Actions =
        {
            ("Import…", "Images, PDFs, Solvivan captures, or Snagit captures (.snagx)"),
            ("Import Snagit library…", "Bring all your Snagit captures over (they stay editable)"),
            ("", ""),
            ("Send from phone", "Scan a QR code with your phone; its photos and screenshots arrive here"),
            ("Solvivan Text", "Notes, grabbed text, and text from the selected pictures"),
            ("Ask Solvivan about files", "Ask questions about the selected captures (or files)"),
            ("Share history", "Everything you've shared, and where"),
            ("", ""),
            ("Captures folder", "Open the folder where your pictures and videos are"),
            ("Rebuild index", "Read the captures folder again (if something is missing)"),
        };

        /// <summary>
        /// The kind filters set this value, but nothing in this class reads it back.
        /// </summary>
        private string _heading = "All captures";
        public const double SectionHeight = 168;
        /// <summary>
        /// One of "newest", "oldest", "title" or "app". It is passed to Library.Search and also
        /// decides how Show groups the cards.
        /// </summary>
        private string _sort = "newest";
        /// <summary>
        /// Filter lists ("apps", "sites", "tags") the user has expanded with Show all. Fold leaves
        /// these fully open, even after a rebuild.
        /// </summary>
        private readonly HashSet<string> _unfolded = new();
        /// <summary>
        /// The caret goes to the end of the text, so typing adds to an earlier search instead of
        /// replacing it.
        /// </summary>
        private void FocusSearch() { if (Keyboard.FocusedElement is TextBox && Keyboard.FocusedElement != SearchBox) return; SearchBox.Focus(); SearchBox.CaretIndex = SearchBox.Text.Length; } // focus the search box, unless the user is typing in another text box

        /// <summary>
        /// A dependency property, so that tile templates can bind to it. The default of 200 matches
        /// the Medium size in the view menu.
        /// </summary>
        public static readonly DependencyProperty TileSizeProperty = DependencyProperty.Register(nameof(TileSize), typeof(double), typeof(LibraryWindow), new PropertyMetadata(200.0));
        public double TileSize { get => (double)GetValue(TileSizeProperty); set => SetValue(TileSizeProperty, value); }

        /// <summary>
        /// Constructor. The order matters: the service must be stored before BuildFilters, because
        /// the filter lists read from Library.
        /// </summary>
        public LibraryWindow(CaptureService service)
        {
            InitializeComponent();
            CaptureBtn.Content = L.T("New capture");
            BrandMark.Source = AppIcons.Mark(Theme.IsDark);
            Theme.Dress(this);
            _svc = service;
            // InvokeAsync queues Refresh on this window's dispatcher, so the grid is only touched
            // on the UI thread, whatever thread raises the event.
            _svc.LibraryChanged += (_, _) => Dispatcher.InvokeAsync(Refresh);
            // A saved size outside the open range 100–400 falls back to 200. For example, 90 or
            // 400 gives 200, while 280 is kept.
            var ts = Ai.AiSettings.Load().LibraryTileSize; TileSize = ts is > 100 and < 400 ? ts : 200;
            BuildFilters();
            Loaded += (_, _) => Refresh();
            // Watches every change to Status.Text, so any method can just assign a message.
            // Untranslated messages are passed through L.T here, and the pill's visibility and the
            // fade timer are handled in one place.
            DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock)).AddValueChanged(Status, (_, _) =>
            {
                var translated = L.T(Status.Text);
                // If L.T returns different text, the assignment raises this handler again. That
                // later pass shows the pill and restarts the fade.
                if (translated != Status.Text)
                {
                    Status.Text = translated;
                    return;
                }
                // Fade the message away instead of leaving it to clutter the bar forever.
                StatusPill.Visibility = string.IsNullOrWhiteSpace(Status.Text) ? WpfVisibility.Collapsed : WpfVisibility.Visible;
                _statusFade.Stop();
                _statusFade.Start();
            });
            // The timer fires once per message: it stops itself and collapses the pill until the
            // next status change starts it again.
            _statusFade.Tick += (_, _) => { _statusFade.Stop(); StatusPill.Visibility = WpfVisibility.Collapsed; };

            // Focus the search field when the window is shown or brought forward, so
            // opening Look up puts the cursor in it: keyboard first, like a command bar.
            Loaded += (_, _) => Dispatcher.BeginInvoke(FocusSearch, DispatcherPriority.Input);
            // Input priority defers the focus call until after the window's own activation
            // handling, which could otherwise move focus elsewhere.
            Activated += (_, _) => Dispatcher.BeginInvoke(FocusSearch, DispatcherPriority.Input);

            // Closing cancels and hides unless AllowClose is true, so the window and its cached
            // thumbnails survive being closed and reopened.
            Closing += (_, e) => { if (!AllowClose) { e.Cancel = true; Hide(); } };
        }

        private void BuildFilters()
        {
            // Builds one side-bar radio button. The Checked handler is attached after IsChecked is
            // set in the initializer, so the initially checked button does not trigger a Refresh
            // while the window is still being built.
            void Nav(UIElement parent, string text, string icon, string group, bool on, Action apply, string? heading = null)
            {
                var rb = new RadioButton { Style = (Style)FindResource("Nav"), Content = Icons.WithText(icon, text), GroupName = group, IsChecked = on, ToolTip = text, Padding = new Thickness(8, 0, 8, 0), Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
                // apply() changes the filter field before Refresh runs, so Refresh searches with
                // the new value.
                rb.Checked += (_, _) => { apply(); if (heading != null) _heading = heading; Refresh(); };
                ((Panel)parent).Children.Add(rb);
            }
            // The kind buttons share the "kind" group, so WPF unchecks the others and only one
            // kind filter applies at a time.
            Nav(KindFilters, "All", "grid", "kind", true, () => _kind = null, "All captures");
            Nav(KindFilters, "Images", "image", "kind", false, () => _kind = "image", "Images");
            Nav(KindFilters, "Videos", "video", "kind", false, () => _kind = "video", "Videos");
            Nav(KindFilters, "GIFs", "gif", "kind", false, () => _kind = "gif", "GIFs");
            // The app, site and tag lists come from the library's current contents. Refresh
            // rebuilds them later when their names change.
            RefreshApps();
            RefreshSitesAndTags();
            RefreshPresets();
        }

        // How the gallery is ordered and sized. One menu keeps the toolbar quiet.
        internal ContextMenu? ViewMenu { get; private set; }
        /// <summary>
        /// The setter refreshes only after the window has loaded, so a sort set during setup does
        /// not search before the grid exists.
        /// </summary>
        internal string Sort { get => _sort; set { _sort = value; if (IsLoaded) Refresh(); } }
        private void View_Click(object sender, RoutedEventArgs e)
        {
            // The menu is rebuilt on every click, so its check marks always show the current sort
            // and tile size instead of a stale state.
            var menu = new ContextMenu { PlacementTarget = ViewBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            void Header(string t)
            {
                // Headings don't ask to be clicked.
                menu.Items.Add(new MenuItem { Header = L.T(t).ToUpperInvariant(), IsEnabled = false, FontSize = 11, FontWeight = FontWeights.SemiBold });
            }
            // Adds a checkable item whose check mark shows the current state. Clicking it runs the
            // action, which changes the state that the next menu will show.
            void Check(string t, bool on, Action a)
            {
                var i = new MenuItem { Header = L.T(t), IsCheckable = true, IsChecked = on };
                i.Click += (_, _) => a();
                menu.Items.Add(i);
            }
            Header("Sort");
            foreach (var (key, label) in new[] { ("newest", "Newest first"), ("oldest", "Oldest first"), ("title", "Title A–Z"), ("app", "By app") })
                Check(label, _sort == key, () => Sort = key);
            menu.Items.Add(new Separator());
            Header("Picture size");
            // Sizes are compared within one pixel instead of with ==, which would be fragile for
            // double values. A saved 200.0 checks Medium.
            foreach (var (size, label) in new[] { (160.0, "Small"), (200.0, "Medium"), (280.0, "Large") })
                Check(label, Math.Abs(TileSize - size) < 1, () => {
                    TileSize = size;
                    // The new size is saved to settings, so the constructor restores it next time.
                    var s = Ai.AiSettings.Load(); s.LibraryTileSize = size; s.Save();
                });
            // Exposed as a property so other code can reach the open menu.
            ViewMenu = menu;
            menu.IsOpen = true;
        }

        // The rest of the toolbar, behind one button that reads like the other bar actions.
        internal ContextMenu? ActionsMenu { get; private set; }
        private void MoreActions_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = MoreActionsBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
            // An empty label in Actions stands for a separator, so the bar groups its actions with
            // no extra table.
            foreach (var (label, hint) in Actions)
            {
                if (label.Length == 0) { menu.Items.Add(new Separator()); continue; }
                var item = new MenuItem { Header = L.T(label), ToolTip = L.T(hint) };
                // Each already has its own handler (Import_Click, Phone_Click, ...); just forward.
                item.Click += (_, _) => RunAction(label);
                menu.Items.Add(item);
            }
            ActionsMenu = menu;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Maps a label to its click handler using exact strings. A label with no case does
        /// nothing. "Settings" has no entry in Actions and is reached only by callers that pass it
        /// directly.
        /// </summary>
        internal void RunAction(string label)
        {
            var a = new RoutedEventArgs();
            switch (label)
            {
                case "Settings": Settings_Click(this, a); break;
                case "Import…": Import_Click(this, a); break;
                case "Import Snagit library…": ImportSnagit_Click(this, a); break;
                case "Send from phone": Phone_Click(this, a); break;
                case "Solvivan Text": Text_Click(this, a); break;
                case "Ask Solvivan about files": Assistant_Click(this, a); break;
                case "Share history": History_Click(this, a); break;
                case "Captures folder": Folder_Click(this, a); break;
                case "Rebuild index": Reindex_Click(this, a); break;
            }
        }

        /// <summary>
        /// Rebuilds both lists from the library. Each button starts checked if it matches the
        /// current _site or _tag, so the selection survives the rebuild.
        /// </summary>
        private void RefreshSitesAndTags()
        {
            SiteFilters.Children.Clear();
            TagFilters.Children.Clear();
            var sites = Library.Sites();
            var tags = Library.Tags();
            void Nav(StackPanel p, string text, string icon, string group, bool on, Action apply, string? heading = null)
            {
                // Tag holds the display text. Refresh compares these tags against the library's
                // lists to decide whether to rebuild.
                var rb = new RadioButton { Style = (Style)FindResource("Nav"), Content = Icons.WithText(icon, text), Tag = text, GroupName = group, IsChecked = on, ToolTip = text, Padding = new Thickness(8, 0, 8, 0), Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
                rb.Checked += (_, _) => { apply(); if (heading != null) _heading = heading; Refresh(); };
                p.Children.Add(rb);
            }
            Nav(SiteFilters, "All websites", "cloud", "site", _site == null, () => _site = null);
            foreach (var s in sites) Nav(SiteFilters, s, "cloud", "site", _site == s, () => _site = s);
            Nav(TagFilters, "All tags", "stamp", "tag", _tag == null, () => _tag = null);
            foreach (var t in tags) Nav(TagFilters, t, "stamp", "tag", _tag == t, () => _tag = t);
            // Fold runs after every entry has been added and checked, so it knows which one is
            // selected and must stay visible.
            Fold(SiteFilters, "sites");
            Fold(TagFilters, "tags");
            // Hide a category with nothing filed under it rather than offer dead choices.
            SitesLabel.Visibility = SiteFilters.Visibility = sites.Count == 0 ? WpfVisibility.Collapsed : WpfVisibility.Visible;
            TagsLabel.Visibility = TagFilters.Visibility = tags.Count == 0 ? WpfVisibility.Collapsed : WpfVisibility.Visible;
        }

        /// <summary>
        /// Rebuilds the preset buttons from the settings saved now. Refresh calls it only when the
        /// number of presets differs from the number of buttons.
        /// </summary>
        internal void RefreshPresets()
        {
            PresetButtons.Children.Clear();
            var presets = Ai.AiSettings.Load().Presets;
            // One-tap presets, right on the library window itself.
            PresetsLabel.Visibility = PresetButtons.Visibility = presets.Count == 0 ? WpfVisibility.Collapsed : WpfVisibility.Visible;
            foreach (var p in presets)
            {
                // The tooltip summarizes the preset's mode, area and output, and adds its hotkey
                // only when one is set.
                var b = new Button { Style = (Style)FindResource("Btn"), HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 7, 10, 7), Content = Icons.WithText("capture", p.Name), ToolTip = $"{p.Mode} · {p.Area} → {p.Output}" + (string.IsNullOrEmpty(p.Hotkey) ? "" : "   " + p.Hotkey), Tag = p.Id };
                // The preset as saved now: Settings may have changed it since this button was made.
                b.Click += async (_, _) => { if (Ai.AiSettings.Load().Presets.FirstOrDefault(x => x.Id == p.Id) is { } now) await _svc.RunPreset(now); };
                PresetButtons.Children.Add(b);
            }
        }

        /// <summary>
        /// Shortens a long filter list to the "All" button plus keep entries, and adds a Show all
        /// button. For example, with All plus 9 apps and keep 6, the first 7 buttons stay, up to 3
        /// unchecked ones are hidden, and the button reads "Show all 9".
        /// </summary>
        private void Fold(StackPanel list, string what, int keep = 6)
        {
            // OfType skips any Show all button already in the panel, so only radio buttons are
            // counted.
            var items = list.Children.OfType<RadioButton>().ToList();
            if (items.Count <= keep + 1 || _unfolded.Contains(what)) return;   // nothing to fold away, or the user already asked for all of it
            foreach (var extra in items.Skip(keep + 1).Where(r => r.IsChecked != true)) extra.Visibility = WpfVisibility.Collapsed;   // never hide the one that's selected
            var more = new Button { Style = (Style)FindResource("Btn"), HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 5, 8, 5), Content = Icons.WithText("chevron", string.Format(L.T("Show all {0}"), items.Count - 1)) };
            more.SetResourceReference(Control.ForegroundProperty, "Muted");
            // Clicking Show all remembers the list in _unfolded, shows every entry and removes the
            // button, so later rebuilds leave the list open.
            more.Click += (_, _) => { _unfolded.Add(what); foreach (var r in items) r.Visibility = WpfVisibility.Visible; list.Children.Remove(more); };
            list.Children.Add(more);
        }

        /// <summary>
        /// Rebuilds the app list with "All apps" first. Refresh's comparison skips that first
        /// button, so its Tag is never compared.
        /// </summary>
        private void RefreshApps()
        {
            AppFilters.Children.Clear();
            void Nav(StackPanel p, string text, string icon, string group, bool on, Action apply, string? heading = null)
            {
                var rb = new RadioButton { Style = (Style)FindResource("Nav"), Content = Icons.WithText(icon, text), Tag = text, GroupName = group, IsChecked = on, ToolTip = text, Padding = new Thickness(8, 0, 8, 0), Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
                rb.Checked += (_, _) => { apply(); if (heading != null) _heading = heading; Refresh(); };
                p.Children.Add(rb);
            }
            Nav(AppFilters, "All apps", "app", "app", _app == null, () => _app = null);
            foreach (var name in Library.Apps())
                Nav(AppFilters, name, "app", "app", _app == name, () => _app = name);
            Fold(AppFilters, "apps");
        }

        /// <summary>
        /// Central redraw: it searches with every current filter, shows the cards, updates the
        /// empty state and hint, then rebuilds any side-bar list that no longer matches the
        /// library.
        /// </summary>
        public void Refresh()
        {
            // Capped at 500 results. The null argument is passed through unchanged in every call
            // in this class.
            var items = Library.Search(SearchBox.Text, 500, _kind, _app, null, _site, _tag, _sort);
            Show(items);
            var unfiltered = string.IsNullOrEmpty(SearchBox.Text) && _kind == null && _app == null && _site == null && _tag == null;
            // The empty-state panel appears only when the library returns nothing with no filter
            // or search applied. A search or filter with no match just shows an empty grid.
            Empty.Visibility = items.Count == 0 && unfiltered ? WpfVisibility.Visible : WpfVisibility.Collapsed;
            // “Type a few words” is a hint until there is something typed. Shown beside
            // the empty state it reads as the answer to a question nobody asked.
            SearchHint.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? WpfVisibility.Visible : WpfVisibility.Collapsed;
            // The lists are made again when what they name changed, not only how many there are.
            static bool Differ(StackPanel list, List<string> now) => !list.Children.OfType<RadioButton>().Skip(1).Select(r => r.Tag as string).SequenceEqual(now);
            if (Differ(AppFilters, Library.Apps())) RefreshApps();
            // Presets are compared by count only. A preset edited in place keeps its button until
            // the count changes, but each click reloads the preset by id anyway.
            if (PresetButtons.Children.Count != Ai.AiSettings.Load().Presets.Count) RefreshPresets();
            if (Differ(SiteFilters, Library.Sites()) || Differ(TagFilters, Library.Tags())) RefreshSitesAndTags();
        }

        /// <summary>
        /// Wraps each item in a CardVm with its thumbnail and subtitle. Each call makes a new
        /// default view over a new list, so grouping from an earlier call never carries over.
        /// </summary>
        private void Show(IEnumerable<LibraryItem> items)
        {
            var view = CollectionViewSource.GetDefaultView(items.Select(i => new CardVm(
                i,
                Thumb(i),
                i.Title,
                (string.IsNullOrEmpty(i.App) ? "" : i.App + " · ") + i.CapturedAt.ToString("HH:mm"),
                i.Tags)
            {
                // By app, a capture with no app is grouped under the translated "Other". Every
                // other sort groups by DayLabel.
                Group = _sort == "app" ? (string.IsNullOrEmpty(i.App) ? L.T("Other") : i.App) : DayLabel(i.CapturedAt),
            }).ToList());
            // Grouping is the point of "By app", and it falls away when sorting by title,
            // where it would put everything in one heading anyway.
            if (_sort != "title") view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            Items.ItemsSource = view;
        }

        /// <summary>
        /// Turns a capture time into a group heading. With today as Wednesday, a capture from
        /// Monday gives "Monday". One from exactly 7 days ago fails the strict test and gets "March
        /// 4", or "March 4, 2023" in an earlier year.
        /// </summary>
        internal static string DayLabel(DateTime at)
        {
            var d = at.Date;
            if (d == DateTime.Today) return L.T("Today");
            if (d == DateTime.Today.AddDays(-1)) return L.T("Yesterday");
            // The strict > keeps weekday names to the six days before yesterday, so a weekday name
            // is never repeated.
            if (d > DateTime.Today.AddDays(-7)) return at.ToString("dddd");
            return d.Year == DateTime.Today.Year ? at.ToString("MMMM d") : at.ToString("MMMM d, yyyy");
        }

        /// <summary>
        /// Returns a frozen thumbnail, or null when the file is missing or unreadable. Images load
        /// through ClipFile. Other kinds use a thumbnail file stored under the capture id, if one
        /// exists.
        /// </summary>
        private BitmapSource? Thumb(LibraryItem i)
        {
            if (!File.Exists(i.Path)) return null;
            // Adding the file's last-write ticks to the id means a rewritten capture misses the
            // cache and is loaded again.
            var key = i.Id + File.GetLastWriteTimeUtc(i.Path).Ticks;
            if (_thumbs.TryGetValue(key, out var cached)) return cached;
            BitmapSource? bmp = null;
            try
            {
                if (i.IsImage) bmp = ClipFile.LoadThumbnail(i.Path);
                else if (File.Exists(AppPaths.ThumbPath(i.Id)))
                {
                    // BitmapCacheOption.OnLoad decodes the image AND closes the file, so the
                    // thumbnail doesn't keep it locked (which broke every later Delete / Import
                    // attempt on that file until the GIF was no longer on screen).
                    var b = new BitmapImage();
                    b.BeginInit();
                    b.CacheOption = BitmapCacheOption.OnLoad;
                    b.UriSource = new Uri(AppPaths.ThumbPath(i.Id));
                    b.EndInit();
                    // Freezing makes the bitmap read-only, so WPF can share it across threads and
                    // the cache can hand the same instance to many cards.
                    b.Freeze();
                    bmp = b;
                }
            }
            catch { bmp = null; }
            // A miss isn't kept: a recording's thumbnail is made later, under the same key.
            if (bmp != null) _thumbs[key] = bmp;
            return bmp;
        }

        /// <summary>
        /// The Item behind each selected card, in the grid's selection order. Callers that need
        /// capture order sort it themselves.
        /// </summary>
        private List<LibraryItem> SelectedItems
            => Items.SelectedItems.Cast<CardVm>().Select(c => c.Item).ToList();

        private void Items_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Hidden instead of Collapsed keeps the bar's space, so the grid does not jump when
            // the selection goes from one card to two.
            SelectionActions.Visibility = Items.SelectedItems.Count > 1 ? WpfVisibility.Visible : WpfVisibility.Hidden;
            // With an empty selection, All returns true, so the button stays enabled.
            AddSelBtn.IsEnabled = SelectedItems.All(i => i.IsImage);   // only finished pictures go into a deck
            if (Items.SelectedItems.Count == 1 && Items.SelectedItem is CardVm one) ShowInfo(one);
            else InfoPanel.Visibility = WpfVisibility.Collapsed;
        }

        internal LibraryItem? InfoItem { get; private set; }   // the capture the details panel is showing

        /// <summary>
        /// Copies the capture's file to a place the user picks. The filter and suggested name come
        /// from the source file's extension, and an existing file there is overwritten.
        /// </summary>
        private void InfoSaveAs() {
            if (InfoItem is not { } i) return;
            // A picture capture saves its picture file, not the capture document.
            var src = i.IsImage ? AppPaths.PictureOf(i.Path) : i.Path;
            if (src == null || !File.Exists(src)) return;
            var ext = Path.GetExtension(src);
            // Builds a save filter from the extension. For example, ".png" gives "PNG|*.png".
            if (Prompt.SaveFile(this, ext.TrimStart('.').ToUpperInvariant() + "|*" + ext, Path.GetFileName(src)) is not { } dest) return;
            try { File.Copy(src, dest, true); Status.Text = L.T("Saved") + " " + Path.GetFileName(dest); }
            catch (Exception x) { Status.Text = x.Message; }
        }

        /// <summary>
        /// Fills the details panel for one card. The image and title are shown directly. Size and
        /// text are read from the file, and only the facts that have a value get a row.
        /// </summary>
        private void ShowInfo(CardVm c)
        {
            // Without link sharing, the same button saves a copy instead. InfoLink_Click makes the
            // same check and calls InfoSaveAs.
            InfoLinkBtn.Content = L.T(Share.SolvivanLinks.CanShare ? "Share link" : "Save as…");
            var i = c.Item;
            InfoItem = i;
            InfoImage.Source = c.Thumb;
            InfoTitle.Text = i.Title;
            InfoFacts.Children.Clear();
            InfoFacts.RowDefinitions.Clear();
            string? ocr = null;
            string? size = null;
            try
            {
                if (i.IsImage && File.Exists(i.Path))
                {
                    var doc = ClipFile.Load(i.Path);
                    // Pixel size from the capture's original image, such as "1920 × 1080". The
                    // file size of the shown picture is added after it.
                    size = $"{doc.Original.PixelWidth} × {doc.Original.PixelHeight}";
                    ocr = doc.Meta.OcrText;
                }
                var shown = i.IsImage ? AppPaths.PictureOf(i.Path) : i.Path;
                // Bytes are divided by 1024 and formatted with no decimals. For example, 250,880
                // bytes plus the pixel size gives "1920 × 1080 · 245 KB".
                if (shown != null && File.Exists(shown)) size = (size == null ? "" : size + " · ") + $"{new FileInfo(shown).Length / 1024.0:0} KB";
            }
            catch { }
            Fact("App", i.App);
            Fact("When", $"{DayLabel(i.CapturedAt)}, {i.CapturedAt:HH:mm}");
            Fact("Size", size);
            Fact("Kind", i.Kind switch { "video" => "Video", "gif" => "GIF", _ => "Picture" });
            Fact("Tags", i.Tags);
            var hasText = !string.IsNullOrWhiteSpace(ocr);
            // The text box is shown only when the capture has non-blank text from OCR.
            InfoText.Text = hasText ? ocr!.Trim() : "";
            InfoTextLabel.Visibility = InfoTextBox.Visibility = hasText ? WpfVisibility.Visible : WpfVisibility.Collapsed;
            InfoPanel.Visibility = WpfVisibility.Visible;
        }

        /// <summary>One label/value row in the details panel; empty values are left out.</summary>
        private void Fact(string key, string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            // Each fact takes the next Auto-height row: its label goes in column 0 and the wrapped
            // value in column 1. Rows are cleared in ShowInfo before the facts are added again.
            int row = InfoFacts.RowDefinitions.Count;
            InfoFacts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock { Text = L.T(key), FontSize = 12, Margin = new Thickness(0, 0, 0, 4) };
            label.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            var shown = new TextBlock { Text = value, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
            Grid.SetRow(label, row);
            Grid.SetRow(shown, row);
            Grid.SetColumn(shown, 1);
            InfoFacts.Children.Add(label);
            InfoFacts.Children.Add(shown);
        }

        private void InfoCopy_Click(object sender, RoutedEventArgs e)
        {
            if (InfoItem is not { } i) return;
            try
            {
                if (i.IsImage)
                    Status.Text = SafeClipboard.SetImage(Renderer.Flatten(ClipFile.Load(i.Path))) ? L.T("Copied: paste with Ctrl+V.") : SafeClipboard.Busy;
                else
                {
                    // Videos and GIFs are copied as a file-drop list, so a paste gives the file
                    // itself.
                    Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { i.Path });
                    Status.Text = L.T("Copied the file: paste it into an email or chat.");
                }
            }
            catch (Exception x) { Status.Text = x.Message; }
        }

        /// <summary>
        /// A share link to this capture. Pictures are uploaded as rendered, with private
        /// details hidden first when private mode asks for it.
        /// </summary>
        private async void InfoLink_Click(object sender, RoutedEventArgs e)
        {
            // Without link sharing this becomes Save as, matching the button label that ShowInfo
            // sets.
            if (!Share.SolvivanLinks.CanShare) { InfoSaveAs(); return; }
            if (InfoItem is not { } item) return;
            try
            {
                Status.Text = L.T("Making a link…");
                var file = item.Path;
                string? hidden = null;
                ClipDocument? doc = null;
                // Only pictures are rendered to a temporary PNG. Other kinds are uploaded from
                // their own file path.
                if (item.IsImage)
                {
                    doc = ClipFile.Load(item.Path);
                    var mode = Ai.AiSettings.Load().PrivateMode;
                    // "Ask" hands over to the editor's share menu, which asks per link.
                    if (mode == "Ask") { Status.Text = ""; _svc.OpenEditor(doc).ShowShareMenu(); return; }
                    var img = Renderer.Flatten(doc);
                    // "Hide" masks what the privacy pass finds. The masked image replaces the
                    // render only when there was at least one hit. Any other mode uploads the
                    // render unmasked.
                    if (mode == "Hide")
                    {
                        var (masked, hits) = await Vision.Privacy.HideAsync(img);
                        if (hits.Count > 0) { img = masked; hidden = Vision.Privacy.Describe(hits); }
                    }
                    // A GUID file name keeps parallel or repeated shares from overwriting each
                    // other's temporary files.
                    file = Path.Combine(Path.GetTempPath(), "Solvivan links", $"{Guid.NewGuid():N}.png");
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    Share.ShareService.Export(img, file, item.Title);
                }
                var link = await Share.SolvivanLinks.UploadAsync(file, item.Title);
                // Only pictures have a loaded document, so only they are written to the share
                // history.
                if (doc != null) Share.ShareService.Log(Library, doc, "link", link.Url);
                hidden ??= Share.SolvivanLinks.LastHidden;   // what a video's upload covered
                var copied = SafeClipboard.SetText(link.Url);
                // If the clipboard fails, the URL is still shown so it can be copied by hand. A
                // note of what was hidden is added when there is one.
                Status.Text = (copied ? L.T("Link copied") + " " + link.Url : link.Url) + (hidden == null ? "" : " · 🔒 " + L.T("hid") + " " + hidden);
            }
            catch (Exception x) { Status.Text = x.Message; }
        }

        private void InfoFolder_Click(object sender, RoutedEventArgs e)
        {
            if (InfoItem is not { } i) return;
            // Pictures point at their exported picture file when there is one, and otherwise at
            // the capture file itself.
            var file = i.IsImage ? (AppPaths.PictureOf(i.Path) ?? i.Path) : i.Path;
            Prompt.Shell("explorer.exe", "/select,\"" + file + "\"");   // opens the folder with it highlighted
        }

        /// <summary>
        /// Every keystroke runs a full Refresh, including Ask_Click writing keywords into the box.
        /// </summary>
        private void Search_Changed(object sender, TextChangedEventArgs e) => Refresh();
        private void Search_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {   // Ctrl+Enter asks instead of searching the literal words
            if (e.Key == System.Windows.Input.Key.Enter && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control) Ask_Click(sender, e);
        }

        /// <summary>Last semantic-ask matches, in relevance order; Refresh re-sorts by date, so we keep the order separately to still show "best first".</summary>
        internal List<LibraryItem>? LastSemantic { get; private set; }

        /// <summary>
        /// Searches by meaning first. If that is unavailable, finds nothing or throws, it asks the
        /// AI service for keywords and types them into the search box, which runs a normal Refresh.
        /// </summary>
        private async void Ask_Click(object sender, RoutedEventArgs e) {
            var question = SearchBox.Text.Trim();
            // Cleared first, so LastSemantic only ever holds the result of the latest Ask that
            // matched something.
            LastSemantic = null;
            if (question.Length == 0) { Status.Text = "Type what you're looking for, e.g. “the error dialog from the billing page”, then ✦ Ask."; return; }
            // With no AI configured, the settings dialog opens instead and nothing is searched.
            if (!_svc.Ai.Configured) { Dialogs.Settings(this, _svc); return; }
            AskBtn.IsEnabled = false;
            // Semantic search: match what the capture IS, not just its words. Falls back to the keyword search if it isn't available.
            var sem = new SemanticSearch(Library, null);
            if (sem.Available) {
                try {
                    Status.Text = "Searching by meaning…";
                    var matches = await sem.SearchAsync(question, 60);
                    if (matches.Count > 0) {
                        // The grid gets a plain list in relevance order, with no grouping view,
                        // and its subtitles include the date because the cards are not grouped by
                        // day.
                        Items.ItemsSource = matches.Select(m => new CardVm(m.Item1, Thumb(m.Item1), m.Item1.Title, (string.IsNullOrEmpty(m.Item1.App) ? "" : m.Item1.App + " · ") + m.Item1.CapturedAt.ToString("MMM d, HH:mm"), m.Item1.Tags)).ToList();
                        Status.Text = $"{matches.Count} match{(matches.Count == 1 ? "" : "es")} by meaning for “{question}”";
                        // Kept separately because a later Refresh replaces the grid with the
                        // normal date-sorted search.
                        LastSemantic = matches.Select(m => m.Item1).ToList();
                        AskBtn.IsEnabled = true;
                        return;
                    }
                } catch (Exception x) { Status.Text = x.Message; }
            }
            try {
                Status.Text = "Asking Claude…";
                var keywords = await _svc.Ai.SearchKeywordsAsync(question);
                // Setting the text raises Search_Changed, which runs Refresh with the keywords.
                SearchBox.Text = keywords;
                Status.Text = $"Searched for “{keywords}” (from: {question})";
            } catch (Exception x) { Status.Text = x.Message; } finally { AskBtn.IsEnabled = true; }
        }

        private void Items_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => OpenSelected();
        private void Open_Click(object sender, RoutedEventArgs e) => OpenSelected();

        /// <summary>
        /// Enter opens, Delete asks before moving to the Recycle Bin, and Ctrl+A selects every
        /// card.
        /// </summary>
        private void Items_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter) OpenSelected();
            else if (e.Key == System.Windows.Input.Key.Delete) Delete_Click(sender, e);
            else if (e.Key == System.Windows.Input.Key.A && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control) Items.SelectAll();
        }

        private void OpenSelected()
        {
            // At most 8 windows open at once. A capture that fails to open shows an error, and the
            // rest still open.
            foreach (var item in SelectedItems.Take(8))
            {
                try { if (item.IsImage) _svc.OpenEditor(ClipFile.Load(item.Path)); else _svc.OpenMedia(item.Path); }
                catch (Exception x) { Prompt.Error(this, "Couldn't open capture: " + x.Message); }
            }
        }

        /// <summary>
        /// Image captures only, oldest first, each loaded from disk. An exception from any one load
        /// ends the whole call, so callers get either every document or an exception.
        /// </summary>
        private List<ClipDocument> SelectedDocs()
            => SelectedItems.Where(i => i.IsImage).OrderBy(i => i.CapturedAt).Select(i => ClipFile.Load(i.Path)).ToList();

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var items = SelectedItems;
            if (items.Count == 0) return;
            // Deleting asks once for the whole selection. Anything but OK cancels.
            if (Prompt.Ask(this, $"Move {items.Count} capture(s) to the Recycle Bin?", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            foreach (var i in items)
            {
                try
                {
                    // The exported picture goes too, or the folder still holds files.
                    foreach (var f in new[] { AppPaths.PictureOf(i.Path), i.Path })
                        if (f != null && File.Exists(f))
                            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(f, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                    // The index entry is removed only after both files are deleted. A failure
                    // leaves that capture listed and moves on to the next one.
                    Library.Remove(i.Id);
                }
                catch (Exception x) { Status.Text = x.Message; }
            }
            Refresh();
        }

        private async void Combine_Click(object sender, RoutedEventArgs e)
        {
            // Videos select just like images now that the library shows them, so "Combine"
            // has to know which kind it was given: two videos are joined, end to end, into
            // one file; two images become one picture, side by side or stacked.
            var videos = SelectedItems.Where(i => i.Kind == "video").OrderBy(i => i.CapturedAt).ToList();
            // Videos are joined only when every selected item is a video and there are at least
            // two. A mixed selection goes to the image path, which ignores the videos.
            if (videos.Count >= 2 && videos.Count == SelectedItems.Count)
            {
                Status.Text = $"Joining {videos.Count} videos…";
                try
                {
                    var at = DateTime.Now;
                    var dest = AppPaths.NewCapturePath(at, ".mp4");
                    await VideoWindow.CombineAsync(videos.Select(v => v.Path).ToList(), dest);
                    var id = Guid.NewGuid().ToString("N");
                    // A failed thumbnail does not stop the join. The video is still added to the
                    // library.
                    try { await VideoWindow.SaveThumb(id, dest); } catch { }
                    Library.UpsertMedia(new MediaEntry(id, dest, at, $"{videos.Count} videos combined", "Solvivan recorder", "video", "combined", ""));
                    Refresh();
                    Status.Text = $"Combined {videos.Count} videos into one.";
                    _svc.OpenMedia(dest);
                }
                catch (Exception x) { Status.Text = x.Message; }
                return;
            }
            // Only the image captures are loaded here, so at least two images must be selected for
            // this path.
            var docs = SelectedDocs();
            if (docs.Count < 2) { Status.Text = "Select two or more images to combine."; return; }
            var direction = Prompt.Choose(this, "Combine images", "Layout:", new[] { "Vertical", "Horizontal", "Grid" });
            if (direction is null) return;
            var imgs = docs.Select(Renderer.Flatten).ToList();
            // Sets the grid shape: Vertical is 1 column, Horizontal puts every image in one row,
            // and Grid uses ceil(√n) columns. For example, 5 images in Grid give 3 columns and
            // ceil(5/3) = 2 rows.
            int cols = direction == "Horizontal" ? imgs.Count : direction == "Grid" ? (int)Math.Ceiling(Math.Sqrt(imgs.Count)) : 1;
            int rows = (int)Math.Ceiling(imgs.Count / (double)cols);
            // Each column is as wide as its widest image and each row as tall as its tallest, so
            // images of different sizes line up without being scaled.
            var colW = Enumerable.Range(0, cols).Select(c => imgs.Where((_, i) => i % cols == c).Max(b => b.PixelWidth)).ToArray();
            var rowH = Enumerable.Range(0, rows).Select(r => imgs.Where((_, i) => i / cols == r).Max(b => b.PixelHeight)).ToArray();
            const int gap = 16;
            // A 16-pixel gap goes around and between cells. For example, 3 columns of 400 pixels
            // give W = 1200 + 16 × 4 = 1264.
            int W = colW.Sum() + gap * (cols + 1), H = rowH.Sum() + gap * (rows + 1);
            var visual = new System.Windows.Media.DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle(WpfBrushes.White, null, new System.Windows.Rect(0, 0, W, H));
                for (int i = 0; i < imgs.Count; i++)
                {
                    int c = i % cols, r = i / cols;
                    // Offsets are the widths or heights of the earlier columns or rows plus their
                    // gaps. Image 4 in a 3-column grid lands at c = 1, r = 1, x = 16 + colW[0] +
                    // 16.
                    double x = gap + colW.Take(c).Sum() + gap * c, y = gap + rowH.Take(r).Sum() + gap * r;
                    dc.DrawImage(imgs[i], new System.Windows.Rect(x, y, imgs[i].PixelWidth, imgs[i].PixelHeight));
                }
            }
            // Rendered at 96 dpi, so one pixel is one device-independent unit and the image sizes
            // drawn above map one-to-one.
            var rt = new RenderTargetBitmap(W, H, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rt.Render(visual);
            // Converts the render to Bgra32, the same format used for imported pictures.
            var combined = new FormatConvertedBitmap(rt, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            combined.Freeze();
            var doc = new ClipDocument { Original = combined };
            doc.Meta.App = "Combined";
            doc.Meta.WindowTitle = $"{docs.Count} images combined";
            doc.Meta.Tags = new List<string> { "combined" };
            _svc.SaveNewAndOpen(doc);
        }

        private async void Guide_Click(object sender, RoutedEventArgs e)
        {
            var docs = SelectedDocs();
            // The images reach the guide in capture order, because SelectedDocs sorts them oldest
            // first.
            if (docs.Count == 0) { Status.Text = "Select the images for the guide (in order of capture)."; return; }
            Status.Text = _svc.Ai.Configured ? "Claude is writing the guide…" : "Building guide…";
            try { await _svc.WriteGuideAsync(docs); Status.Text = "Guide created."; }
            catch (Exception x) { Status.Text = x.Message; }
        }

        private void Template_Click(object sender, RoutedEventArgs e)
        {
            var docs = SelectedDocs();
            if (docs.Count == 0) { Status.Text = "Select one or more images for the template."; return; }
            var kind = Prompt.Choose(this, "Create from template", "Template:", Templates.TemplateBuilder.Names);
            if (kind is null) return;
            var title = Dialogs.Prompt(this, "Create from template", "Title:", docs.Count == 1 ? docs[0].DisplayTitle : "How to …");
            if (title is null) return;
            // At most 12 captures go into a template. A blank title falls back to the template's
            // name.
            _svc.SaveNewAndOpen(Templates.TemplateBuilder.Build(kind, docs.Take(12).ToList(), title.Trim().Length == 0 ? kind : title.Trim()));
            Status.Text = "Created “" + kind + "”. Double-click any text to change it.";
        }

        private async void Present_Click(object sender, RoutedEventArgs e)
        {
            var docs = SelectedDocs();
            if (docs.Count == 0) { Status.Text = "Select the images to talk over (in the order you want them)."; return; }
            Status.Text = "Presenting: click Record, talk through the slides with ← →, then Stop.";
            // At most 60 slides are handed over, oldest capture first.
            await _svc.PresentAsync(docs.Take(60).ToList());
        }

        internal ContextMenu? ExportMenu { get; private set; }
        /// <summary>
        /// Built on every click so the cloud entries reflect the folders detected at that moment.
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = ExportBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
            void Add(string header, Action a)
            {
                var item = new MenuItem { Header = header };
                item.Click += (_, _) => a();
                menu.Items.Add(item);
            }
            Add("PDF document…", () => Pdf_Click(this, new RoutedEventArgs()));
            Add("Word document (.docx)…", () => ExportOffice(".docx"));
            Add("PowerPoint slides (.pptx)…", () => ExportOffice(".pptx"));
            Add("Excel workbook (.xlsx)…", () => ExportOffice(".xlsx"));
            Add("Snagit captures (.snagx)…", ExportSnagx);
            Add("Convert / batch export…", BatchExport);
            // Save straight into a synced cloud folder; the file then syncs with no login.
            var clouds = Share.CloudFolders.Detect();
            // The separator is added only when there is at least one cloud folder to list.
            if (clouds.Count > 0) menu.Items.Add(new Separator());
            foreach (var c in clouds) Add("Save to " + c.Name, () => SaveToCloud(c));
            ExportMenu = menu;
            menu.IsOpen = true;
        }

        /// <summary>Several captures become one file, one slide or paragraph per capture.</summary>
        private void ExportOffice(string ext)
        {
            var docs = SelectedDocs();
            if (docs.Count == 0) return;
            // A single capture names the file after itself. Several captures use a generic title.
            var title = docs.Count == 1 ? docs[0].DisplayTitle : "Solvivan captures";
            var file = Prompt.SaveFile(this, ext == ".docx" ? "Word document|*.docx" : ext == ".xlsx" ? "Excel workbook|*.xlsx" : "PowerPoint|*.pptx", title + ext);
            if (file is null) return;
            // A blank AI caption becomes null, so that block has no caption.
            var blocks = docs.Select(d => new Share.DocBlock(d.DisplayTitle, string.IsNullOrWhiteSpace(d.Meta.Ai.Caption) ? null : d.Meta.Ai.Caption, Renderer.Flatten(d))).ToList();
            if (ext == ".docx") Share.OfficeWriter.Docx(file, title, $"{docs.Count} capture(s) · {DateTime.Now:MMMM d, yyyy}", blocks);
            else if (ext == ".xlsx") Share.OfficeWriter.Xlsx(file, title, blocks);
            else Share.OfficeWriter.Pptx(file, title, blocks);
            // Each document gets its own history entry, all pointing at the same file.
            foreach (var d in docs) Share.ShareService.Log(Library, d, ext == ".docx" ? "Word" : ext == ".xlsx" ? "Excel" : "PowerPoint", file);
            Status.Text = $"Saved {docs.Count} capture(s) to {file}";
        }

        private string? _lastDeckPath;   // the deck the last "Add to PowerPoint" wrote; the next add replaces it

        /// <summary>The ticked pictures become a fresh PowerPoint deck, one slide each, opened in PowerPoint.</summary>
        private void AddToPowerPoint_Click(object sender, RoutedEventArgs e)
        {
            List<ClipDocument> docs;
            // A capture that fails to load stops the action with its message, and no deck is made.
            try { docs = SelectedDocs(); } catch (Exception x) { Status.Text = x.Message; return; }   // a damaged capture
            if (docs.Count == 0) return;
            // The previous deck is deleted first. If that fails because the deck is still open,
            // the old file stays and a new one is written anyway.
            if (_lastDeckPath != null) try { File.Delete(_lastDeckPath); } catch (IOException) { }
            var dir = Path.Combine(Path.GetTempPath(), "Solvivan");
            Directory.CreateDirectory(dir);
            // The millisecond timestamp gives each deck its own name, so a new deck never collides
            // with one that could not be deleted.
            _lastDeckPath = Path.Combine(dir, $"Solvivan captures {DateTime.Now:yyyyMMdd-HHmmss-fff}.pptx");
            Share.OfficeWriter.Pptx(_lastDeckPath, "Solvivan captures", docs.Select(d => new Share.DocBlock(d.DisplayTitle, null, Renderer.Flatten(d))).ToList());
            // The "office:" prefix is added only when Prompt.ShellHook is set. Otherwise the path
            // goes straight to the shell.
            Prompt.Shell((Prompt.ShellHook is null ? "" : "office:") + _lastDeckPath);
        }

        private void ExportSnagx()
        {
            var docs = SelectedDocs();
            if (docs.Count == 0) return;
            var folder = Prompt.Folder(this, "Save Snagit captures to");
            if (folder == null) return;
            foreach (var doc in docs)
            {
                // Characters that are invalid in file names become "_". A title that is blank
                // after trimming becomes "Capture".
                var safe = string.Concat(doc.DisplayTitle.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
                if (safe.Length == 0) safe = "Capture";
                var file = Path.Combine(folder, safe + ".snagx");
                int n = 2;
                while (File.Exists(file)) file = Path.Combine(folder, $"{safe} ({n++}).snagx");
                SnagxFormat.Export(doc, file);
            }
            Status.Text = $"Saved {docs.Count} Snagit capture(s) to {folder}";
        }

        /// <summary>
        /// Asks for options, writes every selected capture and opens the output folder. The status
        /// reports how many files BatchProcess wrote.
        /// </summary>
        private void BatchExport()
        {
            var docs = SelectedDocs();
            if (docs.Count == 0) { Status.Text = "Select the captures to convert."; return; }
            var opts = Dialogs.Batch(this, docs.Count);
            if (opts is null) return;
            int done = BatchProcess(docs, opts);
            Status.Text = $"Converted {done} capture(s) to {opts.Format.ToUpperInvariant()} in {opts.Folder}";
            Prompt.Shell("explorer.exe", opts.Folder);
        }

        /// <summary>Renders each capture with the chosen effects and writes it out.</summary>
        internal static int BatchProcess(IReadOnlyList<ClipDocument> docs, Dialogs.BatchOpts o)
        {
            // Applies the chosen effects to each document in memory, renders it, shrinks it if
            // needed and writes it under a unique name. This method does not save the documents
            // back.
            Directory.CreateDirectory(o.Folder);
            int done = 0;
            foreach (var doc in docs)
            {
                // Options only switch effects on. An effect the capture already has stays, even if
                // its option is unchecked.
                var fx = doc.Page.Effects;
                if (o.Border) fx.Border = true;
                if (o.Shadow) fx.Shadow = true;
                if (o.Rounded) fx.Rounded = true;
                if (o.Torn) fx.TornEdge = true;
                if (o.Gray) fx.Grayscale = true;
                if (!string.IsNullOrWhiteSpace(o.Watermark)) fx.Watermark = o.Watermark;
                if (o.CaptureInfo) doc.Page.Objects.Add(Editor.CaptureInfo.Make(doc));
                var img = Renderer.Flatten(doc);
                // Only shrinks, keeping the aspect ratio. For example, with a limit of 1280, a
                // 2560 × 1440 render scales by 0.5 to 1280 × 720. A limit of 0 means no limit.
                if (o.MaxWidth > 0 && img.PixelWidth > o.MaxWidth)
                {
                    var s = new TransformedBitmap(img, new System.Windows.Media.ScaleTransform((double)o.MaxWidth / img.PixelWidth, (double)o.MaxWidth / img.PixelWidth));
                    s.Freeze();
                    img = s;
                }
                var safe = string.Concat(doc.DisplayTitle.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
                if (safe.Length == 0) safe = "Capture";
                var file = Path.Combine(o.Folder, safe + "." + o.Format);
                int n = 2;
                while (File.Exists(file)) file = Path.Combine(o.Folder, $"{safe} ({n++}).{o.Format}");
                Share.ShareService.Export(img, file, doc.DisplayTitle);
                done++;
            }
            return done;
        }

        /// <summary>Files the selected captures into a synced cloud folder, then points at them.</summary>
        private void SaveToCloud(Share.CloudFolders.Folder c)
        {
            var docs = SelectedDocs();
            // Remains null when nothing is selected, which ends the method silently with no status
            // message and no window.
            string? lastSaved = null;
            foreach (var doc in docs)
            {
                lastSaved = Share.ShareService.SaveToCloud(Renderer.Flatten(doc), doc.DisplayTitle, c);
                Share.ShareService.Log(Library, doc, c.Name, lastSaved);
            }
            if (lastSaved == null) return;
            Status.Text = $"Saved {docs.Count} capture(s) to {c.Name}. They sync and can be shared from there.";
            // Opens the folder with the last written file selected.
            Prompt.Shell("explorer.exe", "/select,\"" + lastSaved + "\"");
        }

        private void Pdf_Click(object sender, RoutedEventArgs e)
        {
            var docs = SelectedDocs();
            if (docs.Count == 0) return;
            var file = Prompt.SaveFile(this, "PDF document|*.pdf", (docs.Count == 1 ? docs[0].DisplayTitle : "Solvivan captures") + ".pdf");
            if (file is null) return;
            // One PDF page per flattened image, in capture order.
            File.WriteAllBytes(file, Share.PdfWriter.Images(docs.Select(Renderer.Flatten).ToList()));
            Status.Text = $"Saved {docs.Count} page(s) to {file}";
        }

        private async void DescribeAll_Click(object sender, RoutedEventArgs e)
        {
            if (!_svc.Ai.Configured) { Dialogs.Settings(this, _svc); return; }
            // Skips videos and captures that already have a caption, so running this again only
            // describes the rest.
            var todo = SelectedItems.Where(i => i.IsImage && string.IsNullOrEmpty(i.Caption)).ToList();
            int n = 0;
            foreach (var i in todo)
            {
                Status.Text = $"Describing {++n}/{todo.Count}…";
                try
                {
                    var doc = ClipFile.Load(i.Path);
                    var d = await _svc.Ai.DescribeAsync(doc);
                    doc.Meta.Ai.Title = d.Title;
                    doc.Meta.Ai.Caption = d.Caption;
                    doc.Meta.Ai.Entities = d.Entities;
                    doc.Meta.Ai.GeneratedAt = DateTime.Now;
                    // New tags are merged without case-sensitive duplicates. For example, ["Bug"]
                    // plus ["bug", "login"] gives ["Bug", "login"].
                    doc.Meta.Tags = doc.Meta.Tags.Concat(d.Tags).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    ClipFile.Save(doc, i.Path);
                    // Each capture is saved and indexed as soon as it is described, so a later
                    // failure keeps the earlier results.
                    Library.Upsert(doc);
                }
                catch (Exception x) { Status.Text = x.Message; return; }
            }
            Refresh();
            Status.Text = $"Described {todo.Count} capture(s).";
        }

        private void Capture_Click(object sender, RoutedEventArgs e) => _svc.ShowCapture?.Invoke();
        /// <summary>
        /// Presets are rebuilt only when the settings dialog reports true.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e) { if (Dialogs.Settings(this, _svc)) RefreshPresets(); }

        private void Assistant_Click(object sender, RoutedEventArgs e)
        {
            // Passes the selected paths that still exist on disk. An empty list is passed as is.
            var selected = SelectedItems.Select(i => i.Path).Where(File.Exists).ToList();
            new Ai.AssistantWindow(selected, _svc).Show();
        }

        private void Phone_Click(object sender, RoutedEventArgs e) => _svc.OpenPhoneDrop();

        // Opens Solvivan Text, scanning the selected pictures first so their text is there.
        private async void Text_Click(object sender, RoutedEventArgs e) {
            // With no image selected, an empty text window opens instead.
            var sel = SelectedItems.Where(i => i.IsImage).ToList();
            if (sel.Count == 0) { _svc.OpenText("", "New text").Activate(); return; }
            var parts = new List<string>();
            // At most 20 captures are read. A capture without text is OCR'd once, then saved and
            // indexed so its text does not need reading again.
            foreach (var i in sel.Take(20)) {
                var doc = ClipFile.Load(i.Path);
                if (string.IsNullOrWhiteSpace(doc.Meta.OcrText)) {
                    Status.Text = "Reading text…";
                    // An OCR failure is ignored, and that capture adds no text.
                    try { (doc.Meta.OcrText, doc.Meta.OcrWords) = await Vision.LocalVision.OcrAsync(doc.Original); ClipFile.Save(doc, i.Path); Library.Upsert(doc); } catch { }
                }
                if (!string.IsNullOrWhiteSpace(doc.Meta.OcrText)) parts.Add(doc.Meta.OcrText);
            }
            Status.Text = "";
            // The texts are separated by blank lines. The title counts at most 20, matching how
            // many captures were read.
            _svc.OpenText(string.Join("\r\n\r\n", parts), (sel.Count == 1 ? "Text from " + sel[0].Title : $"Text from {Math.Min(sel.Count, 20)} captures")).Activate();
        }

        private void History_Click(object sender, RoutedEventArgs e)
        {
            var rows = Library.ShareHistory(200);
            // Each row shows the date in short general format, then the second field padded to 14
            // characters, then the fourth, and the third after an arrow only when it is not empty.
            Dialogs.ShowText(this, "Share history", rows.Count == 0 ? "Nothing shared yet." : string.Join("\n", rows.Select(r => $"{r.Item1:g}  {r.Item2,-14} {r.Item4}{(r.Item3.Length > 0 ? "  →  " + r.Item3 : "")}")));
        }
        private void Folder_Click(object sender, RoutedEventArgs e)
        {
            // The folder is created first, so Explorer always has a folder to open.
            Directory.CreateDirectory(AppPaths.CapturesDir);
            Prompt.Shell("explorer.exe", AppPaths.CapturesDir);
        }

        /// <summary>Ask for the Snagit captures folder, then bring everything over.</summary>
        private async void ImportSnagit_Click(object sender, RoutedEventArgs e)
        {
            var folder = Prompt.Folder(this, "Your Snagit library folder (usually Documents\\Snagit)");
            if (folder == null) return;
            Status.Text = "Importing from Snagit…";
            int images, videos, failed;
            // The progress callback rewrites the status with the running count as items come in.
            try { (images, videos, failed) = await ImportSnagitFolderAsync(_svc, folder, p => Status.Text = "Importing from Snagit… " + p); }
            catch (Exception x) { Refresh(); Status.Text = x.Message; return; }   // a folder that can't be read; what came in so far shows
            Refresh();
            Status.Text = $"Imported {images} captures and {videos} recordings from Snagit" + (failed > 0 ? $" ({failed} couldn't be read)" : "") + ".";
        }

        /// <summary>
        /// Bring a Snagit library in: picture captures keep all their editable objects, recordings
        /// go to the media library. Skips anything already imported, so running it twice is harmless.
        /// </summary>
        internal static async Task<(int Images, int Videos, int Failed)> ImportSnagitFolderAsync(CaptureService svc, string folder, Action<string>? progress = null)
        {
            // Walks every file under the folder, including subfolders. Capture files are converted
            // into new captures, and .mp4 and .gif recordings are copied into the captures folder.
            // Any other file is ignored, and each file that throws counts as failed.
            int images = 0, videos = 0, failed = 0;
            // Remember what's already here so re-importing doesn't pile up duplicates.
            var done = svc.Library.Search("imported from Snagit", 100000, null, null, null, null, null, "newest").Select(i => i.Title).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var path in Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories))
            {
                var ext = Path.GetExtension(path).ToLowerInvariant();
                try
                {
                    if (ext == ".snagx")
                    {
                        if (done.Contains(Path.GetFileNameWithoutExtension(path))) continue;
                        var doc = SnagxFormat.Import(path);
                        // A capture with no stored time takes its file's creation time, so it
                        // sorts where it was made, not at the import time.
                        try { doc.Meta.CapturedAt = doc.Meta.CapturedAt == default ? File.GetCreationTime(path) : doc.Meta.CapturedAt; } catch { }
                        // OCR it now so its words are searchable too, where Windows can read text.
                        try { (doc.Meta.OcrText, doc.Meta.OcrWords) = await Vision.LocalVision.OcrAsync(doc.Original); }
                        catch (InvalidOperationException) { }   // no OCR language here: imported without its words
                        // Saved under a new capture path built from that capture time.
                        ClipFile.Save(doc, AppPaths.NewCapturePath(doc.Meta.CapturedAt, ".clip"));
                        svc.Library.Upsert(doc);
                        images++;
                    }
                    else if (ext == ".mp4" || ext == ".gif")
                    {
                        // Recordings go into a Snagit folder among the captures.
                        var rel = Path.Combine("Snagit", Path.GetFileName(path));
                        var dest = Path.Combine(AppPaths.CapturesDir, rel);
                        // An existing copy is kept and the file is skipped. Two recordings with
                        // the same name in different subfolders import only the first one found.
                        if (File.Exists(dest)) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                        File.Copy(path, dest);
                        try { File.SetCreationTime(dest, File.GetCreationTime(path)); } catch (IOException) { }   // dated as recorded, not as imported
                        svc.Library.SyncFile(dest);
                        videos++;
                    }
                    else continue;
                    progress?.Invoke((images + videos).ToString());
                }
                catch { failed++; }
            }
            // Thumbnail creation is started without being awaited, so the counts return without
            // waiting for it.
            svc.EnsureMediaThumbsAsync();
            return (images, videos, failed);
        }

        private void Reindex_Click(object sender, RoutedEventArgs e)
        {
            // Re-reads the captures folder into the index and reports how many captures it found.
            var n = Library.Reindex();
            Refresh();
            Status.Text = $"Re-indexed {n} capture(s).";
        }

        private async void Import_Click(object sender, RoutedEventArgs e)
        {
            // The first filter covers every supported type. The later filters narrow the dialog to
            // a single kind.
            var files = Prompt.OpenFiles(this, "Images, PDFs and captures|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.webp;*.pdf;*.clip;*.snagx|Snagit captures|*.snagx|Solvivan captures|*.clip|PDF documents|*.pdf");
            if (files is null) return;
            foreach (var f in files)
            try
            {
                // A .clip file opens straight into the editor. This branch does not add it to the
                // library.
                if (f.EndsWith(".clip", StringComparison.OrdinalIgnoreCase)) { _svc.OpenEditor(ClipFile.Load(f)); continue; }
                // Each PDF page becomes its own capture. The status reports how many pages were
                // imported, and a failure names the file and moves on.
                if (f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                { try { var n = await _svc.ImportPdfAsync(f, "PDF"); Status.Text = $"Imported {n} page(s) from {Path.GetFileName(f)}"; } catch (Exception x) { Status.Text = "Couldn't import " + Path.GetFileName(f) + ": " + x.Message; } continue; }
                // Snagit's own format: keeps every effect and every object. A flat PNG would
                // come out, but the part that made it worth opening would not.
                if (f.EndsWith(".snagx", StringComparison.OrdinalIgnoreCase))
                { try { _svc.SaveNewAndOpen(SnagxFormat.Import(f)); } catch (Exception x) { Status.Text = "Couldn't import " + Path.GetFileName(f) + ": " + x.Message; } continue; }
                // Any other file is treated as a picture and saved as a new capture. The catch
                // below reports a damaged file by name, and the loop continues with the next file.
                _svc.SaveNewAndOpen(Imported(f));
            }
            catch (Exception x) { Status.Text = "Couldn't import " + Path.GetFileName(f) + ": " + x.Message; }   // a damaged or unreadable file
        }

        /// <summary>A picture file as a new capture (also for a picture opened from Explorer).</summary>
        internal static ClipDocument Imported(string f)
        {
            // OnLoad reads the whole file during EndInit, so the source file is not locked after
            // import.
            var frame = new BitmapImage();
            frame.BeginInit();
            frame.CacheOption = BitmapCacheOption.OnLoad;
            frame.UriSource = new Uri(f);
            frame.EndInit();
            // Every source format is converted to 4-byte Bgra32 pixels, so the stride is width ×
            // 4. For example, 1920 × 1080 gives a stride of 7680 and a buffer of 8,294,400 bytes.
            var bmp = new FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int stride = bmp.PixelWidth * 4;
            var px = new byte[stride * bmp.PixelHeight];
            bmp.CopyPixels(px, stride, 0);
            // The pixels are re-created at 96 dpi, so a picture saved at another dpi keeps its
            // pixel size and is not rescaled by WPF.
            var src = BitmapSource.Create(bmp.PixelWidth, bmp.PixelHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, px, stride);
            src.Freeze();
            // Imported pictures are marked with the "imported" tag and keep their file name as the
            // window title.
            return new ClipDocument { Original = src, Meta = { App = "Imported", WindowTitle = Path.GetFileName(f), Tags = new List<string> { "imported" } } };
        }
    }
}
