/*
 * Builds the status, pairs and events tabs of the main window and holds the helpers that fill them
 * on each refresh. The status tab stacks a state card, a master grid, a slave grid, a PC line, two
 * buttons and a system line in one grid. Columns wrapped in Detail are collected so that
 * ApplyDetailView can show or hide them all at once. FillScreen and FinishRow complete each
 * AccountRow, and ApplyRows compares the rows' signatures to skip rebinding a grid whose rows all
 * look the same. Removal from monitoring, whether from the right-click menu or the stop button,
 * goes through _mon.RemoveRegistered and is followed by Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace CopyTradeMonitor
{
    public partial class MainWindow : Window
    {
        // ---- status tab ----
        private DataGrid _masterGrid, _slaveGrid;
        /// <summary>
        /// The lists currently bound to the master and slave grids; ApplyRows compares new rows
        /// against these and returns whichever list ends up bound.
        /// </summary>
        private List<AccountRow> _mrowsShown, _srowsShown;
        /// <summary>
        /// Starts empty, so a click on the stop button before the list is filled removes nothing.
        /// </summary>
        private List<AccountRow> _stoppedRows = new List<AccountRow>();
        private Button _clearAccounts, _minimizeMt;
        private TextBlock _sysLine, _pcLine, _cardTitle, _cardText;
        private Border _card;
        private CheckBox _detailCheck;
        /// <summary>Columns shown only in the detailed view.</summary>
        private readonly List<DataGridColumn> _detailCols = new List<DataGridColumn>();
        /// <summary>The row the grid menu was opened on (the grids rebind while the menu is open).</summary>
        private AccountRow _menuRow;

        // ---- pairs tab ----
        private DataGrid _pairGrid;
        private TextBlock _pairTabSummary;
        private string _pairSig;

        // ---- events tab ----
        private DataGrid _eventGrid;
        /// <summary>
        /// Holds the Tag of the chosen filter item; "all" matches item 0, which the combo selects
        /// at build time.
        /// </summary>
        private string _eventLevelFilter = "all";
        /// <summary>
        /// Starts at -1, the same value the filter handler writes to force a rebuild.
        /// </summary>
        private int _eventCount = -1;
        private MonEvent _eventTop;

        // ---------- 状態 ----------
        private UIElement BuildStatusTab()
        {
            // Eight rows: 0 card, 1 master header, 2 master grid, 3 slave header, 4 slave grid, 5
            // PC line, 6 buttons, 7 system line.
            var g = new Grid { Margin = new Thickness(10) };
            for (int i = 0; i < 8; i++)
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Only the two grid rows are star-sized, so the master grid takes one third and the
            // slave grid two thirds of the height left over by the auto rows.
            g.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
            g.RowDefinitions[4].Height = new GridLength(2, GridUnitType.Star);

            // The card: the overall state in words, with what to do.
            _cardTitle = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold };
            _cardText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            var cardPanel = new StackPanel();
            cardPanel.Children.Add(_cardTitle);
            cardPanel.Children.Add(_cardText);
            // Zero border and a neutral grey until UpdateCard sets the colour for the overall
            // state.
            _card = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 0), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 8, 14, 10), Margin = new Thickness(0, 0, 0, 8), Child = cardPanel,
                Background = Br("#F9FAFB")
            };
            Place(g, _card, 0);

            // A DockPanel's last child fills the space left over, so the checkbox is docked right
            // and added first, and the title added after it takes the rest.
            var head = new DockPanel();
            _detailCheck = new CheckBox { Content = "詳しく表示（損益の内訳・件数・版・CPU/メモリ）", VerticalAlignment = VerticalAlignment.Center };
            // Both directions go to DetailChanged, which also receives the IsChecked writes made
            // by ApplyDetailView.
            _detailCheck.Checked += (s, e) => DetailChanged();
            _detailCheck.Unchecked += (s, e) => DetailChanged();
            DockPanel.SetDock(_detailCheck, Dock.Right);
            head.Children.Add(_detailCheck);
            head.Children.Add(new TextBlock { Text = "マスター", FontWeight = FontWeights.Bold, FontSize = 14 });
            Place(g, head, 1);

            _masterGrid = NewGrid();
            _masterGrid.Columns.Add(Col("No", "No"));
            _masterGrid.Columns.Add(Col("状態", "StateJp", brush: "StateBrush", bold: true));
            _masterGrid.Columns.Add(Col("口座", "Master"));
            _masterGrid.Columns.Add(Col("名前", "Nick"));
            // Detail returns the column it was given, so it wraps Col inline and the column is
            // still added to the grid here.
            _masterGrid.Columns.Add(Detail(Col("種類", "Platform")));
            _masterGrid.Columns.Add(Col("ポジション", "PosText"));
            _masterGrid.Columns.Add(Col("最終更新", "LagText"));
            _masterGrid.Columns.Add(Col("画面", "Screen"));
            _masterGrid.Columns.Add(Detail(Col("CPU", "CpuText")));
            _masterGrid.Columns.Add(Detail(Col("メモリ", "MemText")));
            _masterGrid.Columns.Add(Col("対処", "Hint", 420, true));
            AddRemoveMenu(_masterGrid);
            Place(g, _masterGrid, 2);

            Place(g, new TextBlock { Text = "スレーブ", FontWeight = FontWeights.Bold, FontSize = 14 }, 3);
            _slaveGrid = NewGrid();
            _slaveGrid.Columns.Add(Col("No", "No"));
            _slaveGrid.Columns.Add(Col("状態", "StateJp", brush: "StateBrush", bold: true));
            _slaveGrid.Columns.Add(Col("口座", "Slave"));
            _slaveGrid.Columns.Add(Col("magic", "Magic"));
            _slaveGrid.Columns.Add(Col("名前", "Nick"));
            _slaveGrid.Columns.Add(Col("マスター", "Master"));
            _slaveGrid.Columns.Add(Col("ポジション（スレーブ / マスター）", "PosText"));
            _slaveGrid.Columns.Add(Col("本日の損益", "PlText", brush: "PlBrush", bold: true));
            _slaveGrid.Columns.Add(Detail(Col("確定", "RealizedText")));
            _slaveGrid.Columns.Add(Detail(Col("含み", "FloatingText")));
            _slaveGrid.Columns.Add(Detail(Col("新規", "CntOpen")));
            _slaveGrid.Columns.Add(Detail(Col("決済", "CntClose")));
            _slaveGrid.Columns.Add(Detail(Col("見送り", "CntSkip")));
            _slaveGrid.Columns.Add(Detail(Col("エラー", "CntError")));
            _slaveGrid.Columns.Add(Detail(Col("種類", "Platform")));
            _slaveGrid.Columns.Add(Detail(Col("EAの版", "Version")));
            _slaveGrid.Columns.Add(Col("最終更新", "LagText"));
            _slaveGrid.Columns.Add(Col("画面", "Screen"));
            _slaveGrid.Columns.Add(Detail(Col("CPU", "CpuText")));
            _slaveGrid.Columns.Add(Detail(Col("メモリ", "MemText")));
            _slaveGrid.Columns.Add(Col("備考", "Note", 260, true));
            _slaveGrid.Columns.Add(Col("対処", "Hint", 360, true));
            AddRemoveMenu(_slaveGrid);
            Place(g, _slaveGrid, 4);

            _pcLine = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
            Place(g, _pcLine, 5);

            var buttons = new WrapPanel();
            _clearAccounts = Btn("止まっている口座を監視から外す", false);
            _clearAccounts.ToolTip = "止まっている口座（マスター停止・スレーブ停止・EAが外された）を監視の登録から外します。動いている口座はそのままです。";
            _clearAccounts.Click += (s, e) =>
            {
                // Works on whatever rows _stoppedRows holds at click time; Refresh then rebuilds
                // the grids without the removed accounts.
                foreach (AccountRow r in _stoppedRows) _mon.RemoveRegistered(r.Account, r.Magic, r.IsMaster);
                Refresh();
            };
            _minimizeMt = Btn("表示中の MT4/5 をすべて最小化", false);
            _minimizeMt.ToolTip = "最小化すると PC の負担（CPU・メモリ）が減ります。EA は最小化しても止まりません。";
            _minimizeMt.Click += (s, e) =>
            {
                // The terminals are minimized, the window list is re-read, and only then is the
                // tab rebuilt.
                _mon.MinimizeMt(null);
                _mon.RefreshMtWindows();
                Refresh();
            };
            buttons.Children.Add(_clearAccounts);
            buttons.Children.Add(_minimizeMt);
            Place(g, buttons, 6);

            _sysLine = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), FontSize = 12 };
            Place(g, _sysLine, 7);
            return g;
        }

        /// <summary>
        /// Sets the attached Grid.Row before adding the element to the grid's children.
        /// </summary>
        private static void Place(Grid g, UIElement e, int row)
        {
            Grid.SetRow(e, row);
            g.Children.Add(e);
        }

        private DataGridColumn Detail(DataGridColumn c)
        {
            _detailCols.Add(c);
            return c;
        }

        private void DetailChanged()
        {
            // IsChecked is a nullable bool, so a null (indeterminate) state counts as off.
            bool on = _detailCheck.IsChecked == true;
            // ApplyDetailView sets the check itself; that echo is not a user change.
            if (on == _detailView) return;
            _detailView = on;
            ApplyDetailView();
            // The choice is saved only for a real change, after the columns have been updated.
            _mon.SaveUiConfig(c => c.ui_detail_view = on);
        }

        private void ApplyDetailView()
        {
            // Collapsed, unlike Hidden, removes the columns' space from the layout.
            foreach (var c in _detailCols) c.Visibility = _detailView ? Visibility.Visible : Visibility.Collapsed;
            // Guarded so that this can run when the checkbox has not been created yet.
            if (_detailCheck != null) _detailCheck.IsChecked = _detailView;
        }

        // Right-click on a row: "この口座を監視から外す".
        private void AddRemoveMenu(DataGrid grid)
        {
            // One menu item per grid; it acts on _menuRow and not on SelectedItem, which a rebind
            // can clear.
            var item = new MenuItem { Header = "この口座を監視から外す" };
            item.Click += (s, e) =>
            {
                AccountRow r = _menuRow;
                // A right-click that did not land on a row, or on a row without an account, leaves
                // nothing to remove.
                if (r == null || string.IsNullOrEmpty(r.Account)) return;
                _mon.RemoveRegistered(r.Account, r.Magic, r.IsMaster);
                Refresh();
            };
            var menu = new ContextMenu();
            menu.Items.Add(item);
            grid.ContextMenu = menu;
            // The Preview event runs before the context menu opens, so _menuRow is set by the time
            // ContextMenuOpening checks it.
            grid.PreviewMouseRightButtonDown += (s, e) =>
            {
                // The row under the mouse is remembered here, because the timer may rebind the
                // grid (and drop its selection) while the menu is open.
                var d = e.OriginalSource as DependencyObject;
                // Text elements (ContentElement) have no visual parent; they go up the logical tree.
                while (d != null && !(d is DataGridRow))
                    d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
                // If the walk reached the top without finding a DataGridRow, _menuRow becomes null
                // and the menu is suppressed.
                var row = d as DataGridRow;
                _menuRow = row == null ? null : row.Item as AccountRow;
                // Selecting the row gives the user a visible mark of the row the menu will act on.
                if (row != null) grid.SelectedItem = row.Item;
            };
            grid.ContextMenuOpening += (s, e) =>
            {
                // No menu on the headers or the empty part of the grid.
                if (_menuRow == null || string.IsNullOrEmpty(_menuRow.Account)) e.Handled = true;
            };
        }

        /// <summary>The MT4/5 window columns: whether the account's terminal window is shown or
        /// minimized, and the CPU and memory its process uses.</summary>
        private void FillScreen(AccountRow r, List<MtWindow> wins, string account, PcView pc)
        {
            // A terminal counts as "shown" as soon as any one of its windows is not minimized.
            int shown = 0, minimized = 0;
            double cpu = 0, mem = 0;
            bool measured = false;
            var pids = new HashSet<int>();
            // With no window list or an empty account, the counts stay zero and all three columns
            // show "-".
            if (wins != null && !string.IsNullOrEmpty(account))
                foreach (MtWindow w in wins)
                {
                    // Windows are matched to the account by exact string equality of Login.
                    if (w.Login != account) continue;
                    if (w.Minimized) minimized++; else shown++;
                    PcProc p;
                    // One terminal can have several windows; its process is counted once.
                    if (pc != null && pc.MtProcs != null && pids.Add(w.Pid) && pc.MtProcs.TryGetValue(w.Pid, out p))
                    {
                        cpu += p.CpuPct;
                        mem += p.MemMB;
                        measured = true;
                    }
                }
            // Example: 1 shown and 2 minimized gives "表示中", 0 shown and 2 minimized gives "最小化",
            // and no windows gives "-".
            r.Screen = shown + minimized == 0 ? "-" : shown > 0 ? "表示中" : "最小化";
            // The "0" format rounds, so 12.6 becomes "13%". "#,0" groups thousands, so 1234.4
            // becomes "1,234 MB". Without a matched process, both columns show "-".
            r.CpuText = measured ? cpu.ToString("0") + "%" : "-";
            r.MemText = measured ? mem.ToString("#,0") + " MB" : "-";
        }

        /// <summary>The state colour and the signature of everything the row shows.</summary>
        private void FinishRow(AccountRow r)
        {
            Brush b;
            // "warn" uses the warning text brush. "unknown", a null Level (looked up as ""), or a
            // level missing from LevelBrush falls back to the muted brush. Any other level takes
            // its brush from LevelBrush.
            r.StateBrush = r.Level == "warn" ? WarnTextBrush
                         : r.Level == "unknown" || !LevelBrush.TryGetValue(r.Level ?? "", out b) ? MutedBrush
                         : b;
            // The signature joins every displayed field plus CanRemove with "|", so a change in
            // any one of them gives a different Sig and makes ApplyRows rebind.
            r.Sig = string.Join("|", new[]
            {
                r.No, r.Master, r.Slave, r.Magic, r.Platform, r.Version, r.Level, r.StateJp, r.PosText, r.LagText,
                r.PlText, r.RealizedText, r.FloatingText, r.CntOpen, r.CntClose, r.CntSkip, r.CntError, r.Note,
                r.Hint, r.Nick, r.Screen, r.CpuText, r.MemText, r.CanRemove ? "1" : "0"
            });
        }

        /// <summary>
        /// Binds the grid to the new rows, unless every row shows the same as the bound ones: then
        /// the bound list stays (no flicker, selection and scroll kept) and is returned.
        /// </summary>
        private List<AccountRow> ApplyRows(DataGrid grid, List<AccountRow> shown, List<AccountRow> rows)
        {
            // Reuse requires the grid to still be bound to the same list with the same count. Rows
            // are compared by position, so a change in order alone also causes a rebind.
            if (shown != null && grid.ItemsSource == shown && shown.Count == rows.Count)
            {
                bool same = true;
                // The loop stops at the first row whose signature differs.
                for (int i = 0; i < rows.Count && same; i++) same = shown[i].Sig == rows[i].Sig;
                if (same) return shown;
            }
            // The new rows are new objects, so the selection is carried over by Key; if no new row
            // has that Key, the selection becomes null.
            var sel = grid.SelectedItem as AccountRow;
            Rebind(grid, rows);
            if (sel != null) grid.SelectedItem = rows.FirstOrDefault(x => x.Key == sel.Key);
            return rows;
        }

        private void FillPcLine(PcView pc)
        {
            // A null view means the PC figures have not been read yet, so a muted "reading" text
            // is shown instead of numbers.
            if (pc == null)
            {
                _pcLine.Text = "PC：CPU・メモリの使用率を読み取っています…";
                _pcLine.Foreground = MutedBrush;
                return;
            }
            double mtCpu = 0, mtMem = 0;
            if (pc.MtProcs != null)
                foreach (PcProc p in pc.MtProcs.Values) { mtCpu += p.CpuPct; mtMem += p.MemMB; }
            _pcLine.Text = string.Format("PC：CPU {0:0}%（直近 {1} 分の平均 {2:0}%）　メモリ {3:0}%（直近 {4} 分の平均 {5:0}%）",
                                         pc.CpuNow, pc.CpuMinutes, pc.CpuAvg, pc.MemNow, pc.MemMinutes, pc.MemAvg)
                         + (pc.MtProcs != null && pc.MtProcs.Count > 0
                            ? string.Format("　　MT4/5 {0} 個で CPU {1:0}%・メモリ {2:#,0} MB", pc.MtProcs.Count, mtCpu, mtMem)
                            : "");
            // The line turns to the warning colour only for a high reading that has not been
            // acknowledged. High CPU that is acknowledged while memory is high and unacknowledged
            // still warns.
            bool high = (pc.CpuHigh && !pc.CpuAcked) || (pc.MemHigh && !pc.MemAcked);
            _pcLine.Foreground = high ? WarnTextBrush : InkBrush;
        }

        /// <summary>The card above the grids: the overall state, the accounts that need a look
        /// and what to do about them.</summary>
        private void UpdateCard(Snapshot s, string overall, bool needClear, List<AccountRow> rows, List<AccountRow> krows)
        {
            // Any other overall value, including null, falls through to "確認中です" with the neutral
            // ink and grey colours.
            _cardTitle.Text = overall == "ok" ? "すべて正常に動いています"
                            : overall == "warn" ? "注意が必要なところがあります"
                            : overall == "critical" ? "異常があります"
                            : overall == "paused" ? "監視を止めています（上の「監視」を押すと再開します）"
                            : "確認中です";
            _cardTitle.Foreground = overall == "critical" ? LevelBrush["critical"] : overall == "warn" ? WarnTextBrush : overall == "ok" ? LevelBrush["ok"] : InkBrush;
            _card.Background = overall == "critical" ? Br("#FEE2E2") : overall == "warn" ? Br("#FEF3C7") : overall == "ok" ? Br("#DCFCE7") : Br("#F3F4F6");

            var lines = new List<string>();
            lines.Add(string.Format("マスター {0}（正常 {1}）　スレーブ {2}（正常 {3}）",
                rows.Count, rows.Count(r => r.Level == "ok"), krows.Count, krows.Count(r => r.Level == "ok")));
            // Masters are listed before slaves, and only rows at "warn" or "critical" get a line
            // of their own.
            foreach (AccountRow r in rows.Concat(krows))
            {
                if (r.Level != "warn" && r.Level != "critical") continue;
                // The magic number is left out when it is empty or "-".
                string who = r.IsMaster ? "マスター 口座 " + r.Account
                                        : "スレーブ 口座 " + r.Slave + (!string.IsNullOrEmpty(r.Magic) && r.Magic != "-" ? " magic " + r.Magic : "");
                lines.Add("・" + who + "：" + r.StateJp + (!string.IsNullOrEmpty(r.Hint) ? "\n　→ " + r.Hint : ""));
            }
            // The baseline count is added only when ProcBaseline has a value; the advice text
            // comes from Advice.ForKey("proc-down").
            if (s.ProcAlerted)
                lines.Add("・MT4/5 の本体が減りました（いま " + s.ProcCount + " 個"
                          + (s.ProcBaseline.HasValue ? "／本来 " + s.ProcBaseline.Value + " 個" : "") + "）\n　→ " + Advice.ForKey("proc-down"));
            if (needClear) lines.Add("内容を確かめたら、上の「確認しました」を押してください。状態が変わるか、新しい異常が起きればまた表示します。");
            _cardText.Text = string.Join("\n", lines);
        }

        // ---------- 対応表 ----------
        private UIElement BuildPairsTab()
        {
            // The summary is docked to the top, and the pair grid, added last, fills the rest.
            var dp = new DockPanel { Margin = new Thickness(10) };
            _pairTabSummary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
            DockPanel.SetDock(_pairTabSummary, Dock.Top);
            dp.Children.Add(_pairTabSummary);
            _pairGrid = NewGrid();
            _pairGrid.Columns.Add(Col("No", "No"));
            _pairGrid.Columns.Add(Col("マスター口座", "MAccount"));
            _pairGrid.Columns.Add(Col("銘柄", "MSymbol"));
            _pairGrid.Columns.Add(Col("売買", "MSide"));
            _pairGrid.Columns.Add(Col("ロット", "MLots"));
            _pairGrid.Columns.Add(Col("価格", "MPrice"));
            // The column has an empty header and sits between the master and slave halves of each
            // row.
            _pairGrid.Columns.Add(Col("", "Arrow"));
            _pairGrid.Columns.Add(Col("スレーブ口座", "SAccount"));
            _pairGrid.Columns.Add(Col("magic", "SMagic"));
            _pairGrid.Columns.Add(Col("銘柄", "SSymbol"));
            _pairGrid.Columns.Add(Col("売買", "SSide"));
            _pairGrid.Columns.Add(Col("ロット", "SLots"));
            _pairGrid.Columns.Add(Col("価格", "SPrice"));
            _pairGrid.Columns.Add(Col("状態", "State", brush: "StateBrush", bold: true));
            _pairGrid.Columns.Add(Col("備考", "Note", 420, true));
            dp.Children.Add(_pairGrid);
            return dp;
        }

        /// <summary>One line: how many master positions, and how many rows in each state.</summary>
        private static string PairSummary(List<PairRow> rows)
        {
            // With no rows, the summary line reads that there are no positions.
            if (rows.Count == 0) return "ポジションはありません";
            var masters = new HashSet<string>();
            var order = new List<string>();
            var counts = new Dictionary<string, int>();
            foreach (PairRow r in rows)
            {
                // Masters are counted by distinct No among rows with a non-empty MAccount.
                // Example: rows numbered 1, 1 and 2 count as 2 master positions.
                if (r.MAccount.Length > 0) masters.Add(r.No);
                int n;
                // A state that is not yet in counts is appended to order, so states are listed in
                // the order they first appear. TryGetValue leaves n at 0 for a new state, so the
                // first count is 1.
                if (!counts.TryGetValue(r.State, out n)) order.Add(r.State);
                counts[r.State] = n + 1;
            }
            return "マスターのポジション " + masters.Count + " 件　" + string.Join("・", order.Select(k => k + " " + counts[k]).ToArray());
        }

        // ---------- 通知 ----------
        private UIElement BuildEventsTab()
        {
            var dp = new DockPanel { Margin = new Thickness(10) };
            var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            head.Children.Add(new TextBlock { Text = "表示する種類：", VerticalAlignment = VerticalAlignment.Center });
            var filter = new ComboBox { MinWidth = 120 };
            // Each pair is the filter tag and its label. The tag goes into Tag and becomes
            // _eventLevelFilter, and the label is what is shown.
            foreach (var kv in new[] { new[] { "all", "すべて" }, new[] { "critical", "異常" }, new[] { "warn", "注意" }, new[] { "ok", "回復" }, new[] { "info", "情報" } })
                filter.Items.Add(new ComboBoxItem { Content = kv[1], Tag = kv[0] });
            // Item 0 is "all", matching the field's starting value.
            filter.SelectedIndex = 0;
            filter.SelectionChanged += (s, e) =>
            {
                var it = filter.SelectedItem as ComboBoxItem;
                // If nothing is selected, the filter falls back to "all".
                _eventLevelFilter = it == null ? "all" : (string)it.Tag;
                // Forces the grid to be rebuilt with the new filter.
                _eventCount = -1;
                Refresh();
            };
            head.Children.Add(filter);
            head.Children.Add(new TextBlock { Text = "　新しい順。この起動中の出来事（最大 300 件）。すべての記録は 記録\\ フォルダに残ります。", Foreground = MutedBrush, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 });
            DockPanel.SetDock(head, Dock.Top);
            dp.Children.Add(head);

            _eventGrid = NewGrid();
            _eventGrid.Columns.Add(Col("時刻", "AtText"));
            var level = Col("種類", "LevelJp", bold: true);
            // MonEvent has no brush of its own, so the level picks the colour.
            var st = level.ElementStyle;
            // A DataTrigger is added for each of the four levels. It compares the bound Level with
            // the enum value and sets the TextBlock foreground; a level not in this map keeps the
            // style's default colour.
            foreach (var kv in new Dictionary<Level, Brush> { { Level.Critical, LevelBrush["critical"] }, { Level.Warn, WarnTextBrush }, { Level.Ok, LevelBrush["ok"] }, { Level.Info, MutedBrush } })
            {
                var t = new DataTrigger { Binding = new Binding("Level"), Value = kv.Key };
                t.Setters.Add(new Setter(TextBlock.ForegroundProperty, kv.Value));
                st.Triggers.Add(t);
            }
            _eventGrid.Columns.Add(level);
            _eventGrid.Columns.Add(Col("内容", "Title", 280, true));
            _eventGrid.Columns.Add(Col("詳細", "Text", 380, true));
            _eventGrid.Columns.Add(Col("対処", "Advice", 300, true));
            _eventGrid.Columns.Add(Col("通知の結果", "NotifyText", 200, true));
            dp.Children.Add(_eventGrid);
            return dp;
        }

        // ---------- hidden: free memory ----------
        private int _trimmedAt = -1;    // _statusBuilds when memory was last freed

        /// <summary>
        /// Called on each tick while the window is hidden, minimized or the session is away. Every
        /// grid, signature, counter, loaded month and compare result stays as it is; memory is
        /// freed once per hidden spell (a visible tick counts up _statusBuilds and ends the spell).
        /// </summary>
        private void TrimWhileHidden()
        {
            // The collection runs at most once for each value of _statusBuilds, so repeated hidden
            // ticks before the next visible build do nothing.
            if (_trimmedAt == _statusBuilds) return;
            _trimmedAt = _statusBuilds;
            // A forced full collection; the grids and data kept in the fields stay reachable, so
            // only unreferenced objects are freed.
            GC.Collect();
        }
    }
}
