/*
 * Decodes art files, archive entries and pictures into an ArtDocument and shows the result either
 * as a RichTextBox text view, built only when first needed, or as a bitmap in the pixel view,
 * rendered off the UI thread. Loads, pixel renders and gallery work each hold a
 * CancellationTokenSource plus a sequence number, and every await compares its captured number
 * against the current one, so late results from a superseded file are thrown away. Before each
 * load the current file's view settings and scroll position are saved under its key, and the next
 * file's saved settings are applied after decoding. Search, ANSI playback, export, full screen and
 * the gallery all read the same mirrored document fields. Global preferences are written to
 * ViewPreferences whenever the user changes them.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace nfo_viewer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fixed pixel-view scale factors, indexed by _pixelZoomIndex. Index 1 is ×1, which is why
        /// the default and the reset both use 1; stepping clamps at 0.5 and at 4.
        /// </summary>
        private static readonly double[] PixelZoomLevels = { 0.5, 1, 2, 3, 4 };
        /// <summary>
        /// Used only to list the accepted extensions when a dropped file is refused; the actual
        /// check goes through ArtSource.IsSupported.
        /// </summary>
        private static readonly HashSet<string> SupportedExtensions = ArtSource.Extensions;
        /// <summary>
        /// Caps the number of gallery entries.
        /// </summary>
        private const int GalleryMaxFiles = 500;
        /// <summary>
        /// Byte cap handed to ArtSource.Read for each thumbnail, 4 MiB, so the gallery never
        /// decodes a huge file just to draw a small preview.
        /// </summary>
        private const long GalleryMaxThumbnailBytes = 4L * 1024 * 1024;

        /// <summary>
        /// Thumbnail bitmaps keyed by source key plus file write time and length, so an edited file
        /// misses the cache. Together with _thumbnailCacheOrder it evicts oldest-first once 256
        /// entries are held.
        /// </summary>
        private readonly Dictionary<string, System.Windows.Media.Imaging.BitmapSource> _thumbnailCache =
            new Dictionary<string, System.Windows.Media.Imaging.BitmapSource>(StringComparer.Ordinal);
        /// <summary>
        /// Insertion order of _thumbnailCache keys; the head is the next entry to evict.
        /// </summary>
        private readonly Queue<string> _thumbnailCacheOrder = new Queue<string>();
        /// <summary>
        /// Per-file view settings keyed by ArtSource.Key. The internal constructor can swap in
        /// another store.
        /// </summary>
        private readonly FileViewSettingsStore _fileSettings = new FileViewSettingsStore(null);
        /// <summary>
        /// Shared by gallery listing and thumbnail loading. Each new pass cancels whatever pass
        /// holds it, and a pass clears the field in its finally block only while it still owns it.
        /// </summary>
        private CancellationTokenSource _galleryCts;
        /// <summary>
        /// CollectionKey of the list now bound to GalleryList; RefreshGalleryAsync reuses the list
        /// when the next file comes from the same collection.
        /// </summary>
        private string _galleryCollection;
        /// <summary>
        /// Raised while code sets the gallery selection or ItemsSource, so
        /// GalleryList_SelectionChanged does not treat that as a user click and reload.
        /// </summary>
        private bool _suppressGallerySelection;

        /// <summary>
        /// Not clamped when assigned from saved settings; PixelZoom clamps it on every read.
        /// </summary>
        private int _pixelZoomIndex = 1; // × 1 by default

        // ------------------------------------------------------------------
        // User preferences / contextual menus
        // ------------------------------------------------------------------
        private ViewPreferences _prefs = new ViewPreferences();
        private ThemeInfo _theme = ThemeManager.Default;
        private ArtSource _currentSource;
        /// <summary>
        /// The decoded current file, the source for every raster, export and thumbnail; null when
        /// nothing is loaded.
        /// </summary>
        private ArtDocument _document;
        /// <summary>
        /// Token of the load in progress; cancelled by the next load, ClearView or window closing.
        /// </summary>
        private CancellationTokenSource _loadCts;

        // Links

        private readonly Dictionary<int, IReadOnlyList<LinkRange>> _linkCache =
            new Dictionary<int, IReadOnlyList<LinkRange>>();

        // Pixel-view search

        private readonly List<(int Row, int Col, int Length)> _pixelHits =
            new List<(int Row, int Col, int Length)>();
        /// <summary>
        /// -1 means no pixel hit has been shown yet, so the first step of +1 lands on hit 0.
        /// </summary>
        private int _pixelHitIndex = -1;
        /// <summary>
        /// False while the RichTextBox only holds the empty placeholder document;
        /// EnsureTextDocument builds the real one on first need and sets it.
        /// </summary>
        private bool _textDocumentReady;
        // Playback

        private readonly AnsiPlayer _player = new AnsiPlayer();
        /// <summary>
        /// Set while ApplyFileSettings moves the encoding combo, so the handler does not start a
        /// second reload.
        /// </summary>
        private bool _suppressEncodingCombo;

        // ------------------------------------------------------------------
        // Zoom parameters
        // ------------------------------------------------------------------
        private const double DefaultFontSize = 14.0;
        /// <summary>
        /// Text-view font sizes run from 8 to 36 points in steps of 1; 14 counts as 100 % in the
        /// zoom indicator.
        /// </summary>
        private const double MinFontSize = 8.0;
        private const double MaxFontSize = 36.0;
        private const double FontSizeStep = 1.0;
        private double _currentFontSize = DefaultFontSize;

        // ------------------------------------------------------------------
        // PayPal donate configuration
        // ------------------------------------------------------------------
        private const string DonateUrl =
            "https://www.paypal.com/donate?business=donations%40example.com" +
            "&currency_code=EUR&amount=5&item_name=BrainView+%E2%80%94+code+by+Sample+Author";

        // ------------------------------------------------------------------
        // Search state
        // ------------------------------------------------------------------
        private readonly List<(TextPointer Start, TextPointer End)> _searchHits
            = new List<(TextPointer Start, TextPointer End)>();
        /// <summary>
        /// Restarted on every keystroke, so the search runs only after typing has paused for 150
        /// ms.
        /// </summary>
        private readonly DispatcherTimer _searchDebounce =
            new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        /// <summary>
        /// Position in _searchHits of the selected text match; -1 before the first step.
        /// </summary>
        private int _currentHitIndex = -1;
        /// <summary>
        /// The term CollectHits matches against; empty means no search is active and the status
        /// text is blank.
        /// </summary>
        private string _currentSearchTerm = string.Empty;
        private bool _caseSensitive;

        // Derived file state
        private string _currentFilePath;
        private string _currentFileExtension;
        private string[] _plainLines = Array.Empty<string>();
        private SauceRecord _currentSauce;
        private string _encodingName = string.Empty;
        private bool _suppressLanguageCombo;
        private EncodingMode _encodingMode;
        private AnsiRenderModel _currentModel;
        private long _fileSizeBytes;
        private int _columns, _rows;
        private bool _truncated;
        /// <summary>
        /// Bumped by every load, by ClearView and by closing. Async work captures it first and
        /// drops its result if it has changed since.
        /// </summary>
        private int _loadSequence;
        private string _currentText;
        private RenderMode _renderMode;
        private BitmapFont _embeddedFont;
        private bool _iceColors;
        private ArtFormat _format;
        private bool _suppressBaudCombo;
        private bool _fullScreen;
        private bool _fitWidth;
        private WindowState _beforeFullScreenState;
        private WindowStyle _beforeFullScreenStyle;
        private ResizeMode _beforeFullScreenResize;
        private Rect _beforeFullScreenBounds;
        private bool _textControlsInitialized;
        /// <summary>
        /// True between ApplyFileSettings and the first restore of each view. While set,
        /// CaptureFileSettings saves the loaded position instead of the not-yet-restored scroll
        /// offset.
        /// </summary>
        private bool _restoreTextPosition;
        private bool _restorePixelPosition;
        private ViewMode _viewMode;
        // Overrides (null = auto from SAUCE)
        private BitmapFont _fontOverride;
        /// <summary>
        /// Null means follow the file's SAUCE record; true or false forces the option.
        /// </summary>
        private bool? _nineSpacingOverride;
        private bool? _legacyAspectOverride;
        private bool _crt;
        /// <summary>
        /// Bumped by CancelPixelRender; a pixel render whose captured value no longer matches
        /// discards its bitmap.
        /// </summary>
        private int _pixelSequence;
        private CancellationTokenSource _pixelCts;

        /// <summary>
        /// Column count forced onto the decoder; null lets the decoder pick the width.
        /// </summary>
        private int? _widthOverride;
        /// <summary>
        /// Settings applied for the current file; RestoreReadingPosition and CaptureFileSettings
        /// read their saved positions from it.
        /// </summary>
        private FileViewSettings _loadedSettings;
        public MainWindow() : this(null) { }

        /// <summary>
        /// A null store keeps the default instance created by the field initializer.
        /// </summary>
        internal MainWindow(FileViewSettingsStore fileSettings)
        {
            if (fileSettings != null)
                _fileSettings = fileSettings;
            InitializeComponent();
            // WPF walks the comma-separated family list and uses the first font that is installed,
            // so the viewer still works without the bitmap-style faces.
            ContentRichTextBox.FontFamily = new FontFamily(AnsiFlowDocument.PreferredFontStack);

            // Localization is initialised before the combo is synced and the labels are filled,
            // because both read the current language.
            _searchDebounce.Tick += SearchDebounce_Tick;
            Localization.Initialize();
            SyncLanguageCombo();
            ApplyTranslations();
            Localization.LanguageChanged += OnLanguageChanged;
            // ClearView fills the empty-state labels and placeholder document. It runs before any
            // file exists, so its SaveFileSettings call does nothing.
            ClearView();
            UpdateZoomIndicator();

            // Preferences are loaded before InitPlayback and InitViewPreferences, which both read
            // them.
            _prefs = ViewPreferences.Load();
            InitPlayback();
            InitViewPreferences();
            // In-file links: clicking a highlighted URL opens it
            AnsiFlowDocument.LinkActivated = OpenUrl;

            // Runs before the window is shown, so a restored position applies from the first
            // frame.
            RestorePlacement();
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
        }

        /// <summary>Restores the last window position and size, holding back from off-screen placements.</summary>
        private void RestorePlacement()
        {
            var saved = WindowPlacement.Load();
            // A missing placement, or one no longer on any screen, keeps the default size and
            // startup location.
            if (!saved.HasValue || !saved.Value.IsOnScreen()) return;

            var p = saved.Value;
            // Manual startup location is needed, otherwise WPF ignores the Left and Top set below.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = p.Left;
            Top = p.Top;
            Width = p.Width;
            Height = p.Height;
            if (p.Maximized) WindowState = WindowState.Maximized;
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Saved first, while _currentSource and the scroll offsets still describe the open
            // file.
            SaveFileSettings();
            // Leaving full screen restores the earlier window style and state, so the placement
            // saved below describes the normal window and not the borderless one.
            if (_fullScreen) ToggleFullScreen();
            // Bumping the sequence makes any load still awaiting drop its result instead of
            // touching a closing window.
            _loadSequence++;
            _loadCts?.Cancel();
            CancelPixelRender();
            _galleryCts?.Cancel();
            _player.Stop();
            _searchDebounce.Stop();
            Localization.LanguageChanged -= OnLanguageChanged;

            // Remember where the window was left for the next launch.
            bool maximized = WindowState == WindowState.Maximized;
            // RestoreBounds gives the normal-size rectangle when the window is maximised or
            // minimised, so the next launch gets a usable size; the maximised flag is stored
            // separately.
            var bounds = WindowState == WindowState.Normal
                ? new System.Windows.Rect(Left, Top, Width, Height)
                : RestoreBounds; // the normal bounds of a maximised window
            new WindowPlacement(bounds.Left, bounds.Top, bounds.Width, bounds.Height, maximized).Save();
        }

        /// <summary>Loads the file given on the command line, if any (file association).</summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Skips the executable path and an optional "--" separator, then takes the first
            // non-blank argument as the file to open.
            string argument = Environment.GetCommandLineArgs()
                .Skip(1)
                .FirstOrDefault(a => a != "--" && !string.IsNullOrWhiteSpace(a));

            if (argument != null) await LoadFileAsync(argument);
        }

        // ------------------------------------------------------------------
        // Translations / language
        // ------------------------------------------------------------------
        private void OnLanguageChanged()
        {
            // Static labels come from ApplyTranslations; the file-dependent status and metrics
            // texts need RefreshDynamicState.
            ApplyTranslations();
            RefreshDynamicState();
        }

        /// <summary>
        /// Selects the combo entry whose Tag equals the current language code. The suppress flag
        /// stops the selection handler from calling SetLanguage back.
        /// </summary>
        private void SyncLanguageCombo()
        {
            _suppressLanguageCombo = true;
            try
            {
                foreach (object item in LanguageCombo.Items)
                {
                    if (item is ComboBoxItem cbi && cbi.Tag as string == Localization.CurrentLanguage)
                    {
                        LanguageCombo.SelectedItem = cbi;
                        break;
                    }
                }
            }
            finally
            {
                _suppressLanguageCombo = false;
            }
        }

        /// <summary>
        /// Reapplied on every language change. It also calls RefreshViewControls and
        /// RefreshPlaybackControls, since their labels mix check marks and state with translated
        /// text.
        /// </summary>
        private void ApplyTranslations()
        {
            // Toolbar
            OpenButton.Content = Localization.Get("OpenFile");
            OpenButton.ToolTip = Localization.Get("TooltipOpen");
            RecentButton.Content = Localization.Get("Recent");
            RecentButton.ToolTip = Localization.Get("TooltipRecent");
            CopyButton.Content = Localization.Get("Copy");
            CopyButton.ToolTip = Localization.Get("TooltipCopy");
            FindToolbarButton.Content = Localization.Get("Find");
            FindToolbarButton.ToolTip = Localization.Get("TooltipFind");
            ClearButton.Content = Localization.Get("Clear");
            LanguageLabel.Text = Localization.Get("LanguageLabel");
            EncodingLabel.Text = Localization.Get("EncodingLabel");
            SauceInfoText.ToolTip = Localization.Get("TooltipSauceInfo");

            // Search bar
            SearchLabel.Text = Localization.Get("FindLabel");
            FindPrevButton.Content = Localization.Get("FindPrev");
            FindPrevButton.ToolTip = Localization.Get("TooltipFindPrev");
            FindNextButton.Content = Localization.Get("FindNext");
            FindNextButton.ToolTip = Localization.Get("TooltipFindNext");
            CloseSearchButton.ToolTip = Localization.Get("TooltipCloseSearch");
            CaseSensitiveButton.ToolTip = Localization.Get("TooltipCaseSensitive");

            // Footer
            DonateRun.Text = Localization.Get("DonateLink");
            DonateHyperlink.ToolTip = Localization.Get("DonateTooltip");

            // Viewer context menu
            CtxCopy.Header = Localization.Get("MenuCopy");
            CtxSelectAll.Header = Localization.Get("MenuSelectAll");
            CtxCopyAll.Header = Localization.Get("MenuCopyAll");
            CtxFind.Header = Localization.Get("MenuFindItem");
            CtxExportPng.Header = Localization.Get("MenuExportPng");
            CtxSauce.Header = Localization.Get("MenuSauceInfo");

            // Top menus
            FileMenu.Header = Localization.Get("MenuFile");
            OpenMenuItem.Header = Localization.Get("MenuOpenItem");
            RecentMenuItem.Header = Localization.Get("MenuRecentItem");
            RecentPlaceholder.Header = Localization.Get("RecentEmpty");
            PrevFileMenuItem.Header = Localization.Get("MenuPrevFile");
            NextFileMenuItem.Header = Localization.Get("MenuNextFile");
            ExportPngMenuItem.Header = Localization.Get("MenuExportPng");
            ExitMenuItem.Header = Localization.Get("MenuExit");

            ViewMenu.Header = Localization.Get("MenuView");
            ZoomInMenuItem.Header = Localization.Get("MenuZoomIn");
            ZoomOutMenuItem.Header = Localization.Get("MenuZoomOut");
            ZoomResetMenuItem.Header = Localization.Get("MenuZoomReset");
            FindMenuItem.Header = Localization.Get("MenuFindItem");
            CopyAllMenuItem.Header = Localization.Get("MenuCopyAll");
            SauceMenuItem.Header = Localization.Get("MenuSauceInfo");
            ClearMenuItem.Header = Localization.Get("MenuClearView");

            HelpMenu.Header = Localization.Get("MenuHelp");
            DonateMenuItem.Header = Localization.Get("MenuDonateItem");
            AboutMenuItem.Header = Localization.Get("MenuAbout");

            ExportGifMenuItem.Header = Localization.Get("MenuExportGif");
            ExportHtmlMenuItem.Header = Localization.Get("MenuExportHtml");
            ExportTextMenuItem.Header = Localization.Get("MenuExportText");
            FontMenu.Header = Localization.Get("MenuFont");
            PlayMenuItem.Header = Localization.Get("MenuPlay");
            StopPlayMenuItem.Header = Localization.Get("MenuStopPlay");
            CopyImageMenuItem.Header = Localization.Get("MenuCopyImage");
            CtxCopyImage.Header = Localization.Get("MenuCopyImage");
            CtxPlay.Header = Localization.Get("MenuPlay");
            PixelViewButton.ToolTip = Localization.Get("TooltipPixelView");
            PlayButton.ToolTip = Localization.Get("TooltipPlay");
            GalleryButton.ToolTip = Localization.Get("TooltipGallery");
            PlaybackLabel.Text = Localization.Get("PlaybackLabel");
            StopPlaybackButton.Content = Localization.Get("Stop");
            SkipPlaybackButton.Content = Localization.Get("SkipToEnd");
            BaudLabel.Text = Localization.Get("BaudLabel");

            // Once a gallery list is bound, the title holds the collection name and count, so only
            // the empty title is translated.
            if (GalleryList.ItemsSource == null) GalleryTitle.Text = Localization.Get("GalleryTitle");
            RefreshViewControls();
            RefreshPlaybackControls();

        }

        /// <summary>Re-renders text that is loaded/contextual and must follow the current language.</summary>
        private void RefreshDynamicState()
        {
            // With no file the toolbar shows the empty-state text; otherwise it rebuilds the file
            // label and "loaded" status in the new language.
            if (_currentFilePath == null)
            {
                FileInfoText.Text = Localization.Get("NoFileLoaded");
                UpdateStatus(Localization.Get("DefaultStatus"));
            }
            else
            {
                FileInfoText.Text = FormatFileInfo(_currentSource?.Name ?? _currentFilePath, _currentFileExtension ?? string.Empty, _format);
                UpdateStatus(Localization.Format("StatusLoaded", _currentSource?.DisplayName ?? _currentFilePath));
            }

            UpdateMetricsText();
            UpdateSearchStatus();
        }

        private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Language changes arrive back through Localization.LanguageChanged, which refreshes
            // every label.
            if (_suppressLanguageCombo) return;
            if (LanguageCombo.SelectedItem is ComboBoxItem { Tag: string lang })
                Localization.SetLanguage(lang);
        }

        /// <summary>
        /// Reloads the current file with the new encoding. restoreSettings false makes
        /// LoadSourceAsync capture the live settings, which already carry the new _encodingMode, so
        /// zoom and scroll position survive the reload.
        /// </summary>
        private async void EncodingCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEncodingCombo) return;
            if (!(EncodingCombo.SelectedItem is ComboBoxItem { Tag: string tag })) return;
            // An unknown tag or the encoding already in use does nothing, which also ignores the
            // selection events raised while the combo is first filled.
            if (!Enum.TryParse(tag, out EncodingMode mode) || mode == _encodingMode) return;
            _encodingMode = mode;

            // Re-read and re-render with the chosen encoding for the current file.
            if (_currentSource != null)
                await LoadSourceAsync(_currentSource, restoreSettings: false);
        }

        // ------------------------------------------------------------------
        // Keyboard shortcuts
        // ------------------------------------------------------------------
        private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
            // While Alt is held WPF reports Key.System and puts the real key in SystemKey, so
            // Alt+Left and Alt+Right are matched through this.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;

            if (ctrl && key == Key.O)
            {
                // Handled is set before the await; once the handler yields, the routed event has
                // already moved on.
                e.Handled = true;
                await OpenFileDialogAndLoad();
            }
            else if (ctrl && key == Key.F)
            {
                OpenSearch();
                e.Handled = true;
            }
            else if (ctrl && key == Key.E)
            {
                e.Handled = true;
                ExportPng();
            }
            else if (ctrl && (key == Key.Add || key == Key.OemPlus)) { ZoomIn(); e.Handled = true; }
            else if (ctrl && (key == Key.Subtract || key == Key.OemMinus)) { ZoomOut(); e.Handled = true; }
            else if (ctrl && (key == Key.D0 || key == Key.NumPad0)) { ZoomReset(); e.Handled = true; }
            else if (alt && key == Key.Left) { e.Handled = true; await NavigateFolderAsync(-1); }
            else if (alt && key == Key.Right) { e.Handled = true; await NavigateFolderAsync(+1); }
            else if (ctrl && key == Key.P) { ToggleViewMode(); e.Handled = true; }
            else if (ctrl && key == Key.T) { ToggleCrt(); e.Handled = true; }
            else if (key == Key.F5)
            {
                // Shift+F5 stops playback; plain F5 starts it when idle and pauses or resumes it
                // otherwise.
                if (shift) StopPlayback();
                else TogglePlayPause();
                e.Handled = true;
            }
            else if (key == Key.F7) { ToggleGallery(); e.Handled = true; }
            else if (key == Key.F11) { ToggleFullScreen(); e.Handled = true; }
            else if (ctrl && key == Key.W) { ToggleFitWidth(); e.Handled = true; }
            else if (key == Key.F3)
            {
                // F3 and Shift+F3 step through search matches even while the search bar is hidden.
                if (shift) GoToHit(-1);
                else GoToHit(1);
                e.Handled = true;
            }
            else if (key == Key.Escape && SearchBar.Visibility == Visibility.Visible) { CloseSearch(); e.Handled = true; }
            else if (key == Key.Escape && _fullScreen) { ToggleFullScreen(); e.Handled = true; }
        }

        // ------------------------------------------------------------------
        // Open file / recent files
        // ------------------------------------------------------------------
        private async void OpenButton_Click(object sender, RoutedEventArgs e)
            => await OpenFileDialogAndLoad();

        /// <summary>
        /// Builds a new popup on each click, so the list always matches the stored recent files.
        /// </summary>
        private void RecentButton_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            var recent = RecentFiles.Load();

            if (recent.Count == 0)
            {
                menu.Items.Add(new MenuItem
                {
                    Header = Localization.Get("RecentEmpty"),
                    IsEnabled = false
                });
            }
            else
            {
                foreach (string path in recent)
                {
                    // Underscores are doubled because a single underscore in a WPF header marks an
                    // access key and would be hidden.
                    var item = new MenuItem
                    {
                        Header = Path.GetFileName(path).Replace("_", "__"),
                        ToolTip = path
                    };
                    item.Click += async (_, _) => await LoadFileAsync(path);
                    menu.Items.Add(item);
                }
                menu.Items.Add(new Separator());
                var clearItem = new MenuItem { Header = Localization.Get("RecentClear") };
                clearItem.Click += (_, _) => RecentFiles.Clear();
                menu.Items.Add(clearItem);
            }

            menu.PlacementTarget = RecentButton;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// With no selection, or in pixel view where nothing can be selected, the button copies the
        /// whole text instead.
        /// </summary>
        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            // No scrolling and no selection in pixel view: the natural gesture is "copy the drawing".
            if (_viewMode == ViewMode.Pixels || ContentRichTextBox.Selection.IsEmpty)
            {
                CopyAll();
                return;
            }
            try
            {
                ContentRichTextBox.Copy();
                UpdateStatus(Localization.Get("StatusCopied"));
            }
            catch (Exception ex) { UpdateStatus(Localization.Format("StatusClipboardFail", ex.Message)); }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            ClearView();
            UpdateStatus(Localization.Get("StatusCleared"));
        }

        private void FindButton_Click(object sender, RoutedEventArgs e)
            => OpenSearch();

        /// <summary>
        /// Shell execution opens the donation page in the default browser; a failure only changes
        /// the status text.
        /// </summary>
        private void Donate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(DonateUrl) { UseShellExecute = true });
                UpdateStatus(Localization.Get("StatusOpenDonate"));
            }
            catch (Exception ex)
            {
                UpdateStatus(Localization.Format("StatusDonateFail", ex.Message));
            }
        }

        // ------------------------------------------------------------------
        // Top menu
        // ------------------------------------------------------------------
        private void ExitMenuItem_Click(object sender, RoutedEventArgs e) => Close();

        private void ZoomInMenuItem_Click(object sender, RoutedEventArgs e) => ZoomIn();
        private void ZoomOutMenuItem_Click(object sender, RoutedEventArgs e) => ZoomOut();
        private void ZoomResetMenuItem_Click(object sender, RoutedEventArgs e) => ZoomReset();
        private void CopyAllMenuItem_Click(object sender, RoutedEventArgs e) => CopyAll();
        private void ExportPngMenuItem_Click(object sender, RoutedEventArgs e) => ExportPng();
        private void SauceMenuItem_Click(object sender, RoutedEventArgs e) => ShowSauceDetails();
        private void SauceInfoText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => ShowSauceDetails();

        private async void PrevFileMenuItem_Click(object sender, RoutedEventArgs e) => await NavigateFolderAsync(-1);
        private async void NextFileMenuItem_Click(object sender, RoutedEventArgs e) => await NavigateFolderAsync(+1);

        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Shows three version parts; without an assembly version the text gets an empty
            // string.
            string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? string.Empty;
            MessageBox.Show(this, Localization.Format("AboutText", version),
                Localization.Get("AboutTitle"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ------------------------------------------------------------------
        // Viewer context menu
        // ------------------------------------------------------------------
        private void SelectAll_Click(object sender, RoutedEventArgs e) => ContentRichTextBox.SelectAll();

        /// <summary>Enables or disables context menu entries depending on content state and selection.</summary>
        private void DocContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Runs each time the menu opens, so the entries follow the current selection and
            // document.
            CtxCopy.IsEnabled = !ContentRichTextBox.Selection.IsEmpty;
            CtxSauce.IsEnabled = _currentSauce != null;
            CtxExportPng.IsEnabled = _currentFilePath != null && _plainLines.Length > 0;
            CtxCopyImage.IsEnabled = _plainLines.Length > 0;
            CtxPlay.IsEnabled = CanPlay;
        }

        /// <summary>
        /// Rebuilt on every opening, like the toolbar popup, so entries added or cleared since then
        /// appear.
        /// </summary>
        private void RecentMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            RecentMenuItem.Items.Clear();
            var recent = RecentFiles.Load();

            if (recent.Count == 0)
            {
                RecentMenuItem.Items.Add(new MenuItem
                {
                    Header = Localization.Get("RecentEmpty"),
                    IsEnabled = false
                });
                return;
            }

            foreach (string path in recent)
            {
                var item = new MenuItem
                {
                    Header = Path.GetFileName(path).Replace("_", "__"),
                    ToolTip = path
                };
                item.Click += async (_, _) => await LoadFileAsync(path);
                RecentMenuItem.Items.Add(item);
            }

            RecentMenuItem.Items.Add(new Separator());
            var clearItem = new MenuItem { Header = Localization.Get("RecentClear") };
            clearItem.Click += (_, _) => RecentFiles.Clear();
            RecentMenuItem.Items.Add(clearItem);
        }

        // ------------------------------------------------------------------
        // Core helpers
        // ------------------------------------------------------------------
        private static string BuildOpenFilter()
        {
            // The filter alternates description and pattern, separated by "|". The first pair,
            // every supported extension plus zip, is the default the dialog opens with.
            string[] archiveExtensions = { ".zip" };
            return string.Join("|",
                Localization.Get("DialogFilterSupported"), ArtSource.Patterns(ArtSource.TextExtensions, ArtSource.PictureExtensions, archiveExtensions),
                Localization.Get("DialogFilterText"), ArtSource.Patterns(ArtSource.TextExtensions),
                Localization.Get("DialogFilterPictures"), ArtSource.Patterns(ArtSource.PictureExtensions),
                Localization.Get("DialogFilterZip"), ArtSource.Patterns(archiveExtensions),
                Localization.Get("DialogFilterAll"), "*.*");
        }

        private async Task OpenFileDialogAndLoad()
        {
            var openFileDialog = new OpenFileDialog
            {
                Title = Localization.Get("DialogTitle"),
                Filter = BuildOpenFilter(),
                CheckFileExists = true,
                Multiselect = false
            };

            if (openFileDialog.ShowDialog() == true)
                await LoadFileAsync(openFileDialog.FileName);
        }

        // ------------------------------------------------------------------
        // Drag & drop
        // ------------------------------------------------------------------
        private void Window_DragOver(object sender, DragEventArgs e)
        {
            // Only file drops are accepted; anything else shows the no-drop cursor.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
                return;
            }

            e.Effects = DragDropEffects.None;
        }

        private async void Window_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;

            // A drop may carry several paths; only the first one is opened and the status notes
            // that the rest were ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
                return;

            if (paths.Length > 1)
                UpdateStatus(Localization.Format("StatusMultipleFiles", Path.GetFileName(paths[0])));

            string path = paths[0];
            string ext = Path.GetExtension(path);
            // Unsupported files are refused before any read, and the message lists the accepted
            // extensions plus zip.
            if (!ArtSource.IsSupported(path))
            {
                UpdateStatus(Localization.Format("StatusUnsupportedExt", ext,
                    string.Join(", ", SupportedExtensions) + ", .zip"));
                return;
            }

            await LoadFileAsync(path);
        }

        /// <summary>Resets the non-visible file state cleared by <see cref="ClearView"/>.</summary>
        private void ResetContentState()
        {
            // Returns every field that describes a loaded file to its empty value; the visible
            // controls are reset by ClearView.
            _currentSource = null;
            _document = null;
            _textDocumentReady = false;
            _loadedSettings = null;
            _restorePixelPosition = _restoreTextPosition = false;
            _currentFilePath = null;
            _currentFileExtension = null;
            _currentSauce = null;
            _currentModel = null;
            _plainLines = Array.Empty<string>();
            _encodingName = string.Empty;
            _fileSizeBytes = 0;
            _columns = _rows = 0; _truncated = false;
            _currentText = null; _renderMode = RenderMode.Ansi; _embeddedFont = null;
            _iceColors = false; _format = ArtFormat.Plain;
            _linkCache.Clear();
        }

        // ------------------------------------------------------------------
        // Clear view
        // ------------------------------------------------------------------
        private void ClearView()
        {
            // Settings are saved while _currentSource still exists, then the sequence bump and the
            // cancellations stop every load, render and gallery pass in flight.
            SaveFileSettings();
            _loadSequence++;
            _loadCts?.Cancel();
            StopPlayback(restoreView: false);
            CancelPixelRender();
            _galleryCts?.Cancel();
            _galleryCollection = null;
            GalleryList.ItemsSource = null;
            PixelImage.Source = null;
            GlowImage.Source = null;
            // The empty placeholder gets the current font size so the zoom indicator, which reads
            // the document's size, stays right.
            var empty = CreatePlainDocument(Array.Empty<string>());
            ApplyFontSize(empty);
            ContentRichTextBox.Document = empty;
            ResetContentState();
            Title = "BrainView";
            EncodingCombo.IsEnabled = true;
            FileInfoText.Text = Localization.Get("NoFileLoaded");
            SauceInfoText.Text = string.Empty;
            SauceInfoText.Visibility = Visibility.Collapsed;
            UpdateMetricsText();
            UpdateStatus(Localization.Get("DefaultStatus"));
            ResetSearch();
        }

        // ------------------------------------------------------------------
        // Next/previous file in the folder (Alt+← / Alt+→)
        // ------------------------------------------------------------------
        private async Task NavigateFolderAsync(int delta)
        {
            // Moves to the previous or next file in the same folder or archive, wrapping at both
            // ends.
            if (_currentSource == null) { UpdateStatus(Localization.Get("StatusNoFileForNav")); return; }

            var current = _currentSource;
            int sequence = _loadSequence;
            List<ArtSource> siblings;
            try
            {
                // Listing runs off the UI thread; if another load or clear happened meanwhile, the
                // result is dropped.
                siblings = await Task.Run(() => current.ListSiblings());
                if (sequence != _loadSequence) return;
            }
            catch (Exception ex)
            {
                UpdateStatus(Localization.Format("StatusError", ex.Message));
                return;
            }

            if (siblings.Count <= 1) { UpdateStatus(Localization.Get("StatusNoOtherFiles")); return; }

            // If the current file is no longer in the listing, navigation counts from the first
            // entry.
            int index = siblings.FindIndex(f => f.Key == current.Key);
            if (index < 0) index = 0;

            // The double modulo keeps the index non-negative. With 5 siblings, index 0 and delta
            // -1 give ((0 - 1) % 5 + 5) % 5 = 4, the last file; index 4 and +1 give 0.
            int next = ((index + delta) % siblings.Count + siblings.Count) % siblings.Count;
            await LoadSourceAsync(siblings[next]);
        }

        private void ShowSauceDetails()
        {
            // Opens the SAUCE details as a modal dialog owned by this window.
            if (_currentSauce == null) { UpdateStatus(Localization.Get("StatusNoSauce")); return; }

            var sauceWindow = new SauceWindow(_currentSauce, _theme) { Owner = this };
            sauceWindow.ShowDialog();
        }

        // ------------------------------------------------------------------
        //  EXPORT
        // ------------------------------------------------------------------
        private void ExportPng()
        {
            // Takes the document into a local before the dialog, so the raster below uses the file
            // that was open when export began.
            var document = _document;
            if (document == null) { UpdateStatus(Localization.Get("StatusNothingToExport")); return; }

            var save = new SaveFileDialog
            {
                Title = Localization.Get("ExportDialogTitle"),
                Filter = Localization.Get("ExportFilterPng") + "|*.png",
                FileName = Path.GetFileNameWithoutExtension(_currentSource?.Name ?? "brainview") + ".png",
                DefaultExt = ".png",
                AddExtension = true
            };
            if (save.ShowDialog() != true) return;
            try
            {
                // Rasterised on the UI thread with export options, which bake the legacy aspect
                // into the pixels instead of relying on the on-screen transform.
                PixelBuffer buffer = document.Rasterize(CurrentRasterOptions(forExport: true), true, CancellationToken.None);
                AnsiImageExporter.SavePng(buffer, save.FileName);
                UpdateStatus(Localization.Format("StatusExported", save.FileName));
            }
            catch (AnsiImageExporter.TooLargeException) { UpdateStatus(Localization.Get("StatusImageTooLarge")); }
            catch (PixelRasterizer.TooLargeException) { UpdateStatus(Localization.Get("StatusImageTooLarge")); }
            catch (Exception ex) { UpdateStatus(Localization.Format("StatusExportFail", ex.Message)); }
        }

        /// <summary>Builds a fresh render model of the current file for the exporters.</summary>
        private AnsiRenderModel BuildExportModel() => _document?.RasterModel;

        /// <summary>Copies the whole plain text of the current file to the clipboard.</summary>
        private void CopyAll()
        {
            // Joins the plain lines with the platform newline; an empty document copies nothing
            // and leaves the status alone.
            if (_plainLines.Length == 0) return;
            string text = string.Join(Environment.NewLine, _plainLines);
            if (string.IsNullOrEmpty(text)) return;
            if (TrySetClipboardText(text))
                UpdateStatus(Localization.Get("StatusCopied"));
        }

        /// <summary>Sets the clipboard text, retrying when another process holds the clipboard.</summary>
        private bool TrySetClipboardText(string text)
        {
            // Tries up to three times in a row and reports only the last failure, because another
            // process can hold the clipboard briefly.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    // The second argument keeps the data on the clipboard after this application
                    // exits.
                    Clipboard.SetDataObject(text, true);
                    return true;
                }
                catch (Exception ex)
                {
                    if (attempt == 3)
                    {
                        UpdateStatus(Localization.Format("StatusClipboardFail", ex.Message));
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Plain and ANSI files show only name and extension, images also, and other formats add
        /// their format name: "logo.ans" as Ansi gives "logo.ans • ANS".
        /// </summary>
        private static string FormatFileInfo(string path, string extension, ArtFormat format)
        {
            string info = Path.GetFileName(path) + " • " + extension.TrimStart('.').ToUpperInvariant();
            bool common = format is ArtFormat.Plain or ArtFormat.Ansi;
            if (!common && !ArtFormats.IsImage(format))
                return $"{info} • {format}";
            return info;
        }

        /// <summary>
        /// Shows size in cells, file size, colour count for images, the decoder's encoding name and
        /// a truncation warning; hidden when no rows are loaded.
        /// </summary>
        private void UpdateMetricsText()
        {
            if (_currentFilePath == null || _rows == 0)
            {
                MetricsText.Text = string.Empty;
                MetricsText.ToolTip = null;
                return;
            }

            var parts = new List<string> { $"{_columns} × {_rows}", FormatBytes(_fileSizeBytes) };
            RasterImage image = _document?.Image;
            if (image != null && image.ColorCount > 0)
                parts.Add(Localization.Format("MetricsColours", image.ColorCount));
            if (!string.IsNullOrEmpty(_encodingName))
                parts.Add(_encodingName);
            if (_truncated)
                parts.Add("⚠ " + Localization.Format("MetricsTruncated", AnsiDocumentRenderer.MaxRows));

            MetricsText.Text = string.Join("  •  ", parts);
            MetricsText.ToolTip = Localization.Get("TooltipMetrics");
        }

        /// <summary>
        /// Uses 1024-based units with one optional decimal: 1536 bytes give "1.5 KB" and 500 give
        /// "500 B".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024d:0.#} KB";
            return $"{bytes / (1024d * 1024d):0.#} MB";
        }

        /// <summary>
        /// GIF export replays the file at the current baud rate, so it needs the same text content
        /// playback needs.
        /// </summary>
        private async void ExportGifMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!CanPlay) { UpdateStatus(Localization.Get("StatusPlaybackNeedsText")); return; }
            AnsiRenderModel model = BuildExportModel();
            if (model == null) return;

            string path = AskExportPath("ExportFilterGif", ".gif");
            if (path == null) return;

            // Capture on the UI thread; the (byte by byte) encoding then runs off it.
            string text = _currentText;
            int width = model.Width;
            bool ice = _iceColors;
            RenderMode mode = _renderMode;
            RasterOptions options = CurrentRasterOptions(forExport: true);
            int baud = _player.Baud;
            UpdateStatus(Localization.Get("StatusExportingGif"));

            try
            {
                int frames = await Task.Run(() =>
                {
                    // The stream is opened inside the task and disposed with the using when
                    // encoding ends or throws.
                    using (var stream = File.Create(path))
                        return GifExporter.Export(stream, text, width, ice, mode, options, baud);
                });
                UpdateStatus(Localization.Format("StatusExportedGif", path, frames));
            }
            catch (PixelRasterizer.TooLargeException) { UpdateStatus(Localization.Get("StatusImageTooLarge")); }
            catch (Exception ex) { UpdateStatus(Localization.Format("StatusExportFail", ex.Message)); }
        }

        private void ExportHtmlMenuItem_Click(object sender, RoutedEventArgs e)
        {
            AnsiRenderModel model = BuildExportModel();
            if (model == null) { UpdateStatus(Localization.Get("StatusNothingToExport")); return; }

            string path = AskExportPath("ExportFilterHtml", ".html");
            if (path == null) return;

            try
            {
                string title = _currentSource?.Name ?? "BrainView";
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(path, HtmlExporter.Build(model, title), new UTF8Encoding(false));
                UpdateStatus(Localization.Format("StatusExported", path));
            }
            catch (Exception ex) { UpdateStatus(Localization.Format("StatusExportFail", ex.Message)); }
        }

        private void ExportTextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (_plainLines.Length == 0) { UpdateStatus(Localization.Get("StatusNothingToExport")); return; }

            string path = AskExportPath("ExportFilterText", ".txt");
            if (path == null) return;

            try
            {
                // Plain text without SAUCE: not a DOS artwork any more, a text file.
                File.WriteAllText(path, string.Join("\r\n", _plainLines) + "\r\n", new UTF8Encoding(true));
                UpdateStatus(Localization.Format("StatusExported", path));
            }
            catch (Exception ex) { UpdateStatus(Localization.Format("StatusExportFail", ex.Message)); }
        }

        /// <summary>Opens a save dialog with the right filter and extension.</summary>
        private string AskExportPath(string filterKey, string extension)
        {
            // Proposes the current file's name with the new extension; returns null when the user
            // cancels.
            var save = new SaveFileDialog
            {
                Title = Localization.Get("ExportDialogTitle"),
                Filter = Localization.Get(filterKey) + "|*" + extension,
                FileName = Path.GetFileNameWithoutExtension(_currentSource?.Name ?? "brainview") + extension,
                DefaultExt = extension,
                AddExtension = true
            };
            return save.ShowDialog() == true ? save.FileName : null;
        }

        private void CopyImageMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var document = _document;
            if (document == null) { UpdateStatus(Localization.Get("StatusNothingToExport")); return; }
            try
            {
                // Same export raster as PNG export, placed on the clipboard as a bitmap.
                PixelBuffer buffer = document.Rasterize(CurrentRasterOptions(forExport: true), true, CancellationToken.None);
                Clipboard.SetImage(AnsiImageExporter.ToBitmap(buffer));
                UpdateStatus(Localization.Get("StatusImageCopied"));
            }
            catch (AnsiImageExporter.TooLargeException) { UpdateStatus(Localization.Get("StatusImageTooLarge")); }
            catch (PixelRasterizer.TooLargeException) { UpdateStatus(Localization.Get("StatusImageTooLarge")); }
            catch (Exception ex) { UpdateStatus(Localization.Format("StatusClipboardFail", ex.Message)); }
        }

        /// <summary>
        /// The panel's visibility is the single record of whether the gallery is open.
        /// </summary>
        private bool GalleryVisible => GalleryPanel.Visibility == Visibility.Visible;

        private void ToggleGallery()
        {
            // The choice is saved as a preference. Hiding cancels any thumbnail pass; showing
            // fills the list for the open file.
            bool visible = !GalleryVisible;
            GalleryPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            _prefs.Gallery = visible;
            _prefs.Save();
            RefreshViewControls();
            if (!visible) _galleryCts?.Cancel();
            else if (_currentSource != null) RefreshGalleryAsync(_currentSource);
        }

        /// <summary>
        /// Fills the gallery with the siblings of the given source and then starts thumbnail
        /// loading.
        /// </summary>
        private async Task RefreshGalleryAsync(ArtSource current)
        {
            if (!GalleryVisible) return;

            // Same collection already listed: only the selection moves. Thumbnails restart only
            // when no pass is running and some item has never been tried.
            if (_galleryCollection == current.CollectionKey && GalleryList.ItemsSource is List<GalleryItem> reusableItems)
            {
                SelectGalleryItem(current);
                var running = _galleryCts;
                if ((running != null && !running.IsCancellationRequested) ||
                    reusableItems.All(item => item.ThumbnailAttempted))
                    return;
                LoadGalleryThumbnailsAsync(reusableItems);
                return;
            }

            // A new collection cancels any earlier listing or thumbnail pass before it lists.
            _galleryCts?.Cancel();
            using var cts = new CancellationTokenSource();
            _galleryCts = cts;
            try
            {
                List<ArtSource> files = await Task.Run(() => current.ListSiblings(cts.Token), cts.Token);
                // The listing is dropped if it was cancelled, the user moved to another
                // collection, or the gallery was hidden while it ran.
                if (cts.IsCancellationRequested ||
                    _currentSource?.CollectionKey != current.CollectionKey || !GalleryVisible) return;

                // At most 500 entries are shown. When the open file falls outside them, the last
                // entry is replaced by it so it can still be selected.
                var items = files.Take(GalleryMaxFiles).Select(source => new GalleryItem(source)).ToList();
                if (items.All(item => item.Source.Key != current.Key))
                {
                    if (items.Count == GalleryMaxFiles) items.RemoveAt(items.Count - 1);
                    items.Add(new GalleryItem(current));
                }
                _galleryCollection = current.CollectionKey;
                // Binding a new list can raise SelectionChanged; the flag keeps that from loading
                // a file.
                _suppressGallerySelection = true;
                GalleryList.ItemsSource = items;
                _suppressGallerySelection = false;
                // The title shows the full sibling count, even when the list was capped.
                GalleryTitle.Text = $"{current.CollectionName} ({files.Count})";
                if (files.Count > GalleryMaxFiles)
                    UpdateStatus(Localization.Format("StatusGalleryLimit", GalleryMaxFiles));
                SelectGalleryItem(current);
                LoadGalleryThumbnailsAsync(items);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
            catch (Exception ex)
            {
                if (!cts.IsCancellationRequested)
                    UpdateStatus(Localization.Format("StatusError", ex.Message));
            }
            finally
            {
                // Only the pass that still owns the field clears it, so a newer pass keeps its
                // token.
                if (ReferenceEquals(_galleryCts, cts)) _galleryCts = null;
            }
        }

        /// <summary>
        /// Renders thumbnails one at a time until every item has been tried, the pass is cancelled
        /// or the gallery is hidden.
        /// </summary>
        private async Task LoadGalleryThumbnailsAsync(List<GalleryItem> items)
        {
            _galleryCts?.Cancel();
            using var cts = new CancellationTokenSource();
            _galleryCts = cts;
            try
            {
                while (!cts.IsCancellationRequested && GalleryVisible)
                {
                    // Visible items first, then those nearest to the selection.
                    int selected = Math.Max(0, GalleryList.SelectedIndex);
                    GalleryItem item = items.Select((entry, index) => (entry, index))
                        .Where(x => !x.entry.ThumbnailAttempted)
                        .OrderBy(x => GalleryList.ItemContainerGenerator.ContainerFromItem(x.entry) == null ? 1 : 0)
                        .ThenBy(x => Math.Abs(x.index - selected))
                        .Select(x => x.entry)
                        .FirstOrDefault();
                    if (item == null) break;

                    // Keep it off the UI thread: network and encoded files can be slow.
                    string cacheKey = await Task.Run(() =>
                    {
                        try
                        {
                            var info = new FileInfo(item.Source.FilePath);
                            return item.Source.Key + "\n" +
                                   info.LastWriteTimeUtc.Ticks + ":" + info.Length;
                        }
                        catch { return item.Source.Key; }
                    }, cts.Token);

                    System.Windows.Media.Imaging.BitmapSource image;
                    // A cache hit skips decoding; otherwise the thumbnail is rendered on a worker
                    // thread.
                    if (_thumbnailCache.TryGetValue(cacheKey, out System.Windows.Media.Imaging.BitmapSource cachedImage))
                        image = cachedImage;
                    else
                        image = await Task.Run(() => RenderThumbnail(item.Source, cts.Token), cts.Token);
                    // A cancelled pass stops here without touching the item, leaving it for the
                    // next pass.
                    if (cts.IsCancellationRequested) return;
                    item.SetThumbnail(image);
                    // Failed thumbnails are not cached. Once the 257th key is added, the oldest
                    // key leaves the queue and the cache.
                    if (image != null && !_thumbnailCache.ContainsKey(cacheKey))
                    {
                        _thumbnailCache[cacheKey] = image;
                        _thumbnailCacheOrder.Enqueue(cacheKey);
                        while (_thumbnailCacheOrder.Count > 256)
                            _thumbnailCache.Remove(_thumbnailCacheOrder.Dequeue());
                    }
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
            catch (Exception ex)
            {
                if (!cts.IsCancellationRequested)
                    UpdateStatus(Localization.Format("StatusError", ex.Message));
            }
            finally
            {
                if (ReferenceEquals(_galleryCts, cts)) _galleryCts = null;
            }
        }

        /// <summary>Rasterises a thumbnail in the file's own palette and font.</summary>
        private static System.Windows.Media.Imaging.BitmapSource RenderThumbnail(ArtSource source, CancellationToken cancellationToken)
        {
            // Reads at most 4 MiB, decodes with automatic encoding and the document's own raster
            // options, and converts to a bitmap.
            try
            {
                // The thumbnail is rasterised with the document's own options, so the preview
                // ignores the main window's font and spacing overrides.
                byte[] data = source.Read(cancellationToken, GalleryMaxThumbnailBytes);
                ArtDocument document = ArtDocumentLoader.Decode(data, source.Extension, EncodingMode.Auto, null, cancellationToken);
                PixelBuffer buffer = document.Thumbnail(document.RasterOptions, 168);
                // Checked before the conversion so a cancelled pass ends with an exception instead
                // of returning a bitmap.
                cancellationToken.ThrowIfCancellationRequested();
                return AnsiImageExporter.ToBitmap(buffer);
            }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
        }

        private void SelectGalleryItem(ArtSource source)
        {
            // Does nothing until a gallery list is bound. An unlisted source clears the selection,
            // and the flag keeps that from loading a file.
            if (!(GalleryList.ItemsSource is IEnumerable<GalleryItem> items)) return;
            GalleryItem item = items.FirstOrDefault(i => i.Source.Key == source.Key);
            _suppressGallerySelection = true;
            try
            {
                GalleryList.SelectedItem = item;
                if (item != null) GalleryList.ScrollIntoView(item);
            }
            finally { _suppressGallerySelection = false; }
        }

        private async void GalleryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a real user choice of a different file starts a load.
            if (_suppressGallerySelection || !(GalleryList.SelectedItem is GalleryItem item)) return;
            if (item.Source.Key != _currentSource?.Key)
                await LoadSourceAsync(item.Source);
        }

        private void GalleryMenuItem_Click(object sender, RoutedEventArgs e) => ToggleGallery();
        private void GalleryButton_Click(object sender, RoutedEventArgs e) => ToggleGallery();

        // ------------------------------------------------------------------
        // Loading files
        // ------------------------------------------------------------------
        private async Task LoadFileAsync(string path)
        {
            // Relative paths from the command line or the recent list are made absolute first;
            // errors from building the source are shown as status.
            try { await LoadSourceAsync(new ArtSource(Path.GetFullPath(path), null)); }
            catch (Exception ex) { UpdateStatus(Localization.Format("StatusError", ex.Message)); }
        }

        /// <summary>
        /// Main load path. restoreSettings true applies the file's saved settings, or the global
        /// defaults when none exist; false keeps the live settings, which the encoding and width
        /// reloads use.
        /// </summary>
        private async Task LoadSourceAsync(ArtSource source, bool restoreSettings = true)
        {
            // The outgoing file's settings are saved before any field changes.
            SaveFileSettings();
            _loadCts?.Cancel();
            using var cts = new CancellationTokenSource();
            _loadCts = cts;
            // This call's sequence number; every later stage checks it and stops if a newer load,
            // clear or close has started.
            int sequence = ++_loadSequence;
            // Playback and pixel renders of the old file stop at once; the restore flag is false
            // because the new document will be rendered anyway.
            StopPlayback(restoreView: false);
            CancelPixelRender();
            // Captured on the UI thread, since CaptureFileSettings reads control offsets.
            var defaults = restoreSettings ? DefaultFileSettings() : CaptureFileSettings();
            UpdateStatus(Localization.Format("StatusLoading", source.Name));
            try
            {
                // A zip picked as a file opens its first entry and, further down, shows the
                // gallery with all entries; an empty archive only sets the status.
                bool openArchive = source.EntryName == null && ArtSource.IsArchive(source.FilePath);
                if (openArchive)
                {
                    List<ArtSource> entries = await Task.Run(() => ArtSource.ListArchive(source.FilePath, cts.Token), cts.Token);
                    cts.Token.ThrowIfCancellationRequested();
                    if (entries.Count == 0) { UpdateStatus(Localization.Get("StatusEmptyArchive")); return; }
                    source = entries[0];
                }
                // Saved settings are read and the file decoded off the UI thread, with the
                // encoding and width the chosen settings name.
                var (document, settings) = await Task.Run(() =>
                {
                    FileViewSettings loaded = restoreSettings ? _fileSettings.Load(source.Key) : null;
                    if (loaded == null) loaded = defaults;
                    // Reads at most 50 MiB; a larger source raises ArtSource.TooLargeException,
                    // whose limit is shown in megabytes below.
                    ArtDocument result = ArtDocumentLoader.Decode(source.Read(cts.Token, ArtSource.MaxFileBytes), source.Extension, loaded.Encoding, loaded.Width, cts.Token);
                    return (result, loaded);
                }, cts.Token);
                // Results are applied only if this is still the latest load and it was not
                // cancelled.
                if (sequence != _loadSequence || cts.IsCancellationRequested) return;

                // The document is mirrored into fields that search, playback, export and metrics
                // read without touching the document object.
                _currentSource = source;
                _currentFilePath = source.FilePath;
                _currentFileExtension = source.Extension;
                _document = document;
                _currentSauce = document.Sauce;
                _currentModel = document.Ansi;
                _plainLines = document.PlainLines;
                _encodingName = document.EncodingName;
                _fileSizeBytes = document.FileSize;
                _columns = document.Columns;
                _rows = document.Rows;
                _truncated = document.Truncated;
                _currentText = document.Text;
                _renderMode = document.Mode;
                _embeddedFont = document.EmbeddedFont;
                _iceColors = document.Sauce?.IceColors ?? false;
                _format = document.Format;
                _linkCache.Clear();
                _textDocumentReady = false;
                // The text view gets an empty placeholder; the real document is built later by
                // EnsureTextDocument.
                ContentRichTextBox.Document = CreatePlainDocument(Array.Empty<string>());
                // Applies zoom, overrides and encoding and picks the view mode, which starts the
                // pixel render when needed.
                ApplyFileSettings(settings);
                FileInfoText.Text = FormatFileInfo(source.Name, source.Extension, document.Format);
                FileInfoText.ToolTip = source.DisplayName;
                Title = "BrainView — " + source.DisplayName;

                SauceInfoText.Text = document.Sauce != null ? "✦ " + document.Sauce.Summary : string.Empty;
                SauceInfoText.Visibility = document.Sauce != null ? Visibility.Visible : Visibility.Collapsed;

                UpdateMetricsText();
                UpdateStatus(document.Truncated
                    ? Localization.Format("StatusLoadedTruncated", source.DisplayName, AnsiDocumentRenderer.MaxRows)
                    : Localization.Format("StatusLoaded", source.DisplayName));

                // For an archive entry the archive path is stored, so the recent list reopens the
                // archive.
                RecentFiles.Add(source.FilePath);
                ResetSearch();
                if (openArchive) GalleryPanel.Visibility = Visibility.Visible;
                RefreshViewControls();
                // Awaited so gallery errors are handled inside RefreshGalleryAsync and the load's
                // token stays owned until the listing ends.
                await RefreshGalleryAsync(source);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
            catch (ArtSource.TooLargeException ex)
            {
                // Errors are shown only when no newer load has begun, so a stale failure does not
                // overwrite the new file's status.
                if (sequence == _loadSequence)
                    UpdateStatus(Localization.Format("StatusSourceTooLarge", ex.Limit / 1024 / 1024));
            }
            catch (ArtSource.TooManyEntriesException)
            {
                if (sequence == _loadSequence)
                    UpdateStatus(Localization.Format("StatusArchiveEntryLimit", ArtSource.MaxArchiveEntries));
            }
            catch (Exception ex)
            {
                if (sequence == _loadSequence)
                    UpdateStatus(Localization.Format("StatusError", ex.Message));
            }
            finally { if (ReferenceEquals(_loadCts, cts)) _loadCts = null; }
        }

        /// <summary>
        /// Wraps each line in the plain flow document used for empty views and files without an
        /// ANSI model.
        /// </summary>
        private static FlowDocument CreatePlainDocument(string[] lines) => AnsiFlowDocument.BuildPlain(lines, true);

        /// <summary>Creates the text document only when text or search needs it.</summary>
        private void EnsureTextDocument()
        {
            // Builds the coloured document from the ANSI model when the decoder gave one, else
            // plain lines; the font size, fit width and saved scroll position are applied right
            // after.
            if (_textDocumentReady || _document == null) return;
            FlowDocument doc = _currentModel != null ? AnsiFlowDocument.Build(_currentModel, true) : CreatePlainDocument(_plainLines);
            ApplyFontSize(doc);
            ContentRichTextBox.Document = doc;
            _textDocumentReady = true;
            ApplyTextFitWidth();
            RestoreReadingPosition(pixels: false);
        }


        /// <summary>
        /// Starting settings for files without saved ones, taken from the global preferences.
        /// </summary>
        private FileViewSettings DefaultFileSettings() => new FileViewSettings
        {
            Font = _prefs.Font, NineSpacing = _prefs.NineSpacing, LegacyAspect = _prefs.LegacyAspect,
            PixelView = _prefs.PixelView, ZoomIndex = _prefs.ZoomIndex
        };

        /// <summary>
        /// Snapshot of the current view for saving or for a reload with restoreSettings false.
        /// </summary>
        private FileViewSettings CaptureFileSettings()
        {
            (double unitWidth, double unitHeight) = ScrollUnit();
            // Positions are stored in cells, not pixels, so they survive zoom changes. With
            // 16-pixel cells, zoom 2 and aspect 1, a vertical offset of 640 saves row 20.
            double zoom = PixelZoom * DisplayAspect();
            return new FileViewSettings
            {
                Font = _fontOverride?.Name ?? string.Empty, Encoding = _encodingMode, Width = _widthOverride,
                NineSpacing = _nineSpacingOverride, LegacyAspect = _legacyAspectOverride,
                PixelView = _viewMode == ViewMode.Pixels, ZoomIndex = _pixelZoomIndex,
                FontSize = _currentFontSize,
                FitWidth = _fitWidth,
                PixelRow = _restorePixelPosition ? _loadedSettings?.PixelRow ?? 0 : PixelScroll.VerticalOffset / (unitHeight * zoom),
                PixelColumn = _restorePixelPosition ? _loadedSettings?.PixelColumn ?? 0 : PixelScroll.HorizontalOffset / (unitWidth * PixelZoom),
                TextOffset = _restoreTextPosition ? _loadedSettings?.TextOffset ?? 0 : ContentRichTextBox.VerticalOffset,
                TextHorizontalOffset = _restoreTextPosition ? _loadedSettings?.TextHorizontalOffset ?? 0 : ContentRichTextBox.HorizontalOffset
            };
        }

        /// <summary>
        /// Without a loaded source there is nothing to key the settings by, so nothing is saved.
        /// </summary>
        private void SaveFileSettings()
        {
            if (_currentSource != null) _fileSettings.Save(_currentSource.Key, CaptureFileSettings());
        }

        /// <summary>
        /// Fills the override fields from the settings and re-arms both position restores for this
        /// file.
        /// </summary>
        private void ApplyFileSettings(FileViewSettings settings)
        {
            _loadedSettings = settings;
            _restoreTextPosition = _restorePixelPosition = true;
            _fontOverride = BitmapFonts.ByName(settings.Font);
            _nineSpacingOverride = settings.NineSpacing;
            _legacyAspectOverride = settings.LegacyAspect;
            _pixelZoomIndex = settings.ZoomIndex;
            _currentFontSize = settings.FontSize;
            _widthOverride = settings.Width;
            _fitWidth = settings.FitWidth;
            _encodingMode = settings.Encoding;
            _suppressEncodingCombo = true;
            // Selects the matching encoding entry with the suppress flag set, so the handler does
            // not reload.
            foreach (var item in EncodingCombo.Items.OfType<ComboBoxItem>())
                if (item.Tag as string == _encodingMode.ToString()) EncodingCombo.SelectedItem = item;
            _suppressEncodingCombo = false;
            // Encoding choice only makes sense for text content, so pictures, Avatar files and
            // documents without text disable it.
            EncodingCombo.IsEnabled = _currentText != null && _format != ArtFormat.Avatar && !IsImageDocument;
            // Pictures and PETSCII always open in pixel view; other files follow their saved
            // choice. The per-file choice is not written back as the global default.
            SetViewMode(IsImageDocument || _format == ArtFormat.Petscii || settings.PixelView
                ? ViewMode.Pixels : ViewMode.Text, false);
        }

        /// <summary>
        /// Scrolls one view back to the saved position once, then clears that view's flag.
        /// </summary>
        private void RestoreReadingPosition(bool pixels)
        {
            if (_loadedSettings == null || (pixels ? !_restorePixelPosition : !_restoreTextPosition)) return;
            FileViewSettings settings = _loadedSettings;
            int sequence = _loadSequence;
            // Deferred to Loaded priority so layout, and with it the scroll extent, exists before
            // scrolling; a newer load cancels the restore.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                if (sequence != _loadSequence) return;
                if (pixels)
                {
                    (double unitWidth, double unitHeight) = ScrollUnit();
                    // Reverses CaptureFileSettings: row 20 with 16-pixel cells, zoom 2 and aspect
                    // 1 scrolls to 640.
                    PixelScroll.ScrollToVerticalOffset(settings.PixelRow * unitHeight * PixelZoom * DisplayAspect());
                    PixelScroll.ScrollToHorizontalOffset(settings.PixelColumn * unitWidth * PixelZoom);
                    _restorePixelPosition = false;
                }
                else
                {
                    ContentRichTextBox.ScrollToVerticalOffset(settings.TextOffset);
                    ContentRichTextBox.ScrollToHorizontalOffset(settings.TextHorizontalOffset);
                    _restoreTextPosition = false;
                }
            }));
        }

        // ------------------------------------------------------------------
        // View mode / resolution / PETSCII rasteriser
        // ------------------------------------------------------------------

        private BitmapFont CurrentFont()
            => _fontOverride ?? _embeddedFont ?? BitmapFonts.FromSauceName(_currentSauce?.FontName)
               ?? BitmapFonts.Default;

        /// <summary>
        /// Without a SAUCE record the comparison with 9 is false, so spacing defaults to 8 columns.
        /// </summary>
        private bool EffectiveNineSpacing()
            => _nineSpacingOverride ?? _currentSauce?.LetterSpacing == 9;

        /// <summary>
        /// Without an override or a SAUCE record the legacy aspect is off.
        /// </summary>
        private bool EffectiveLegacyAspect()
            => _legacyAspectOverride ?? _currentSauce?.AspectRatio == SauceAspect.Legacy;

        /// <summary>Images are drawn pixel-for-pixel regardless of any DOS specific option.</summary>
        private bool IsImageDocument => _document?.IsImage ?? false;

        /// <summary>The image's own pixel aspect, else the 1:1.35 legacy DOS ratio when enabled.</summary>
        private double DisplayAspect() => _document?.Image?.PixelAspect ?? (EffectiveLegacyAspect() ? RasterOptions.LegacyAspectFactor : 1d);

        /// <summary>Size of one scroll unit: one character cell, or one image pixel.</summary>
        private (double Width, double Height) ScrollUnit()
        {
            // Pictures scroll in pixels; text art scrolls in character cells of the current font
            // and spacing.
            if (IsImageDocument) return (1d, 1d);
            RasterOptions options = CurrentRasterOptions(forExport: false);
            return (options.CellWidth, options.CellHeight);
        }

        /// <summary>
        /// The legacy aspect is baked into pixels only for export; on screen it is applied by the
        /// vertical scale in ApplyPixelTransform.
        /// </summary>
        private RasterOptions CurrentRasterOptions(bool forExport)
            => new RasterOptions(CurrentFont(), EffectiveNineSpacing() ? 9 : 8,
                forExport && EffectiveLegacyAspect());

        /// <summary>
        /// Fit width divides the usable width by the document's pixel width. A 1000-pixel viewer
        /// with no padding and a 17-pixel scroll bar leaves 981; for a 640-pixel image that is
        /// about 1.53. The result is clamped to 0.05–8.
        /// </summary>
        private double PixelZoom => _fitWidth && _document != null && PixelScroll.ActualWidth > 0
            ? Math.Clamp((PixelScroll.ActualWidth - PixelScroll.Padding.Left - PixelScroll.Padding.Right -
                SystemParameters.VerticalScrollBarWidth - 2) / _document.PixelWidth, 0.05, 8d)
            : PixelZoomLevels[Math.Clamp(_pixelZoomIndex, 0, PixelZoomLevels.Length - 1)];

        /// <summary>Switches between the native view (genuine scroll text) and the image view.</summary>
        private void SetViewMode(ViewMode mode, bool persistDefault = true)
        {
            // Only one viewer is visible at a time; persistDefault false leaves the global
            // preference as it was.
            _viewMode = mode;
            bool pixels = mode == ViewMode.Pixels;
            ContentRichTextBox.Visibility = pixels ? Visibility.Collapsed : Visibility.Visible;
            PixelScroll.Visibility = pixels ? Visibility.Visible : Visibility.Collapsed;

            if (persistDefault)
            {
                _prefs.PixelView = pixels;
                _prefs.Save();
            }

            // Leaving pixel view stops its render and any playback and makes sure the text
            // document exists.
            if (!pixels) { CancelPixelRender(); if (_player.IsActive) StopPlayback(restoreView: false); EnsureTextDocument(); }
            RefreshViewControls();
            UpdateZoomIndicator();
            // A running player supplies its own bitmap, so no static render starts then.
            if (pixels && !_player.IsActive) RenderPixelViewAsync();
            // Pixel hits and text hits are kept in different lists, so an active search is rerun
            // for the new view.
            if (!string.IsNullOrEmpty(SearchBox.Text)) RunSearch();
        }

        /// <summary>
        /// Pictures have no text view, so the toggle only sets a status message.
        /// </summary>
        private void ToggleViewMode()
        {
            if (IsImageDocument) { UpdateStatus(Localization.Get("StatusImageNoTextView")); return; }
            SetViewMode(_viewMode == ViewMode.Pixels ? ViewMode.Text : ViewMode.Pixels);
        }

        /// <summary>
        /// (Re)builds the pixel view with current options off the UI thread;
        /// the sequence number discards outdated builds.
        /// </summary>
        private async Task RenderPixelViewAsync()
        {
            // Cancels the previous render and captures the new sequence number before any await.
            CancelPixelRender();
            int sequence = _pixelSequence;
            var document = _document;
            if (document == null) { PixelImage.Source = null; GlowImage.Source = null; return; }

            RasterOptions options = CurrentRasterOptions(forExport: false);
            using var cts = new CancellationTokenSource();
            _pixelCts = cts;
            try
            {
                // Rasterising and converting to a bitmap run off the UI thread; the captured
                // document keeps a reload from changing the input halfway.
                var bitmap = await Task.Run(
                    () => AnsiImageExporter.ToBitmap(document.Rasterize(options, false, cts.Token)),
                    cts.Token);
                // Results are discarded when a newer render started, this one was cancelled, or
                // playback took the image over.
                if (sequence != _pixelSequence || cts.IsCancellationRequested || _player.IsActive) return;

                PixelImage.Source = bitmap;
                GlowImage.Source = bitmap; // same frame, blurred: the CRT phosphor halo feeds on it
                ApplyPixelTransform();
                RestoreReadingPosition(pixels: true);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
            catch (PixelRasterizer.TooLargeException)
            {
                // A raster too large to build falls back to the text view without changing the
                // saved preference.
                if (sequence != _pixelSequence) return;
                UpdateStatus(Localization.Get("StatusPixelTooLarge"));
                SetViewMode(ViewMode.Text, persistDefault: false);
            }
            catch (Exception ex)
            {
                if (sequence == _pixelSequence) UpdateStatus(Localization.Format("StatusError", ex.Message));
            }
            finally
            {
                // Only the render that still owns the field clears it.
                if (ReferenceEquals(_pixelCts, cts)) _pixelCts = null;
            }
        }

        /// <summary>Invalidates any in-flight pixel render without starting a replacement.</summary>
        private void CancelPixelRender()
        {
            // Raising the sequence invalidates a render even after it finished its await, which
            // cancellation alone would not.
            _pixelSequence++;
            _pixelCts?.Cancel();
        }

        /// <summary>Applies zoom and optical chain: glow halo and faint scanlines (CRT only).</summary>
        private void ApplyPixelTransform()
        {
            // The legacy or image aspect stretches only the vertical scale, so cells and pixels
            // keep their width.
            double zoom = PixelZoom;
            double zoomY = zoom * DisplayAspect();
            PixelCanvas.LayoutTransform = new ScaleTransform(zoom, zoomY);
            GlowImage.Visibility = _crt ? Visibility.Visible : Visibility.Collapsed;
            // The glow shows whenever CRT is on; scanlines also need a zoom of at least ×2. Any
            // search highlight is hidden until the next hit is shown.
            ScanlineOverlay.Visibility = _crt && zoom >= 2 ? Visibility.Visible : Visibility.Collapsed;
            PixelHighlight.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A manual zoom step ends fit width. From index 1 (×1), +1 gives ×2; at ×4 a further step
        /// stays at ×4.
        /// </summary>
        private void PixelZoomBy(int delta)
        {
            _fitWidth = false;
            _pixelZoomIndex = Math.Clamp(_pixelZoomIndex + delta, 0, PixelZoomLevels.Length - 1);
            _prefs.ZoomIndex = _pixelZoomIndex;
            _prefs.Save();
            ApplyPixelTransform();
            UpdateZoomIndicator();
            RefreshViewControls();
        }

        private void PixelZoomReset()
        {
            _fitWidth = false;
            _pixelZoomIndex = 1; // × 1
            _prefs.ZoomIndex = 1;
            _prefs.Save();
            ApplyPixelTransform();
            UpdateZoomIndicator();
            RefreshViewControls();
        }

        /// <summary>
        /// Without Ctrl the wheel scrolls as usual; with it, one zoom step is taken per event in
        /// the wheel's direction.
        /// </summary>
        private void PixelScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            PixelZoomBy(e.Delta > 0 ? 1 : -1);
            e.Handled = true;
        }

        /// <summary>Options that change the pixel rendering (font, spacings, CRT): refresh both views.</summary>
        private void PixelOptionsChanged()
        {
            // Font, spacing, aspect and CRT choices become the new global defaults as soon as they
            // change.
            _prefs.Font = _fontOverride?.Name ?? string.Empty;
            _prefs.NineSpacing = _nineSpacingOverride;
            _prefs.LegacyAspect = _legacyAspectOverride;
            _prefs.Crt = _crt;
            _prefs.Save();

            RefreshViewControls();
            // Playback is stopped because its raster was built with the old options; the static
            // render then redraws with the new ones.
            if (_player.IsActive) StopPlayback(restoreView: false);
            if (_viewMode == ViewMode.Pixels) RenderPixelViewAsync();
        }

        // ------------------------------------------------------------------
        // Clickable links
        // ------------------------------------------------------------------

        /// <summary>The link under a mouse position (in image coordinates), if any.</summary>
        private LinkRange? LinkAt(System.Windows.Point position)
        {
            // The mouse position is in the image's own unscaled pixels, so dividing by cell size
            // gives the cell. With 8-pixel cells, x = 100 is column 12.
            RasterOptions options = CurrentRasterOptions(forExport: false);
            int col = (int)(position.X / options.CellWidth);
            int row = (int)(position.Y / options.CellHeight);
            // Rows outside the text and negative columns have no link; the column's upper bound is
            // checked by the link ranges.
            if (row < 0 || row >= _plainLines.Length || col < 0) return null;

            // Each row is scanned for links once and cached until the next load clears the cache.
            if (!_linkCache.TryGetValue(row, out IReadOnlyList<LinkRange> ranges))
            {
                ranges = LinkDetector.Find(_plainLines[row]);
                _linkCache[row] = ranges;
            }
            foreach (var range in ranges)
                if (col >= range.Start && col < range.Start + range.Length) return range;
            return null;
        }

        private void PixelImage_MouseMove(object sender, MouseEventArgs e)
        {
            // The hand cursor and the URL tooltip follow the link under the pointer.
            LinkRange? link = LinkAt(e.GetPosition(PixelImage));
            PixelImage.Cursor = link != null ? Cursors.Hand : Cursors.Arrow;
            PixelImage.ToolTip = link?.Url;
        }

        private void PixelImage_MouseLeave(object sender, MouseEventArgs e)
        {
            PixelImage.Cursor = Cursors.Arrow;
            PixelImage.ToolTip = null;
        }

        private void PixelImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            LinkRange? link = LinkAt(e.GetPosition(PixelImage));
            // A left-click on a link opens it; clicks elsewhere do nothing.
            if (link != null) OpenUrl(link.Value.Url);
        }

        /// <summary>Launches the default browser.</summary>
        private void OpenUrl(string url)
        {
            // Also called by links clicked in the text document. Shell execution hands the URL to
            // the default handler; errors only set the status.
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                UpdateStatus(Localization.Format("StatusOpenUrl", url));
            }
            catch (Exception ex)
            {
                UpdateStatus(Localization.Format("StatusOpenUrlFail", ex.Message));
            }
        }

        // ------------------------------------------------------------------
        // Search in the pixel view
        // ------------------------------------------------------------------

        /// <summary>Shows a highlight box on a cell range and scrolls the view to it.</summary>
        private void ShowPixelHit(int row, int col, int length)
        {
            // Margins are in unscaled cell coordinates inside the scaled canvas, so the box
            // follows the current zoom; a zero-length hit still gets one cell.
            RasterOptions options = CurrentRasterOptions(forExport: false);
            PixelHighlight.Margin = new Thickness(
                col * options.CellWidth, row * options.CellHeight, 0, 0);
            PixelHighlight.Width = Math.Max(1, length) * options.CellWidth;
            PixelHighlight.Height = options.CellHeight;
            PixelHighlight.Visibility = Visibility.Visible;

            // Only vertical scrolling is done; the hit row is placed one third down the viewport.
            double zoomY = PixelCanvas.LayoutTransform is ScaleTransform s ? s.ScaleY : 1;
            PixelScroll.ScrollToVerticalOffset(
                Math.Max(0, row * options.CellHeight * zoomY - PixelScroll.ViewportHeight / 3));
        }

        /// <summary>
        /// Finds matches line by line in the plain text, so a match never spans lines.
        /// </summary>
        private void RebuildPixelHits(string query, StringComparison comparison)
        {
            _pixelHits.Clear();
            _pixelHitIndex = -1;
            if (string.IsNullOrEmpty(query)) return;

            for (int row = 0; row < _plainLines.Length; row++)
            {
                string line = _plainLines[row];
                int from = 0;
                // After a hit, searching resumes past its end, so matches never overlap: "aa" in
                // "aaaa" is found at columns 0 and 2.
                while (from <= line.Length - query.Length)
                {
                    int index = line.IndexOf(query, from, comparison);
                    if (index < 0) break;
                    _pixelHits.Add((row, index, query.Length));
                    from = index + query.Length;
                }
            }
        }

        /// <summary>
        /// Steps through pixel hits and wraps at either end.
        /// </summary>
        private void GoToPixelHit(int delta)
        {
            if (_pixelHits.Count == 0) return;
            // From the start value -1, the first +1 gives 0; from the last hit, +1 wraps back to
            // 0.
            _pixelHitIndex = (_pixelHitIndex + delta) % _pixelHits.Count;
            if (_pixelHitIndex < 0) _pixelHitIndex += _pixelHits.Count;
            var (row, col, length) = _pixelHits[_pixelHitIndex];
            ShowPixelHit(row, col, length);
        }

        // ------------------------------------------------------------------
        // ANSI animation
        // ------------------------------------------------------------------
        private void InitPlayback()
        {
            // Player events are hooked once; the saved baud rate is applied before the combo is
            // filled.
            _player.Frame += OnPlayerFrame;
            _player.Finished += OnPlayerFinished;
            _player.Baud = _prefs.Baud;
            _suppressBaudCombo = true;
            foreach (int rate in AnsiPlayer.BaudRates)
                BaudCombo.Items.Add(new ComboBoxItem
                {
                    Content = $"{rate} bauds", Tag = rate,
                    IsSelected = rate == _player.Baud
                });
            // If the saved rate is not in the list, the fourth entry is selected instead.
            if (BaudCombo.SelectedItem == null) BaudCombo.SelectedIndex = 3;
            _suppressBaudCombo = false;
        }

        /// <summary>
        /// Playback replays text, so it needs decoded text with lines and is never offered for
        /// pictures.
        /// </summary>
        private bool CanPlay => _currentText != null && _plainLines.Length > 0 && !IsImageDocument;

        /// <summary>
        /// Starts replaying the current text, feeding frames into the pixel view.
        /// </summary>
        private void StartPlayback()
        {
            if (!CanPlay) { UpdateStatus(Localization.Get("StatusPlaybackNeedsText")); return; }
            AnsiRenderModel model = BuildExportModel();
            if (model == null) return;

            try
            {
                // Cancels any static render first, so it cannot replace the player's bitmap later.
                CancelPixelRender();
                _player.Start(_currentText, model.Width, _iceColors,
                    _renderMode, model.PlaybackRows, CurrentRasterOptions(false));
            }
            catch (PixelRasterizer.TooLargeException)
            {
                UpdateStatus(Localization.Get("StatusPixelTooLarge"));
                return;
            }

            // The view switches only after the player starts; IsActive is then true, so
            // SetViewMode does not start a static render.
            if (_viewMode != ViewMode.Pixels) SetViewMode(ViewMode.Pixels);
            PixelImage.Source = _player.Bitmap;
            GlowImage.Source = _player.Bitmap;
            ApplyPixelTransform();
            // Replay starts at the top of the drawing.
            PixelScroll.ScrollToTop();
            PlaybackBar.Visibility = Visibility.Visible;
            RefreshPlaybackControls();
        }

        /// <summary>
        /// keepBar leaves the playback bar visible; restoreView redraws the full static image only
        /// if playback was running in pixel view.
        /// </summary>
        private void StopPlayback(bool keepBar = false, bool restoreView = true)
        {
            bool wasActive = _player.IsActive;
            _player.Stop();
            if (!keepBar) PlaybackBar.Visibility = Visibility.Collapsed;
            RefreshPlaybackControls();
            // Back to a static image, faithful to the whole content.
            if (restoreView && wasActive && _viewMode == ViewMode.Pixels) RenderPixelViewAsync();
        }

        /// <summary>
        /// When idle, starts a new replay; when active, toggles between paused and playing.
        /// </summary>
        private void TogglePlayPause()
        {
            if (!_player.IsActive) { StartPlayback(); return; }
            _player.TogglePause();
            RefreshPlaybackControls();
        }

        private void OnPlayerFrame()
        {
            // Scroll behind the writing cursor when it approaches the bottom of the viewport.
            RasterOptions options = CurrentRasterOptions(false);
            double zoom = PixelZoom * (EffectiveLegacyAspect() ? RasterOptions.LegacyAspectFactor : 1);
            // The view follows the cursor once it passes 80 % of the viewport. With 16-pixel
            // cells, zoom 1, cursor row 39 and a 500-pixel viewport at offset 0, the bottom is
            // 640, above 400, so it scrolls to 240.
            double cursorBottom = (_player.CursorRow + 1) * options.CellHeight * zoom;
            double viewport = PixelScroll.ViewportHeight;
            if (viewport > 0 && cursorBottom > PixelScroll.VerticalOffset + viewport * 0.8)
                PixelScroll.ScrollToVerticalOffset(cursorBottom - viewport * 0.8);

            PlaybackStatus.Text = Localization.Format("PlaybackProgress",
                (int)(_player.Progress * 100), _player.CursorRow + 1);
        }

        private void OnPlayerFinished()
        {
            // The finished state keeps the bar open so the last frame can be studied.
            PlaybackStatus.Text = Localization.Get("PlaybackDone");
            RefreshPlaybackControls();
        }

        private void RefreshPlaybackControls()
        {
            PlayPauseButton.Content = _player.IsPlaying ? Localization.Get("Pause") : Localization.Get("Play");
            // Stop stays enabled while the bar is shown, so a finished replay can still be
            // dismissed.
            StopPlaybackButton.IsEnabled = _player.IsActive || PlaybackBar.Visibility == Visibility.Visible;
            SkipPlaybackButton.IsEnabled = _player.IsActive;
            // The same command plays the document when idle and pauses playback when running.
            PlayButton.Content = _player.IsPlaying ? Localization.Get("Pause") : Localization.Get("Play");
        }

        private void PlayMenuItem_Click(object sender, RoutedEventArgs e) => TogglePlayPause();
        private void PlayButton_Click(object sender, RoutedEventArgs e) => TogglePlayPause();
        private void PlayPauseButton_Click(object sender, RoutedEventArgs e) => TogglePlayPause();
        private void StopPlayMenuItem_Click(object sender, RoutedEventArgs e) => StopPlayback();
        private void StopPlaybackButton_Click(object sender, RoutedEventArgs e) => StopPlayback();
        private void SkipPlaybackButton_Click(object sender, RoutedEventArgs e)
        {
            // Draws the rest at once and updates the buttons.
            _player.SkipToEnd();
            RefreshPlaybackControls();
        }

        private void BaudCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the events raised while InitPlayback fills the combo.
            if (_suppressBaudCombo) return;
            if (BaudCombo.SelectedItem is ComboBoxItem item && item.Tag is int rate)
            {
                // The rate takes effect on the running player at once and becomes the saved
                // default.
                _player.Baud = rate;
                _prefs.Baud = rate;
                _prefs.Save();
            }
        }

        // ------------------------------------------------------------------
        // Full screen / fit to width
        // ------------------------------------------------------------------
        private void ToggleFullScreen()
        {
            // The window's state, style, resize mode and normal bounds are saved before they
            // change, so leaving restores them.
            if (!_fullScreen)
            {
                _beforeFullScreenState = WindowState;
                _beforeFullScreenStyle = WindowStyle;
                _beforeFullScreenResize = ResizeMode;
                _beforeFullScreenBounds = WindowState == WindowState.Normal
                    ? new Rect(Left, Top, Width, Height) : RestoreBounds;
                // Going through Normal before Maximized makes the borderless style take effect for
                // the maximised window.
                WindowState = WindowState.Normal;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowState = WindowState.Normal;
                WindowStyle = _beforeFullScreenStyle;
                ResizeMode = _beforeFullScreenResize;
                // Rect.Empty has infinite coordinates, so an empty or non-finite saved rectangle
                // leaves the bounds alone.
                if (!_beforeFullScreenBounds.IsEmpty && double.IsFinite(_beforeFullScreenBounds.Left))
                {
                    Left = _beforeFullScreenBounds.Left; Top = _beforeFullScreenBounds.Top;
                    Width = _beforeFullScreenBounds.Width; Height = _beforeFullScreenBounds.Height;
                }
                WindowState = _beforeFullScreenState;
            }
            _fullScreen = !_fullScreen;
            // Menu, toolbar and status bar hide together; the floating exit button stays as the
            // way back.
            ToolbarBorder.Visibility = StatusBarBorder.Visibility = MainMenu.Visibility =
                _fullScreen ? Visibility.Collapsed : Visibility.Visible;
            FullScreenExitButton.Visibility = _fullScreen ? Visibility.Visible : Visibility.Collapsed;
            RefreshViewControls();
        }

        /// <summary>Adapts the graphics to the window width (pixel view and text view).</summary>
        private void ToggleFitWidth()
        {
            // Fit width affects both views; the manual sizes stay stored, so switching it off
            // brings them back.
            _fitWidth = !_fitWidth;
            ApplyPixelTransform();
            ApplyTextFitWidth();
            UpdateZoomIndicator();
            RefreshViewControls();
        }

        /// <summary>Re-adapts the fit-to-width zoom when a viewer is resized.</summary>
        private void Viewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Skipped until preferences are initialised, since resize events arrive while the
            // window is still being built.
            if (!_fitWidth || !_textControlsInitialized) return;
            ApplyPixelTransform();
            ApplyTextFitWidth();
            UpdateZoomIndicator();
        }

        private void ApplyTextFitWidth()
        {
            // Works only on a built text document that is showing; otherwise fit width is applied
            // when the view appears.
            if (!_textDocumentReady || _viewMode != ViewMode.Text) return;
            // Measures "M" at 14 points and scales: if it is 8.4 pixels wide, 80 columns take 672
            // pixels; 1000 usable pixels then give 1000 / 672 × 14 ≈ 20.8 points, clamped to 2–36.
            // Without fit width the manual size is used.
            double size = _fitWidth && _columns > 0 && ContentRichTextBox.ActualWidth > 0
                ? Math.Clamp((ContentRichTextBox.ActualWidth - ContentRichTextBox.Padding.Left -
                    ContentRichTextBox.Padding.Right - SystemParameters.VerticalScrollBarWidth - 4) /
                    (_columns * new FormattedText("M", CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight, new Typeface(ContentRichTextBox.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), DefaultFontSize,
                        Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace) * DefaultFontSize,
                    2, MaxFontSize) : _currentFontSize;
            ApplyFontSize(ContentRichTextBox.Document, size);
        }

        private void BuildWidthMenu()
        {
            WidthMenu.Items.Clear();
            // null = automatic width; other values: character columns.
            foreach (int? width in new int?[] { null, 80, 132, 160 })
            {
                // The tag carries the width, and a null tag marks the automatic entry;
                // RefreshViewControls reads tags to set labels and check marks.
                var item = new MenuItem { Tag = width };
                item.Click += async (_, _) => await SetRenderWidthAsync(width);
                WidthMenu.Items.Add(item);
            }
            WidthMenu.Items.Add(new Separator());
            // A string tag marks the custom entry so RefreshViewControls can tell it apart from
            // width entries.
            var custom = new MenuItem { Tag = "custom" };
            custom.Click += async (_, _) =>
            {
                int? n = AskRenderWidth();
                if (n != null) await SetRenderWidthAsync(n);
            };
            WidthMenu.Items.Add(custom);
        }

        /// <summary>
        /// Choosing the width already in force does nothing; otherwise the file is decoded again
        /// with restoreSettings false, so the new width goes into the captured settings.
        /// </summary>
        private async Task SetRenderWidthAsync(int? width)
        {
            if (width == _widthOverride) return;
            _widthOverride = width;
            if (_currentSource != null) await LoadSourceAsync(_currentSource, restoreSettings: false);
            RefreshViewControls();
        }

        /// <summary>Asks for a column count; no preview since the file must be rerendered.</summary>
        private int? AskRenderWidth()
        {
            // Builds a small modal dialog in code and returns the accepted column count, or null
            // on cancel.
            int? result = null;
            var dialog = new Window
            {
                Owner = this,
                Title = Localization.Get("MenuRenderWidth"),
                Width = 360,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = (Brush)FindResource("ChromeBg"),
                Foreground = (Brush)FindResource("CtrlText")
            };
            // Merging the window's resources gives the dialog the same theme brushes and styles.
            dialog.Resources.MergedDictionaries.Add(Resources);

            var panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(new TextBlock
            {
                Text = Localization.Format("WidthPrompt", AnsiDocumentRenderer.MaxWidth),
                TextWrapping = TextWrapping.Wrap
            });
            var input = new TextBox
            {
                Text = (_widthOverride ?? (_columns > 0 ? _columns : 80)).ToString(CultureInfo.InvariantCulture),
                Margin = new Thickness(0, 12, 0, 12),
                Padding = new Thickness(6),
                Background = (Brush)FindResource("InputBg"),
                Foreground = (Brush)FindResource("InputText"),
                CaretBrush = (Brush)FindResource("InputText"),
                BorderBrush = (Brush)FindResource("CtrlBorder")
            };
            panel.Children.Add(input);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var cancel = new Button { Content = Localization.Get("Cancel"), IsCancel = true,
                Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0) };
            var apply = new Button { Content = Localization.Get("Apply"), IsDefault = true, Padding = new Thickness(14, 6, 14, 6) };
            apply.Click += (_, _) =>
            {
                // Only whole numbers from 1 to 500 close the dialog; other input turns the border
                // orange-red and is selected for retyping.
                if (int.TryParse(input.Text, out int n) && n >= 1 && n <= AnsiDocumentRenderer.MaxWidth)
                {
                    result = n;
                    dialog.DialogResult = true;
                }
                else
                {
                    input.BorderBrush = System.Windows.Media.Brushes.OrangeRed;
                    input.Focus();
                    input.SelectAll();
                }
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(apply);
            panel.Children.Add(buttons);
            dialog.Content = panel;
            // Focus and select-all run on Loaded, once the text box can take focus.
            dialog.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
            return dialog.ShowDialog() == true ? result : null;
        }

        private void FullScreenMenuItem_Click(object sender, RoutedEventArgs e) => ToggleFullScreen();

        private void FitWidthMenuItem_Click(object sender, RoutedEventArgs e) => ToggleFitWidth();

        private static string Check(bool on) => on ? "✓ " : "\u2003 "; // em space when off: labels align

        // ------------------------------------------------------------------
        private void InitViewPreferences()
        {
            // A saved index outside the zoom table is clamped before it is used.
            _pixelZoomIndex = Math.Clamp(_prefs.ZoomIndex, 0, PixelZoomLevels.Length - 1);
            _crt = _prefs.Crt;
            _nineSpacingOverride = _prefs.NineSpacing;
            _legacyAspectOverride = _prefs.LegacyAspect;
            _fontOverride = string.IsNullOrEmpty(_prefs.Font) ? null : BitmapFonts.ByName(_prefs.Font);
            _theme = ThemeManager.Resolve(_prefs.Theme);
            // The theme is applied before the menus are built so their first labels already use
            // its resources.
            ThemeManager.Apply(this, _theme);
            BuildThemeMenu();
            GalleryPanel.Visibility = _prefs.Gallery ? Visibility.Visible : Visibility.Collapsed;
            BuildFontMenu();
            BuildWidthMenu();
            // Set before SetViewMode so the size handler starts responding from here on.
            _textControlsInitialized = true;

            if (_prefs.PixelView) SetViewMode(ViewMode.Pixels);
            else RefreshViewControls();
            ApplyPixelTransform();
        }

        /// <summary>Mirrors the state in menu labels and the image controls.</summary>
        private void RefreshViewControls()
        {
            // Every label that shows a check mark or an "auto" suffix is rebuilt here, so each
            // state change calls this.
            bool pixels = _viewMode == ViewMode.Pixels;
            bool image = IsImageDocument;
            PixelViewButton.Content = pixels ? Localization.Get("TextView") : Localization.Get("PixelView");
            PixelViewMenuItem.Header = Check(pixels) + Localization.Get("MenuPixelView");
            SetImageAwareState(image);
            NineSpacingMenuItem.Header = Check(EffectiveNineSpacing()) + Localization.Get("MenuNineSpacing")
                                         + (_nineSpacingOverride == null ? " " + Localization.Get("AutoSuffix") : string.Empty);
            LegacyAspectMenuItem.Header = Check(EffectiveLegacyAspect()) + Localization.Get("MenuLegacyAspect")
                                          + (_legacyAspectOverride == null ? " " + Localization.Get("AutoSuffix") : string.Empty);
            CrtMenuItem.Header = Check(_crt) + Localization.Get("MenuCrt");
            FullScreenMenuItem.Header = Check(_fullScreen) + Localization.Get("MenuFullScreen");
            FullScreenExitButton.Content = Localization.Get("ExitFullScreen");
            FitWidthMenuItem.Header = Check(_fitWidth) + Localization.Get("MenuFitWidth");
            WidthMenu.Header = Localization.Get("MenuRenderWidth");
            // A render width can be forced only for a loaded file that is neither XBin nor a
            // picture.
            WidthMenu.IsEnabled = _currentSource != null && _format != ArtFormat.XBin && !image;
            foreach (MenuItem item in WidthMenu.Items.OfType<MenuItem>())
            {
                // The string tag is the custom entry; the others compare their width with the
                // override.
                if (item.Tag is string) item.Header = Localization.Get("MenuCustomWidth");
                else
                {
                    int? width = item.Tag as int?;
                    item.Header = Check(width == _widthOverride)
                        + (width == null ? Localization.Get("WidthAuto") : Localization.Format("WidthColumns", width));
                }
            }
            GalleryMenuItem.Header = Check(GalleryVisible) + Localization.Get("MenuGallery");
            GalleryButton.Content = Localization.Get("Gallery");

            ThemeMenu.Header = Localization.Get("MenuTheme");
            foreach (var item in ThemeMenu.Items.OfType<MenuItem>())
            {
                var theme = (ThemeInfo)item.Tag;
                item.Header = Check(theme.Id == _theme.Id) + Localization.Get(theme.StringKey);
            }

            foreach (var item in FontMenu.Items.OfType<MenuItem>())
            {
                BitmapFont font = item.Tag as BitmapFont;
                // The automatic entry is ticked when there is no override; the others compare by
                // reference with the chosen font.
                bool selected = font == null ? _fontOverride == null : ReferenceEquals(font, _fontOverride);
                item.Header = Check(selected) + (font?.Name ?? Localization.Get("MenuFontAuto"));
            }
        }

        /// <summary>Enables or disables the pixel plus file specific features when viewing an image.</summary>
        private void SetImageAwareState(bool image)
        {
            // Pictures disable every feature that needs text or DOS rendering options.
            foreach (UIElement element in new UIElement[]
            {
                PixelViewButton, PixelViewMenuItem, NineSpacingMenuItem, LegacyAspectMenuItem, FontMenu,
                ExportHtmlMenuItem, ExportTextMenuItem, ExportGifMenuItem,
                CopyAllMenuItem, CopyButton, CtxCopy, CtxCopyAll, CtxSelectAll,
                FindMenuItem, FindToolbarButton, CtxFind,
                PlayMenuItem, PlayButton, StopPlayMenuItem, CtxPlay })
            {
                if (element != null) element.IsEnabled = !image;
            }
        }

        // ------------------------------------------------------------------
        // Colour schemes
        // ------------------------------------------------------------------
        private void BuildThemeMenu()
        {
            // One entry per known theme; each click handler keeps its own theme.
            ThemeMenu.Items.Clear();
            foreach (var theme in ThemeManager.All)
            {
                var item = new MenuItem { Tag = theme };
                item.Click += (_, _) => SetTheme(theme);
                ThemeMenu.Items.Add(item);
            }
        }

        private void SetTheme(ThemeInfo theme)
        {
            // Picking the active theme again does nothing; a new one is applied, saved and ticked.
            if (theme.Id == _theme.Id) return;
            _theme = theme;
            ThemeManager.Apply(this, theme);
            _prefs.Theme = theme.Id;
            _prefs.Save();
            RefreshViewControls();
        }

        // ------------------------------------------------------------------
        // View font (alternate typefaces, 8 or 9 pixel columns)
        // ------------------------------------------------------------------
        private void BuildFontMenu()
        {
            FontMenu.Items.Clear();

            // The null tag marks automatic font choice, which clears the override so SAUCE or the
            // embedded font decides.
            var auto = new MenuItem { Tag = null };
            auto.Click += (_, _) => { _fontOverride = null; PixelOptionsChanged(); };
            FontMenu.Items.Add(auto);
            FontMenu.Items.Add(new Separator());

            foreach (BitmapFont font in BitmapFonts.All)
            {
                var item = new MenuItem { Tag = font };
                item.Click += (_, _) => { _fontOverride = font; PixelOptionsChanged(); };
                FontMenu.Items.Add(item);
            }
            RefreshViewControls();
        }

        /// <summary>Automatic › on › off, then back to automatic.</summary>
        private static bool? CycleTriState(bool? current) => current switch
        {
            null => true,
            true => false,
            _ => null
        };

        // ------------------------------------------------------------------
        // View handlers (menus + toolbar)
        // ------------------------------------------------------------------
        private void PixelViewMenuItem_Click(object sender, RoutedEventArgs e) => ToggleViewMode();
        private void PixelViewButton_Click(object sender, RoutedEventArgs e) => ToggleViewMode();

        private void NineSpacingMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Each click cycles the option: automatic, on, off, then automatic again.
            _nineSpacingOverride = CycleTriState(_nineSpacingOverride);
            PixelOptionsChanged();
        }

        private void LegacyAspectMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _legacyAspectOverride = CycleTriState(_legacyAspectOverride);
            PixelOptionsChanged();
        }

        private void CrtMenuItem_Click(object sender, RoutedEventArgs e) => ToggleCrt();

        private void ToggleCrt()
        {
            // CRT only changes overlays in ApplyPixelTransform, so no new raster is needed.
            _crt = !_crt;
            _prefs.Crt = _crt;
            _prefs.Save();
            RefreshViewControls();
            ApplyPixelTransform();
        }
        private void UpdateStatus(string message) => StatusTextBlock.Text = message;

        /// <summary>Applies the font size to the whole document and sets proportional line spacing.</summary>
        private void ApplyFontSize(FlowDocument doc, double? fontSize = null)
        {
            // The given size, used by fit width, is not stored; without one the manual size
            // applies.
            double size = fontSize ?? _currentFontSize;
            doc.FontSize = size;
            // Keep line spacing proportional: base ratio 18 px line height at 14 px font size
            const double lineHeightRatio = 18.0 / 14.0;
            foreach (var block in doc.Blocks)
            {
                // Only paragraphs with an explicit line height are rescaled. At 21 points the line
                // height becomes round(21 × 18 / 14) = 27.
                if (block is Paragraph p && !double.IsNaN(p.LineHeight))
                    p.LineHeight = Math.Max(1.0, Math.Round(size * lineHeightRatio));
            }
        }

        private void ZoomIn()
        {
            // In pixel view the step changes the zoom level; in text view it changes the font size
            // by one point up to 36.
            if (_viewMode == ViewMode.Pixels) { PixelZoomBy(+1); return; }
            _currentFontSize = Math.Min(MaxFontSize, _currentFontSize + FontSizeStep);
            ApplyZoom();
        }

        private void ZoomOut()
        {
            if (_viewMode == ViewMode.Pixels) { PixelZoomBy(-1); return; }
            _currentFontSize = Math.Max(MinFontSize, _currentFontSize - FontSizeStep);
            ApplyZoom();
        }

        private void ZoomReset()
        {
            if (_viewMode == ViewMode.Pixels) { PixelZoomReset(); return; }
            _currentFontSize = DefaultFontSize;
            ApplyZoom();
        }

        private void ApplyZoom()
        {
            // Any manual text zoom ends fit width before the new size is applied.
            _fitWidth = false;
            var doc = ContentRichTextBox.Document;
            if (doc != null)
                ApplyFontSize(doc);
            UpdateZoomIndicator();
            RefreshViewControls();
        }

        private void UpdateZoomIndicator()
        {
            if (_viewMode == ViewMode.Pixels)
            {
                // Pixel view shows the factor, such as "1.5×".
                ZoomIndicator.Text = $"{PixelZoom:0.#}×";
                return;
            }
            // Text view reads the document's actual size, so fit width shows its real scale: 21
            // points give 150 %; exactly 100 % shows nothing.
            int percent = (int)Math.Round(
                ContentRichTextBox.Document.FontSize / DefaultFontSize * 100.0);
            ZoomIndicator.Text = percent == 100 ? string.Empty : $"{percent}%";
        }

        /// <summary>Ctrl+mouse wheel: zoom without reloading the document.</summary>
        private void ContentRichTextBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Without Ctrl the wheel scrolls; with it, each event zooms one step.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            if (e.Delta > 0) ZoomIn();
            else ZoomOut();
            e.Handled = true;
        }

        // ------------------------------------------------------------------
        // Search handlers
        // ------------------------------------------------------------------
        private void OpenSearch()
        {
            // Focuses and selects the search box so typing replaces the previous term.
            SearchBar.Visibility = Visibility.Visible;
            SearchBox.Focus();
            SearchBox.SelectAll();
        }

        private void CloseSearch()
        {
            SearchBar.Visibility = Visibility.Collapsed;
            ContentRichTextBox.Focus();
        }

        private void CloseSearch_Click(object sender, RoutedEventArgs e) => CloseSearch();

        private void FindPrev_Click(object sender, RoutedEventArgs e)
        {
            // If a search is still waiting for its debounce, it runs now and selects the first
            // match instead of stepping.
            if (_searchDebounce.IsEnabled) { _searchDebounce.Stop(); RunSearch(); return; }
            GoToHit(-1);
        }

        private void FindNext_Click(object sender, RoutedEventArgs e)
        {
            if (_searchDebounce.IsEnabled) { _searchDebounce.Stop(); RunSearch(); return; }
            GoToHit(+1);
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Restarting the timer delays the search until 150 ms after the last keystroke.
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        private void SearchDebounce_Tick(object sender, EventArgs e)
        {
            _searchDebounce.Stop();
            RunSearch();
        }

        /// <summary>
        /// Rebuilds the hits and jumps to the first one for the current view, or only refreshes the
        /// status when there are none.
        /// </summary>
        private void RunSearch()
        {
            RebuildSearchIndex(SearchBox.Text);
            if ((_viewMode == ViewMode.Pixels ? _pixelHits.Count : _searchHits.Count) > 0)
                GoToHit(+1); // put cursor at first match
            else
                UpdateSearchStatus();
        }

        private void CaseSensitive_Changed(object sender, RoutedEventArgs e)
        {
            _caseSensitive = CaseSensitiveButton.IsChecked == true;
            // Changing case sensitivity reruns the search only while the bar is open.
            if (SearchBar.Visibility == Visibility.Visible) RunSearch();
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter flushes a pending search first; afterwards Enter steps forward and
                // Shift+Enter steps back.
                if (_searchDebounce.IsEnabled) { _searchDebounce.Stop(); RunSearch(); e.Handled = true; return; }
                bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                GoToHit(shift ? -1 : +1); e.Handled = true; return;
            }
            if (e.Key == Key.Escape) { CloseSearch(); e.Handled = true; }
        }

        // ------------------------------------------------------------------
        // Search implementation
        // ------------------------------------------------------------------
        private void ResetSearch()
        {
            // Clearing the box also restarts the debounce through TextChanged, so the timer is
            // stopped again afterwards.
            _searchDebounce.Stop();
            _searchHits.Clear();
            _pixelHits.Clear();
            _pixelHitIndex = -1;
            PixelHighlight.Visibility = Visibility.Collapsed;
            _currentHitIndex = -1;
            _currentSearchTerm = string.Empty;
            SearchBox.Text = string.Empty;
            UpdateSearchStatus();
        }

        /// <summary>
        /// Builds the hit lists for the given term; an empty term clears everything.
        /// </summary>
        private void RebuildSearchIndex(string query)
        {
            _searchHits.Clear();
            _currentHitIndex = -1;
            _currentSearchTerm = query ?? string.Empty;
            if (string.IsNullOrEmpty(_currentSearchTerm)) { UpdateSearchStatus(); return; }

            var comparison = _caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // Pixel hits are always rebuilt. In pixel view that is all, since the text document
            // may not exist.
            RebuildPixelHits(_currentSearchTerm, comparison);
            if (_viewMode == ViewMode.Pixels) { UpdateSearchStatus(); return; }
            EnsureTextDocument();
            var runs = new List<Run>();
            var buf = new StringBuilder();
            // Consecutive runs in a paragraph are searched as one string, so a match can span
            // colour changes; any other inline, such as a line break, ends the string.
            foreach (Block block in ContentRichTextBox.Document.Blocks)
            {
                if (block is not Paragraph paragraph) continue;
                foreach (Inline run in SearchInlines(paragraph.Inlines))
                {
                    if (run is Run textRun) { runs.Add(textRun); buf.Append(textRun.Text); }
                    else CollectHits(buf, runs, comparison);
                }
                // Flushes the runs left at the end of each paragraph, so a match never spans two
                // paragraphs.
                CollectHits(buf, runs, comparison);
            }
            UpdateSearchStatus();
        }

        private void CollectHits(StringBuilder buffer, List<Run> runs, StringComparison comparison)
        {
            // Text shorter than the term cannot match; the buffer and the runs are always cleared
            // for the next segment.
            if (buffer.Length >= _currentSearchTerm.Length && runs.Count > 0)
            {
                string text = buffer.ToString();
                int pos = 0;
                while (pos <= text.Length - _currentSearchTerm.Length)
                {
                    int idx = text.IndexOf(_currentSearchTerm, pos, comparison);
                    if (idx < 0) break;
                    var start = PositionAt(runs, idx);
                    var end = PositionAt(runs, idx + _currentSearchTerm.Length);
                    if (start != null && end != null) _searchHits.Add((start, end));
                    // Matches never overlap: "aa" in "aaaa" yields two hits.
                    pos = idx + _currentSearchTerm.Length;
                }
            }
            buffer.Clear();
            runs.Clear();
        }

        private static IEnumerable<Inline> SearchInlines(InlineCollection inlines)
        {
            // Links sit inside spans: flatten them so their runs are searched too.
            foreach (Inline inline in inlines)
            {
                if (inline is Span span)
                    foreach (Inline child in SearchInlines(span.Inlines))
                        yield return child;
                else yield return inline;
            }
        }

        /// <summary>
        /// Turns a character offset in the joined runs into a TextPointer. With runs "abc" and
        /// "def", offset 4 is position 1 of the second run, and offset 3 is the end of the first.
        /// </summary>
        private static TextPointer PositionAt(List<Run> runs, int offset)
        {
            foreach (Run run in runs)
            {
                int len = run.Text.Length;
                if (offset <= len) return run.ContentStart.GetPositionAtOffset(offset);
                offset -= len;
            }
            return null;
        }

        private void GoToHit(int delta)
        {
            // In pixel view the highlight box moves; the text hit index is cycled only if text
            // hits exist.
            if (_viewMode == ViewMode.Pixels)
            {
                GoToPixelHit(delta);
                if (_searchHits.Count > 0)
                {
                    _currentHitIndex = (_currentHitIndex + delta) % _searchHits.Count;
                    if (_currentHitIndex < 0) _currentHitIndex += _searchHits.Count;
                }
                UpdateSearchStatus();
                return;
            }

            if (_searchHits.Count == 0) { UpdateSearchStatus(); return; }
            _currentHitIndex = (_currentHitIndex + delta) % _searchHits.Count;
            if (_currentHitIndex < 0) _currentHitIndex += _searchHits.Count;
            var (start, end) = _searchHits[_currentHitIndex];
            ContentRichTextBox.Selection.Select(start, end);
            // Bring the match into view.
            var rect = start.GetCharacterRect(LogicalDirection.Forward);
            // Scrolls so the match sits about 100 pixels below the top of the viewport.
            if (!rect.IsEmpty)
                ContentRichTextBox.ScrollToVerticalOffset(ContentRichTextBox.VerticalOffset + rect.Top - 100);
            UpdateSearchStatus();
        }


        private void UpdateSearchStatus()
        {
            // With no term the status is blank; otherwise it shows the 1-based index and total, or
            // the no-match text.
            if (string.IsNullOrEmpty(_currentSearchTerm)) { SearchStatus.Text = string.Empty; return; }
            // The pixel view counts its own hits.
            bool pixels = _viewMode == ViewMode.Pixels;
            int count = pixels ? _pixelHits.Count : _searchHits.Count;
            if (count == 0) SearchStatus.Text = Localization.Get("SearchNoMatch");
            else SearchStatus.Text = $"{(pixels ? _pixelHitIndex : _currentHitIndex) + 1} / {count}";
        }

        /// <summary>
        /// Which of the two viewers is showing; it decides where zoom, search and copy act.
        /// </summary>
        private enum ViewMode
        {
            Text,
            Pixels
        }
    }
}
