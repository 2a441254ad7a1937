/*
 * Builds and runs the main window of the monitor. The constructor creates the Monitor and stacks a
 * top bar, an intro panel, a warning box and the tab control in one DockPanel. It then loads
 * settings into the tab boxes, restores the UI preferences and starts the monitor. After that, a
 * one-second DispatcherTimer keeps calling Refresh. On close the window first saves its place,
 * size and selected tab, then stops the timer, unhooks the session event, removes the tray icon
 * and stops the monitor. The static builders give the settings controls, grids and colours one
 * shared look, and Rebind keeps a grid's scroll position when the timer hands it a new list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CopyTradeMonitor
{
    public partial class MainWindow : Window
    {
        /// <summary>Seconds between full rebuilds of the copy-history list.</summary>
        private const int HistBigRefreshSec = 60;

        /// <summary>
        /// The one Monitor the window reads and drives. It is assigned before any control is built
        /// because handlers, LoadSettings and SaveWindowPrefs all go through it.
        /// </summary>
        private readonly Monitor _mon;
        /// <summary>
        /// Ticks once a second on the UI thread, so its handler can touch controls directly. It is
        /// stopped in Closed before the monitor is.
        /// </summary>
        private readonly DispatcherTimer _timer;

        // ---- top bar ----
        private TextBlock _since, _toggleText, _overallText, _fontLabel, _testResult, _warnText;
        private Border _togglePill, _overallBox, _warnBox;
        private Button _clear;
        /// <summary>
        /// Current zoom factor, moved in steps of 0.1 by the － and ＋ buttons through SetFontScale;
        /// 1.0 is what the label shows as 100%.
        /// </summary>
        private double _fontScale = 1.0;
        /// <summary>The last test send, whose result the top bar and the intro show.</summary>
        private MonEvent _lastTest;

        // ---- intro (first start) ----
        private Border _intro;
        private TextBlock _introStep1, _introStep2, _introStep3;
        private Button _introTest, _introToSettings;
        private bool _introDone;

        // ---- tabs ----
        private TabControl _tabs;
        /// <summary>
        /// Kept as fields so code can switch to a tab directly, as the intro button does with
        /// _tabDiscord.
        /// </summary>
        private TabItem _tabStatus, _tabPairs, _tabCopyHistory, _tabCompare, _tabEvents, _tabDiscord;

        // ---- settings ----
        private readonly TextBox[] _accountBoxes = new TextBox[Monitor.MaxAccounts];
        /// <summary>
        /// One box per account slot, the same count as _accountBoxes, both sized by
        /// Monitor.MaxAccounts.
        /// </summary>
        private readonly TextBox[] _slaveBoxes = new TextBox[Monitor.MaxAccounts];
        private string _accountsLoaded = "", _slavesLoaded = "";
        private CheckBox _autoFind, _autoFindSlaves;
        private TextBox _stale, _staleHold, _missingHold, _repeat, _daily;
        private TextBox _slaveStale, _slaveMissing, _slaveBehind, _slaveLoss;
        private CheckBox _slaveWarnBehind, _slaveWarnHours;
        private TextBox _discord, _discordInterval;
        private CheckBox _discordBatch;
        private Button _discordToggle;
        private TextBlock _discordToggleText, _discordToggleHint;
        private Border _discordTogglePill;
        private CheckBox _notifyPos, _notifyInfo, _notifyAbnormal, _notifySlaveWait, _notifySlaveSkip, _notifySlaveHours;
        private CheckBox _notifyMtWin, _notifyPcCpu, _notifyPcMem, _autoMinMt, _autoMinSelf;
        private TextBox _mtWinMinutes, _pcCpuPct, _pcCpuMinutes, _pcMemPct, _pcMemMinutes, _autoMinMtMinutes, _autoMinSelfMinutes;
        private RadioButton _trayOff, _traySilent, _traySound;
        private TextBox _smtpHost, _smtpPort, _smtpTo, _smtpUser, _smtpFrom;
        private PasswordBox _smtpPass;
        private CheckBox _mailNotifyPos, _mailNotifyAbnormal;
        /// <summary>
        /// Lists rather than single fields, so several save buttons and their messages can be
        /// updated together.
        /// </summary>
        private readonly List<Button> _saveBtns = new List<Button>();
        private readonly List<TextBlock> _saveMsgs = new List<TextBlock>();
        private bool _settingsDirty;
        private bool _loadingSettings;
        private bool _detailView;

        /// <summary>Visible refreshes so far (each builds the lists of the selected tab).</summary>
        private int _statusBuilds;

        // ---------- look ----------
        internal static SolidColorBrush Br(string hex)
        {
            // Freeze makes the brush immutable, so one instance can sit in the static fields below
            // and be shared by every element without change tracking.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Only these four keys exist, and the indexer throws KeyNotFoundException for any other
        /// key. A caller must therefore map a level string such as "paused" to one of them before
        /// looking up a brush.
        /// </summary>
        internal static readonly Dictionary<string, Brush> LevelBrush = new Dictionary<string, Brush>
        {
            { "ok", Br("#16A34A") },
            { "warn", Br("#FBBF24") },
            { "critical", Br("#DC2626") },
            { "unknown", Br("#D1D5DB") },
        };
        internal static readonly Brush InkBrush = Br("#111827");
        internal static readonly Brush MutedBrush = Br("#6B7280");
        internal static readonly Brush WarnTextBrush = Br("#B45309");
        internal static readonly Brush HeaderBrush = Br("#2563EB");
        internal static readonly Brush BgBrush = Br("#F3F4F6");
        internal static readonly Brush LineBrush = Br("#E5E7EB");

        // ---------- start and end ----------
        public MainWindow()
        {
            // Created first because everything later in the constructor, and every handler wired
            // here, reaches the monitor through _mon.
            _mon = new Monitor();
            Title = "コピートレードEA監視エージェント v" + Monitor.Version;
            Width = 1200; Height = 800;
            MinWidth = 900; MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = BgBrush;
            Foreground = InkBrush;
            // WPF tries the families in this order for each character, so Japanese text uses the
            // first installed Japanese UI font.
            FontFamily = new FontFamily("Yu Gothic UI, Meiryo UI, Segoe UI");
            FontSize = 13;

            // The first three children dock to the top in the order added (bar, intro, warning),
            // and the tab control, added last, fills the remaining space because LastChildFill
            // defaults to true.
            var root = new DockPanel();
            var top = BuildTopBar();
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            var intro = BuildIntro();
            DockPanel.SetDock(intro, Dock.Top);
            root.Children.Add(intro);
            var warn = BuildWarnBox();
            DockPanel.SetDock(warn, Dock.Top);
            root.Children.Add(warn);
            root.Children.Add(BuildTabs());
            // RestoreUiPrefs and SetFontScale scale this root, so it is set before they run.
            Content = root;

            // Runs only after BuildTabs, because the text boxes and check boxes it fills are
            // created by the tab builders.
            LoadSettings();
            RestoreUiPrefs();

            // A tab switch shows its list at once instead of on the next tick. SelectionChanged
            // also bubbles up from the grids and boxes inside the tabs, hence the source check.
            _tabs.SelectionChanged += (s, e) =>
            {
                if (e.OriginalSource != _tabs) return;
                // Setting the last history build time to MinValue makes it older than any
                // interval, so the copy history is rebuilt in full on this refresh instead of
                // waiting up to HistBigRefreshSec.
                _histBuiltAt = DateTime.MinValue;
                Refresh();
            };
            WatchUse();
            // SystemEvents.SessionSwitch is a static event and holds a reference to this window
            // through the handler, which is why Closed removes it again.
            Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;

            // The monitor is started before the timer, so the first tick already has a running
            // monitor to read.
            _mon.Start();
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Each tick first redraws from the monitor's state, then checks whether the window
            // itself should minimize.
            _timer.Tick += (s, e) => { Refresh(); CheckAutoMinimizeSelf(); };
            _timer.Start();
            // Shows the state as soon as the window appears instead of after the first one-second
            // tick.
            Loaded += (s, e) => Refresh();

            // Saving happens in Closing, while Left, Top, Width, Height and RestoreBounds still
            // describe the live window; Closed is used only for teardown.
            Closing += (s, e) => SaveWindowPrefs();
            Closed += (s, e) =>
            {
                // The timer stops first so that no Refresh runs against a monitor that is shutting
                // down.
                _timer.Stop();
                Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch;
                RemoveTray();
                _mon.Stop();
            };
        }

        // Window place and size ("left,top,width,height,maximized") and the selected tab, read
        // back by RestoreUiPrefs.
        private void SaveWindowPrefs()
        {
            // When the window is maximized or minimized, RestoreBounds gives the normal-size
            // rectangle. Reopening can then restore that rectangle and re-maximize from the flag
            // saved after it.
            Rect b = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            // RestoreBounds is Rect.Empty if the window was never shown in normal state, and in
            // that case the earlier saved value is kept. Otherwise each value is rounded to a
            // whole number with invariant formatting; for example, a maximized window saves
            // "100,80,1200,800,1".
            string win = b.IsEmpty ? _mon.Config.ui_window : string.Join(",", new[]
            {
                b.Left.ToString("0", CultureInfo.InvariantCulture), b.Top.ToString("0", CultureInfo.InvariantCulture),
                b.Width.ToString("0", CultureInfo.InvariantCulture), b.Height.ToString("0", CultureInfo.InvariantCulture),
                WindowState == WindowState.Maximized ? "1" : "0"
            });
            // Index in _tabs.Items order: 0 is 状態 and 7 is その他の設定, since that is the order
            // BuildTabs adds them.
            int tab = _tabs.SelectedIndex;
            // The lambda changes only the window and tab fields of the config, leaving the other
            // settings to SaveUiConfig as they are.
            _mon.SaveUiConfig(c => { c.ui_window = win; c.ui_tab = tab; });
        }

        // ---------- top bar ----------
        private UIElement BuildTopBar()
        {
            // With LastChildFill off, every item keeps its natural width; otherwise the last item
            // added would stretch across the rest of the bar.
            var bar = new DockPanel { LastChildFill = false };

            var title = new StackPanel { Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
            title.Children.Add(new TextBlock { Text = "コピートレードEA監視", FontSize = 16, FontWeight = FontWeights.Bold });
            _since = new TextBlock { Foreground = MutedBrush, FontSize = 12 };
            title.Children.Add(_since);
            bar.Children.Add(title);

            // Pause toggle: ON while monitoring, OFF while paused.
            _toggleText = new TextBlock { Text = "ON", Foreground = Brushes.White, FontWeight = FontWeights.Bold };
            // Starts green with "ON", the look for a running monitor, until a refresh sets it from
            // the monitor's pause state.
            _togglePill = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(10, 1, 10, 1), Background = LevelBrush["ok"], Child = _toggleText, Margin = new Thickness(6, 0, 0, 0) };
            var togglePanel = new StackPanel { Orientation = Orientation.Horizontal };
            togglePanel.Children.Add(new TextBlock { Text = "監視", VerticalAlignment = VerticalAlignment.Center });
            togglePanel.Children.Add(_togglePill);
            var toggle = new Button
            {
                Content = togglePanel, Padding = new Thickness(10, 4, 10, 4), Background = Brushes.White, BorderBrush = LineBrush,
                VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand,
                ToolTip = "押すと監視を止めます。もう一度押すと再開します。"
            };
            // Flips between Pause and Resume by reading _mon.Paused, then refreshes at once so the
            // pill and the overall box change without waiting for the tick.
            toggle.Click += (s, e) =>
            {
                if (_mon.Paused) _mon.Resume(); else _mon.Pause();
                Refresh();
            };
            bar.Children.Add(toggle);

            _overallText = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, Text = "確認中" };
            _overallBox = new Border
            {
                CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(12, 0, 0, 0),
                Background = LevelBrush["unknown"], Child = _overallText, VerticalAlignment = VerticalAlignment.Center
            };
            bar.Children.Add(_overallBox);

            _clear = Btn("確認しました", true);
            _clear.Margin = new Thickness(8, 0, 0, 0);
            _clear.VerticalAlignment = VerticalAlignment.Center;
            _clear.Visibility = Visibility.Collapsed;
            _clear.ToolTip = "今出ている異常・注意を確認済みにします。状態が変わるか、新しい異常が起きればまた表示します。";
            // Clears the alerts in the monitor, then refreshes so the overall box and this button
            // update at once.
            _clear.Click += (s, e) => { _mon.ClearAlerts(); Refresh(); };
            bar.Children.Add(_clear);

            _testResult = new TextBlock { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 360, FontSize = 12 };
            bar.Children.Add(_testResult);

            // Font size, on the right.
            var font = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            font.Children.Add(new TextBlock { Text = "表示サイズ", Foreground = MutedBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            var smaller = new Button { Content = "－", Width = 28, Background = Brushes.White, BorderBrush = LineBrush };
            // Passes the current scale minus 0.1, for example 1.0 becomes 0.9. Repeated steps add
            // binary rounding error, so 1.0 + 0.1 + 0.1 gives 1.2000000000000002.
            smaller.Click += (s, e) => SetFontScale(_fontScale - 0.1);
            _fontLabel = new TextBlock { Text = "100%", Width = 44, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var larger = new Button { Content = "＋", Width = 28, Background = Brushes.White, BorderBrush = LineBrush };
            larger.Click += (s, e) => SetFontScale(_fontScale + 0.1);
            font.Children.Add(smaller);
            font.Children.Add(_fontLabel);
            font.Children.Add(larger);
            DockPanel.SetDock(font, Dock.Right);
            // Inserting at index 0 docks the font control before the other items. When the bar is
            // too narrow, it keeps its place at the right edge and the later items lose space
            // first.
            bar.Children.Insert(0, font);

            return new Border
            {
                Background = Brushes.White, BorderBrush = LineBrush, BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 8, 14, 8), Child = bar
            };
        }

        // ---------- intro: the three first steps, until they are done ----------
        private UIElement BuildIntro()
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = "はじめに（3つの手順）", FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 0, 0, 4) });
            _introStep1 = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
            _introStep2 = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
            _introStep3 = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
            sp.Children.Add(_introStep1);
            sp.Children.Add(_introStep2);
            sp.Children.Add(_introStep3);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            _introToSettings = Btn("Discord通知設定を開く", true);
            _introToSettings.Margin = new Thickness(0, 6, 8, 0);
            // Changing the selected tab raises SelectionChanged with the TabControl as source, so
            // the constructor's handler refreshes immediately.
            _introToSettings.Click += (s, e) => _tabs.SelectedItem = _tabDiscord;
            _introTest = Btn("Discord にテスト送信", true);
            _introTest.Margin = new Thickness(0, 6, 8, 0);
            // The returned event is kept in _lastTest so that ShowTestResult now, and later
            // refreshes, can show how the send went.
            _introTest.Click += (s, e) => { _lastTest = _mon.TestNotify("discord"); ShowTestResult(); };
            buttons.Children.Add(_introToSettings);
            buttons.Children.Add(_introTest);
            sp.Children.Add(buttons);

            _intro = new Border
            {
                Background = Br("#EFF6FF"), BorderBrush = Br("#BFDBFE"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(12, 10, 12, 0),
                Child = sp, Visibility = Visibility.Collapsed
            };
            // Returned collapsed; it only appears once refresh code makes it visible.
            return _intro;
        }

        private UIElement BuildWarnBox()
        {
            _warnText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = WarnTextBrush };
            _warnBox = new Border
            {
                Background = Br("#FEF3C7"), BorderBrush = Br("#F59E0B"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(12, 10, 12, 0),
                Child = _warnText, Visibility = Visibility.Collapsed
            };
            return _warnBox;
        }

        // ---------- tabs ----------
        private UIElement BuildTabs()
        {
            // The other-settings tab owns the threshold boxes that the notify tabs show again
            // (BuildThresholds(true) binds to them), so it is built first and added last.
            var other = BuildOtherSettingsTab();
            // Built before _tabs exists, since the tab control is created only on the next line.
            var discord = BuildDiscordSettingsTab();
            var mail = BuildMailSettingsTab();

            _tabs = new TabControl { Margin = new Thickness(12, 10, 12, 12), Background = Brushes.White, BorderBrush = LineBrush };
            _tabStatus = Tab("状態", BuildStatusTab());
            _tabPairs = Tab("対応表", BuildPairsTab());
            _tabCopyHistory = Tab("コピー履歴", BuildCopyHistoryTab());
            _tabCompare = Tab("コピー比較", BuildCompareTab());
            _tabEvents = Tab("通知", BuildEventsTab());
            _tabDiscord = Tab("Discord通知設定", discord);
            // The add order fixes each tab's index, and SaveWindowPrefs stores that index, so
            // reordering these lines changes which tab a saved value reopens.
            _tabs.Items.Add(_tabStatus);
            _tabs.Items.Add(_tabPairs);
            _tabs.Items.Add(_tabCopyHistory);
            _tabs.Items.Add(_tabCompare);
            _tabs.Items.Add(_tabEvents);
            _tabs.Items.Add(_tabDiscord);
            _tabs.Items.Add(Tab("メール通知", mail));
            _tabs.Items.Add(Tab("その他の設定", other));
            return _tabs;
        }

        private static TabItem Tab(string header, UIElement content)
        {
            // The header is a TextBlock so the margin can pad the tab label.
            return new TabItem { Header = new TextBlock { Text = header, Margin = new Thickness(6, 2, 6, 2) }, Content = content };
        }

        // ---------- builders ----------
        private StackPanel SettingsPanel()
        {
            // MaxWidth with left alignment keeps setting rows from stretching across a wide
            // window.
            return new StackPanel { Margin = new Thickness(16, 12, 16, 24), MaxWidth = 980, HorizontalAlignment = HorizontalAlignment.Left };
        }

        private static TextBlock SectionTitle(string s)
        {
            return new TextBlock { Text = s, FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) };
        }

        private static TextBox Tb()
        {
            // Br runs on every call, so each box gets its own frozen border brush.
            return new TextBox { Padding = new Thickness(6, 5, 6, 5), BorderBrush = Br("#D1D5DB") };
        }

        private static Button Btn(string text, bool primary)
        {
            // Primary buttons are filled blue with white text; other buttons are white with dark
            // text and a grey border.
            return new Button
            {
                Content = text,
                Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(0, 8, 8, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = primary ? HeaderBrush : Brushes.White,
                Foreground = primary ? Brushes.White : InkBrush,
                BorderBrush = primary ? HeaderBrush : Br("#D1D5DB"),
                Cursor = Cursors.Hand
            };
        }

        private static UIElement Field(string label, UIElement control)
        {
            var sp = new StackPanel { Margin = new Thickness(0, 6, 12, 0) };
            sp.Children.Add(new TextBlock { Text = label, Foreground = MutedBrush, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 3) });
            sp.Children.Add(control);
            return sp;
        }

        /// <summary>Side by side in equal columns.</summary>
        private static UIElement Cols(params UIElement[] items)
        {
            // Each column has star width 1, so n items share the width equally; for example, three
            // items get a third each.
            var g = new Grid();
            for (int i = 0; i < items.Length; i++)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(items[i], i);
                g.Children.Add(items[i]);
            }
            return g;
        }

        private static TextBlock Hint(string s)
        {
            return new TextBlock { Text = s, Foreground = MutedBrush, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        }

        private static CheckBox Check(string label)
        {
            return new CheckBox { Content = label, Margin = new Thickness(0, 8, 0, 0) };
        }

        private static UIElement Group(string title, UIElement content)
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 0, 0, 6) });
            sp.Children.Add(content);
            return new Border
            {
                Background = Brushes.White, BorderBrush = LineBrush, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 10, 14, 12), Margin = new Thickness(0, 0, 0, 12),
                Child = sp
            };
        }

        /// <summary>Folded away until opened (for settings that rarely need a change).</summary>
        private static UIElement Fold(string title, UIElement content)
        {
            // Starts collapsed, so the section shows only its header until the user opens it.
            return new Expander
            {
                Header = new TextBlock { Text = title, FontWeight = FontWeights.Bold },
                Content = new Border { Padding = new Thickness(14, 6, 14, 10), Child = content },
                IsExpanded = false,
                Margin = new Thickness(0, 0, 0, 12)
            };
        }

        private static ScrollViewer Scroller(UIElement content)
        {
            // Horizontal scrolling is disabled, so the content is measured at the viewport width
            // and wrapping TextBlocks wrap instead of growing sideways.
            return new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
        }

        // ---------- grids ----------
        private static DataGrid NewGrid()
        {
            return new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                // The lists are rebuilt by the timer, which would undo a sort the user chose.
                CanUserSortColumns = false,
                SelectionMode = DataGridSelectionMode.Single,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HorizontalGridLinesBrush = LineBrush,
                Background = Brushes.White,
                RowBackground = Brushes.White,
                BorderBrush = LineBrush,
                Margin = new Thickness(0, 4, 0, 8)
            };
        }

        /// <summary>A text column bound to the row property <paramref name="path"/>; brush names a
        /// Brush property of the row for the text colour.</summary>
        private static DataGridTextColumn Col(string header, string path, double width = double.NaN, bool wrap = false, string brush = null, bool bold = false)
        {
            // The binding path is resolved against each row object, so path must name a property
            // of the row type.
            var c = new DataGridTextColumn { Header = header, Binding = new Binding(path) };
            if (!double.IsNaN(width)) c.Width = new DataGridLength(width);
            // Each column gets a new Style, since the setters depend on the wrap, brush and bold
            // options.
            var st = new Style(typeof(TextBlock));
            st.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 2, 4, 2)));
            if (wrap) st.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            // Text colour comes from the row's own brush property, and a null brush falls back to
            // InkBrush through TargetNullValue.
            if (brush != null) st.Setters.Add(new Setter(TextBlock.ForegroundProperty, new Binding(brush) { TargetNullValue = InkBrush }));
            if (bold) st.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Bold));
            c.ElementStyle = st;
            return c;
        }

        /// <summary>Finds the first ScrollViewer inside an element (a grid's own scroller).</summary>
        private static ScrollViewer FindScroll(DependencyObject d)
        {
            // Searches depth-first through the visual tree. It returns null when the grid's
            // template has not built its visual children yet, for example before the grid is
            // loaded.
            if (d == null) return null;
            var sv = d as ScrollViewer;
            if (sv != null) return sv;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                var found = FindScroll(VisualTreeHelper.GetChild(d, i));
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Binds the grid to a new list, keeping its scroll position.</summary>
        private static void Rebind(DataGrid grid, System.Collections.IEnumerable rows)
        {
            // Assigning ItemsSource resets the grid's scroller to the top, so the offset is read
            // first.
            ScrollViewer sv = FindScroll(grid);
            double off = sv == null ? 0 : sv.VerticalOffset;
            grid.ItemsSource = rows;
            // The restore is queued at Loaded priority so it runs after the new rows are laid out;
            // an offset of 0 needs no restore.
            if (sv != null && off > 0) grid.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() => sv.ScrollToVerticalOffset(off)));
        }

        // ---------- shared texts ----------
        private static string LevelText(string level)
        {
            // "paused" has its own text; any other string, including null (a null string goes to
            // default in a C# switch), reads as still checking.
            switch (level)
            {
                case "ok": return "正常";
                case "warn": return "注意";
                case "critical": return "異常";
                case "paused": return "監視停止中";
                default: return "確認中";
            }
        }

        /// <summary>The key the events filter uses for a level.</summary>
        private static string LevelKey(Level level)
        {
            // Info, and any value not listed, maps to "info", so the events filter sees four keys.
            switch (level)
            {
                case Level.Critical: return "critical";
                case Level.Warn: return "warn";
                case Level.Ok: return "ok";
                default: return "info";
            }
        }

        private string NickOf(string account)
        {
            // Looks up the nickname in the monitor, so the window holds no copy of the names.
            return _mon.NickOf(account);
        }
    }
}
