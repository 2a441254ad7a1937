/*
 * Builds and fills two tabs. The copy-history tab turns the monitor's in-memory TradeRecords, plus
 * older records loaded from the files, into HistRow lines and exports them to CSV. The compare tab
 * reads the MT4/5 logs off the UI thread, makes one button per master → slave pair, and shows and
 * exports the rows of the chosen pair. The history side keeps its own state between calls:
 * _histVersion for change detection, _histBuiltAt for the refresh throttle, and
 * _histOlder/_histFrom for the extra month ranges. The compare side uses _cmpGen so that only the
 * newest load updates the screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CopyTradeMonitor
{
    public partial class MainWindow : Window
    {
        // ---- copy history tab ----
        private DataGrid _histGrid;
        /// <summary>
        /// _histMsg is the one status line shared by loading older records and by the CSV export,
        /// so each action overwrites the previous message.
        /// </summary>
        private TextBlock _histInfo, _histWarn, _histMsg;
        private Button _histOlderBtn;
        /// <summary>
        /// Null means no list has been built yet, or a rebuild is being forced; ShowCopyHistory
        /// then skips both its throttle and its unchanged check.
        /// </summary>
        private List<HistRow> _histRows;
        /// <summary>
        /// Passed by ref to GetIfChanged so the history can report whether anything changed since
        /// the last build; setting it to 0 requests the full list again.
        /// </summary>
        private int _histVersion;
        private DateTime _histBuiltAt = DateTime.MinValue;
        /// <summary>Records read from the files, older than what the history keeps in memory.</summary>
        private List<TradeRecord> _histOlder = new List<TradeRecord>();
        /// <summary>From when the older records were read (MinValue: none read).</summary>
        private DateTime _histFrom = DateTime.MinValue;

        // ---- compare tab ----
        /// <summary>Days of MT4/5 logs the comparison reads.</summary>
        private const int CompareDays = 7;
        private bool _cmpLoaded;
        /// <summary>
        /// Incremented by every LoadCompare call; a load whose number is no longer current drops
        /// its result.
        /// </summary>
        private int _cmpGen;
        private CompareResult _cmpResult;
        /// <summary>
        /// The CompareRow objects behind the grid, kept apart from the display rows so the CSV
        /// export writes the data rather than the formatted text.
        /// </summary>
        private List<CompareRow> _cmpShown;
        private ComparePair _cmpPair;
        private DataGrid _cmpGrid;
        private WrapPanel _cmpPairs;
        private TextBlock _cmpInfo, _cmpMsg;
        private Button _cmpReload;

        // ---------- コピー履歴 ----------
        private UIElement BuildCopyHistoryTab()
        {
            // The header (info, warnings, buttons and message) is docked on top, and the grid
            // fills the rest of the DockPanel.
            var dp = new DockPanel { Margin = new Thickness(10) };
            var head = new StackPanel();
            _histInfo = new TextBlock { TextWrapping = TextWrapping.Wrap };
            _histWarn = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = WarnTextBrush, Visibility = Visibility.Collapsed };
            head.Children.Add(_histInfo);
            head.Children.Add(_histWarn);

            var buttons = new WrapPanel();
            _histOlderBtn = Btn("もう1か月前の記録も読む", false);
            // Stays hidden until ShowCopyHistory sees that the history has a CoveredFrom, meaning
            // older records exist only in the files.
            _histOlderBtn.Visibility = Visibility.Collapsed;
            _histOlderBtn.Click += (s, e) => LoadOlderHistory();
            var csv = Btn("CSVに保存", false);
            csv.Click += (s, e) => ExportHistoryCsv();
            _histMsg = new TextBlock { Foreground = MutedBrush, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(_histOlderBtn);
            buttons.Children.Add(csv);
            buttons.Children.Add(_histMsg);
            head.Children.Add(buttons);
            DockPanel.SetDock(head, Dock.Top);
            dp.Children.Add(head);

            _histGrid = NewGrid();
            // The third Col argument names the row property that holds the brush for this cell, so
            // each row colours its own kind.
            _histGrid.Columns.Add(Col("種別", "KindJp", brush: "KindBrush", bold: true));
            _histGrid.Columns.Add(Col("状態", "StateJp"));
            _histGrid.Columns.Add(Col("エントリー", "OpenAt"));
            _histGrid.Columns.Add(Col("決済", "CloseAt"));
            _histGrid.Columns.Add(Col("銘柄", "Symbol"));
            _histGrid.Columns.Add(Col("マスター口座", "MAccount"));
            _histGrid.Columns.Add(Col("チケット", "MTicket"));
            _histGrid.Columns.Add(Col("売買", "MSide"));
            _histGrid.Columns.Add(Col("ロット", "MLots"));
            _histGrid.Columns.Add(Col("価格", "MPrice"));
            _histGrid.Columns.Add(Col("スレーブ", "SAccount"));
            _histGrid.Columns.Add(Col("チケット", "STicket"));
            _histGrid.Columns.Add(Col("ロット", "SLots"));
            _histGrid.Columns.Add(Col("価格", "SPrice"));
            _histGrid.Columns.Add(Col("建値差 pips（スレーブ有利+）", "OpenDiff"));
            _histGrid.Columns.Add(Col("決済差 pips", "CloseDiff"));
            _histGrid.Columns.Add(Col("損益", "ProfitText"));
            _histGrid.Columns.Add(Col("備考", "Note", 320, true));
            dp.Children.Add(_histGrid);
            return dp;
        }

        /// <summary>
        /// Rebuilds the copy-history list when the history changed, at most every
        /// HistBigRefreshSec seconds (at once when the tab is opened), with the older records
        /// read from the files below the ones in memory.
        /// </summary>
        private void ShowCopyHistory()
        {
            DateTime now = DateTime.Now;
            // Once a list exists, rebuilds happen at most every HistBigRefreshSec seconds. For
            // example, with 30 a call 10 s after the last build returns at once. The time is
            // stamped before the change check, so an unchanged check also restarts the wait.
            if (_histRows != null && (now - _histBuiltAt).TotalSeconds < HistBigRefreshSec) return;
            _histBuiltAt = now;
            List<TradeRecord> list = _mon.History.GetIfChanged(ref _histVersion);
            // A null from GetIfChanged is read as "no change since _histVersion", and the current
            // rows stay.
            if (list == null && _histRows != null) return;   // 変わっていない
            // No rows yet but nothing reported as changed (for example, the version already
            // matched). A fresh version of 0 is used instead, and the code expects the full list
            // back from it.
            if (list == null) { int v = 0; list = _mon.History.GetIfChanged(ref v); }

            // A new list is built so that adding the older records does not change the list that
            // came back. The in-memory records go first and the file records follow below them.
            var all = new List<TradeRecord>(list);
            all.AddRange(_histOlder);
            // The pip sizes come from the config on every rebuild, so a changed pip_sizes setting
            // takes effect at the next rebuild.
            var pips = new PipCache(_mon.Config.pip_sizes);
            var rows = new List<HistRow>(all.Count);
            int open = 0;
            foreach (TradeRecord r in all)
            {
                if (r.IsOpen) open++;
                rows.Add(MakeHistRow(r, pips));
            }
            // The rows are stored only after the grid is rebound, so a null _histRows still means
            // "never shown".
            Rebind(_histGrid, rows);
            _histRows = rows;

            // CoveredFrom set means the memory does not reach back to the start. If older records
            // were loaded, their start date takes precedence in the text. Otherwise the text names
            // CoveredFrom and points to the 記録 folder. With neither set, no range is shown.
            DateTime covered = _mon.History.CoveredFrom;
            _histInfo.Text = "記録 " + all.Count + " 件（保有中 " + open + " 件）　新しい順"
                             + (_histFrom > DateTime.MinValue ? "　" + _histFrom.ToString("yyyy/MM/dd") + " 以降を表示"
                                : covered > DateTime.MinValue ? "　" + covered.ToString("yyyy/MM/dd HH:mm") + " 以降を表示（それより前は 記録\\ フォルダのファイルにあります）" : "")
                             + "　　一覧は " + HistBigRefreshSec + " 秒ごとに新しくします（最終 " + now.ToString("HH:mm:ss") + "）";
            List<string> warns = _mon.History.Warnings;
            _histWarn.Text = string.Join("\n", warns);
            _histWarn.Visibility = warns.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The button is offered only when the history reports a CoveredFrom.
            _histOlderBtn.Visibility = covered > DateTime.MinValue ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Turns one TradeRecord into display strings. Slave fields are used first and master
        /// fields fill the gaps (symbol, side). Master lots and price stay blank when there is no
        /// master symbol, and slave lots and price stay blank without a slave. Any Kind other than
        /// copy, uncopied or master shows as 対応なし.
        /// </summary>
        private HistRow MakeHistRow(TradeRecord r, PipCache pips)
        {
            string symbol = r.SSymbol.Length > 0 ? r.SSymbol : r.MSymbol;
            // Price differences in price units, already signed so that a positive value favours
            // the slave. Either can be null when one side has no price.
            double? od = PriceDiff.RecordOpen(r), cd = PriceDiff.RecordClose(r);
            double pip = 0;
            // The pip size is looked up only when a difference will be shown. An unknown symbol
            // gives a pip size that is not positive, and then both diff columns stay blank instead
            // of dividing by it.
            if (od.HasValue || cd.HasValue) { bool found; pip = pips.Get(symbol, out found); }
            return new HistRow
            {
                KindJp = r.Kind == "copy" ? "コピー" : r.Kind == "uncopied" ? "未コピー" : r.Kind == "master" ? "スレーブなし" : "対応なし",
                KindBrush = r.Kind == "copy" ? InkBrush : r.Kind == "uncopied" ? LevelBrush["critical"] : WarnTextBrush,
                StateJp = r.IsOpen ? "保有中" : r.CloseUnknown ? "決済済み（時刻不明）" : "決済済み",
                OpenAt = r.OpenTime.HasValue ? r.OpenTime.Value.ToString("MM/dd HH:mm:ss") : "",
                CloseAt = r.CloseTime.HasValue ? r.CloseTime.Value.ToString("MM/dd HH:mm:ss") : "",
                Symbol = symbol,
                MAccount = r.MAccount,
                MTicket = r.MTicket,
                MSide = r.MSide.Length > 0 ? r.MSide : r.SSide,
                MLots = r.MSymbol.Length > 0 ? r.MLots.ToString("0.00") : "",
                MPrice = r.MSymbol.Length > 0 ? r.MPrice.ToString("0.#####") : "",
                SAccount = r.SLogin.Length > 0 ? r.SLogin + (r.SMagic.Length > 0 ? " / " + r.SMagic : "") : "",
                STicket = r.STicket,
                SLots = r.HasSlave ? r.SLots.ToString("0.00") : "",
                SPrice = r.HasSlave ? r.SPrice.ToString("0.#####") : "",
                OpenDiff = od.HasValue && pip > 0 ? (od.Value / pip).ToString("+0.0;-0.0;0.0") : "",
                CloseDiff = cd.HasValue && pip > 0 ? (cd.Value / pip).ToString("+0.0;-0.0;0.0") : "",
                ProfitText = r.Profit.HasValue ? r.Profit.Value.ToString("+#,0.##;-#,0.##;0") + (r.Currency.Length > 0 ? " " + r.Currency : "")
                           : r.MProfit.HasValue ? "マスター " + r.MProfit.Value.ToString("+#,0.##;-#,0.##;0") + (r.MCurrency.Length > 0 ? " " + r.MCurrency : "") : "",
                Note = r.Note
            };
        }

        // One more month of records from the files (the history keeps only the recent ones).
        private async void LoadOlderHistory()
        {
            // Each press goes one month further back than the last range read, or further back
            // than the memory coverage on the first press.
            DateTime baseFrom = _histFrom > DateTime.MinValue ? _histFrom : _mon.History.CoveredFrom;
            DateTime from = new DateTime(baseFrom.Year, baseFrom.Month, 1);
            if (from == baseFrom) from = from.AddMonths(-1);
            // Disabled across the await so a second press cannot start an overlapping load. The
            // finally block enables it again on success or failure.
            _histOlderBtn.IsEnabled = false;
            _histMsg.Text = from.ToString("yyyy/MM/dd") + " 以降の記録を読んでいます…";
            try
            {
                // Read into a local on the UI thread, so the worker thread only calls LoadOlder on
                // that object.
                var history = _mon.History;
                List<TradeRecord> older = await Task.Run(() => history.LoadOlder(from));
                int before = _histOlder.Count;
                // The result replaces the previous older records instead of being added to them,
                // because each load starts from the new, earlier date and should cover the earlier
                // range as well.
                _histOlder = older;
                _histFrom = from;
                // If the new range brought no more records than the previous one, the message
                // reports that nothing else was found.
                _histMsg.Text = older.Count > before
                    ? "ファイルから " + older.Count + " 件を読みました"
                    : from.ToString("yyyy/MM/dd") + " 以降に、ほかの記録はありませんでした";
                // Forces the rebuild now.
                _histRows = null;
                // Resetting both the rows and the version gets past the throttle and the unchanged
                // check in ShowCopyHistory, so the new records show at once.
                _histVersion = 0;
                ShowCopyHistory();
            }
            catch (Exception ex) { _histMsg.Text = "記録を読めませんでした: " + ex.Message; }
            finally { _histOlderBtn.IsEnabled = true; }
        }

        private void ExportHistoryCsv()
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV (*.csv)|*.csv",
                FileName = "コピー履歴_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv"
            };
            // Cancelling the dialog saves nothing and leaves the message as it was.
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // A version of 0 gets the whole in-memory list whether or not it changed. The
                // older file records are then added, so the CSV holds the same records as the
                // grid.
                int v = 0;
                var all = _mon.History.GetIfChanged(ref v);
                all.AddRange(_histOlder);
                TradeHistory.ExportCsv(all, dlg.FileName, _mon.Config.pip_sizes);
                _histMsg.Text = all.Count + " 件を保存しました: " + dlg.FileName;
            }
            catch (Exception ex) { _histMsg.Text = "保存できませんでした: " + ex.Message; }
        }

        // ---------- コピー比較 ----------
        private UIElement BuildCompareTab()
        {
            var dp = new DockPanel { Margin = new Thickness(10) };
            var head = new StackPanel();
            _cmpInfo = new TextBlock { TextWrapping = TextWrapping.Wrap };
            head.Children.Add(_cmpInfo);
            // The window length is CompareDays, so only trades found in the last 7 days of logs
            // can be matched.
            head.Children.Add(Hint("MT4/5 のログ（直近 " + CompareDays + " 日）から、マスターの約定とスレーブの約定を突き合わせます。組み合わせ（マスター → スレーブ）を選んでください。差はスレーブに有利なほど＋です。"));
            _cmpPairs = new WrapPanel();
            head.Children.Add(_cmpPairs);
            var buttons = new WrapPanel();
            _cmpReload = Btn("読み直す", false);
            _cmpReload.Click += (s, e) => LoadCompare();
            var csv = Btn("CSVに保存", false);
            csv.Click += (s, e) => ExportCompareCsv();
            _cmpMsg = new TextBlock { Foreground = MutedBrush, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(_cmpReload);
            buttons.Children.Add(csv);
            buttons.Children.Add(_cmpMsg);
            head.Children.Add(buttons);
            DockPanel.SetDock(head, Dock.Top);
            dp.Children.Add(head);

            _cmpGrid = NewGrid();
            _cmpGrid.Columns.Add(Col("状態", "State", brush: "StateBrush", bold: true));
            _cmpGrid.Columns.Add(Col("銘柄", "Symbol"));
            _cmpGrid.Columns.Add(Col("マスター口座", "MasterAccount"));
            _cmpGrid.Columns.Add(Col("チケット", "MasterTicket"));
            _cmpGrid.Columns.Add(Col("売買", "MSide"));
            _cmpGrid.Columns.Add(Col("エントリー", "MOpenAt"));
            _cmpGrid.Columns.Add(Col("ロット", "MLots"));
            _cmpGrid.Columns.Add(Col("建値", "MOpenPrice"));
            _cmpGrid.Columns.Add(Col("決済値", "MClosePrice"));
            _cmpGrid.Columns.Add(Col("スレーブ口座", "SlaveAccount"));
            _cmpGrid.Columns.Add(Col("チケット", "SlaveTicket"));
            _cmpGrid.Columns.Add(Col("ロット", "SLots"));
            _cmpGrid.Columns.Add(Col("建値", "SOpenPrice"));
            _cmpGrid.Columns.Add(Col("決済値", "SClosePrice"));
            _cmpGrid.Columns.Add(Col("建値差 pips", "OpenPips"));
            _cmpGrid.Columns.Add(Col("決済差 pips", "ClosePips"));
            _cmpGrid.Columns.Add(Col("値幅差 pips", "DiffPips"));
            _cmpGrid.Columns.Add(Col("建ての遅れ", "OpenDelay"));
            _cmpGrid.Columns.Add(Col("決済の遅れ", "CloseDelay"));
            dp.Children.Add(_cmpGrid);
            return dp;
        }

        /// <summary>Reads the MT4/5 logs (off the UI thread) and shows one button per master →
        /// slave pair; the first pair is shown.</summary>
        private async void LoadCompare()
        {
            // Marked as loaded as soon as a load starts, even if that load later fails.
            _cmpLoaded = true;
            // Each call takes a new generation number. After the await, only the call that still
            // holds the latest number updates the screen.
            int gen = ++_cmpGen;
            _cmpReload.IsEnabled = false;
            _cmpInfo.Text = "MT4/5 のログを読んでいます…";
            // The config is read on the UI thread, and the worker thread gets only its pip sizes
            // and data directories.
            var cfg = _mon.Config;
            CompareResult res = null;
            string error = null;
            try { res = await Task.Run(() => LogCompare.Load(CompareDays, cfg.pip_sizes, cfg.data_dirs)); }
            catch (Exception ex) { error = ex.Message; }
            // A newer load wins.
            if (gen != _cmpGen) return;
            _cmpReload.IsEnabled = true;
            // On error, the previous _cmpResult and pair buttons stay, and only the info text
            // changes.
            if (error != null) { _cmpInfo.Text = "ログを読めませんでした: " + error; return; }
            _cmpResult = res;
            _cmpInfo.Text = "MT4/5 " + res.Terminals + " 個・ログ " + res.Files + " ファイル・コピーの記録 " + res.Links + " 件（" + DateTime.Now.ToString("HH:mm:ss") + " に読みました）"
                            + (res.Notes.Count > 0 ? "\n" + string.Join("\n", res.Notes) : "");

            List<ComparePair> pairs = LogCompare.Pairs(res.Rows);
            // Old pair buttons are removed so that repeated loads do not add duplicates.
            _cmpPairs.Children.Clear();
            foreach (ComparePair p in pairs)
            {
                var b = Btn(p.Label, false);
                // The pair in Tag lets ShowComparePair find the chosen button by reference.
                b.Tag = p;
                b.Click += (s, e) => ShowComparePair(p);
                _cmpPairs.Children.Add(b);
            }
            // The first pair is selected automatically. With no pairs, null is passed, which
            // clears the grid.
            ShowComparePair(pairs.Count > 0 ? pairs[0] : null);
        }

        private void ShowComparePair(ComparePair pair)
        {
            // Before any successful load there are no rows to filter, so button clicks do nothing.
            if (_cmpResult == null) return;
            _cmpPair = pair;
            foreach (var child in _cmpPairs.Children)
            {
                var b = child as Button;
                if (b == null) continue;
                // Reference comparison against Tag: exactly one button is highlighted, and none
                // when pair is null.
                bool on = b.Tag == pair;
                b.Background = on ? HeaderBrush : Brushes.White;
                b.Foreground = on ? Brushes.White : InkBrush;
                b.BorderBrush = on ? HeaderBrush : Br("#D1D5DB");
            }
            // A null pair gives an empty list rather than null, so the export can tell "nothing
            // chosen" apart from "no load yet" through _cmpPair.
            _cmpShown = pair == null ? new List<CompareRow>() : LogCompare.ForPair(_cmpResult.Rows, pair, _cmpResult.SlaveLogEnd);
            _cmpGrid.ItemsSource = _cmpShown.Select(MakeCmpRow).ToList();
            _cmpMsg.Text = pair == null ? "比べられる取引がありません" : pair.Label;
        }

        private static CmpRow MakeCmpRow(CompareRow r)
        {
            JTrade m = r.Master, s = r.Slave;
            // Invariant culture with a sign: 1.234 gives "+1.23", -0.5 gives "-0.5", 0 gives "0".
            // Null gives an empty cell.
            Func<double?, string> pips = v => v.HasValue ? v.Value.ToString("+0.0#;-0.0#;0", CultureInfo.InvariantCulture) : "";
            // Delays are shown with thousands separators, for example 1234 gives "1,234 ms".
            Func<double?, string> ms = v => v.HasValue ? v.Value.ToString("#,0") + " ms" : "";
            return new CmpRow
            {
                State = r.State,
                StateBrush = r.StateLevel == "critical" ? LevelBrush["critical"] : r.StateLevel == "warn" ? WarnTextBrush : r.StateLevel == "muted" ? MutedBrush : InkBrush,
                Symbol = r.Symbol,
                MasterAccount = r.MasterAccount,
                MasterTicket = r.MasterTicket,
                MSide = m != null ? (m.Side == "buy" ? "買い" : "売り") : s != null ? (s.Side == "buy" ? "買い" : "売り") : "",
                MOpenAt = m != null ? m.OpenAt.ToString("MM/dd HH:mm:ss") : s != null ? s.OpenAt.ToString("MM/dd HH:mm:ss") : "",
                MLots = m != null ? m.Lots.ToString("0.00") : "",
                MOpenPrice = m != null ? m.OpenPrice.ToString("0.#####") : "",
                MClosePrice = m != null && m.ClosePrice.HasValue ? m.ClosePrice.Value.ToString("0.#####") : "",
                SlaveAccount = s != null && !string.IsNullOrEmpty(s.Account) ? s.Account : r.SlaveTerminal,
                SlaveTicket = r.SlaveTicket,
                SLots = s != null ? s.Lots.ToString("0.00") : "",
                SOpenPrice = s != null ? s.OpenPrice.ToString("0.#####") : "",
                SClosePrice = s != null && s.ClosePrice.HasValue ? s.ClosePrice.Value.ToString("0.#####") : "",
                OpenPips = pips(r.OpenPips),
                ClosePips = pips(r.ClosePips),
                DiffPips = pips(r.DiffPips),
                OpenDelay = ms(r.OpenDelayMs),
                CloseDelay = ms(r.CloseDelayMs)
            };
        }

        private void ExportCompareCsv()
        {
            // Requires a chosen pair. The rows written are exactly those on screen for that pair.
            if (_cmpShown == null || _cmpPair == null) { _cmpMsg.Text = "保存する取引がありません（組み合わせを選んでください）"; return; }
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV (*.csv)|*.csv",
                FileName = "コピー比較_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv"
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                LogCompare.ExportCsv(_cmpShown, dlg.FileName);
                _cmpMsg.Text = _cmpShown.Count + " 件を保存しました: " + dlg.FileName;
            }
            catch (Exception ex) { _cmpMsg.Text = "保存できませんでした: " + ex.Message; }
        }
    }
}
