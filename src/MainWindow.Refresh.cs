/*
 * Refreshes the monitor window from one snapshot taken from _mon. The header, the overall status
 * box and the tray summary update on every call. The warnings and the selected tab's list are
 * built only while the window is shown, not minimized, and the session is not away. The status tab
 * fills the master and slave grids through FillScreen, FinishRow and ApplyRows. The pair tab uses
 * BuildPairRows, which matches each slave position to a master position by the master ticket the
 * slave position carries. Fields such as _mrowsShown, _srowsShown, _pairSig, _eventCount and
 * _eventTop keep the previous results so the next call can compare against them, and SetFontScale
 * and RestoreUiPrefs read and write display settings through _mon's config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace CopyTradeMonitor
{
    public partial class MainWindow : Window
    {
        // ---------- 画面の更新 ----------

        /// <summary>画面の更新。見えているタブの一覧だけ作る。</summary>
        void Refresh()
        {
            Snapshot s;
            // If taking the snapshot throws, the whole refresh is skipped and the screen keeps
            // what it showed before until a later call succeeds.
            try { s = _mon.GetSnapshot(); }
            catch (Exception) { return; }

            // While running, the header shows the start time as month/day hour:minute; while
            // paused, it shows fixed text with no time.
            _since.Text = s.Paused ? "監視停止中" : "監視中　" + s.RunSince.ToString("MM/dd HH:mm") + " から";
            _toggleText.Text = s.Paused ? "OFF" : "ON";
            // A paused monitor gets a grey pill; a running one uses the same brush as the "ok"
            // level.
            _togglePill.Background = s.Paused ? Br("#9CA3AF") : LevelBrush["ok"];

            string ov = s.Overall;
            _overallText.Text = LevelText(ov);
            // Dark ink is used on the lighter warn, unknown and paused backgrounds, and white text
            // on the others.
            _overallText.Foreground = ov == "warn" || ov == "unknown" || ov == "paused" ? InkBrush : Brushes.White;
            // The paused state is drawn with the "unknown" level brush.
            _overallBox.Background = LevelBrush[ov == "paused" ? "unknown" : ov];
            // The clear button appears only for warn or critical, and the same flag is passed on
            // to UpdateCard below.
            bool needClear = ov == "warn" || ov == "critical";
            _clear.Visibility = needClear ? Visibility.Visible : Visibility.Collapsed;

            // The tray is updated before the visibility check, so it stays current while the
            // window is hidden or minimized.
            UpdateTray(ov, AbnormalSummary(s));

            // 最小化しているときや、PCを使っていない間は一覧を作らない
            bool viewing = IsVisible && WindowState != WindowState.Minimized && !_sessionAway;
            // Returning here skips everything below, including the warning box and all grids,
            // until the window is being viewed again.
            if (!viewing) { TrimWhileHidden(); return; }

            // 以下は今見えているタブの一覧だけ作る（見えないタブの分を書かない）
            _statusBuilds++;
            SyncAccountBoxes(s);
            // UpdateIntro must run before the warnings, because the "no master found" warning
            // below reads the intro visibility that this call has just set.
            UpdateIntro(s);
            ShowTestResult();

            // ---------- 警告 ----------
            var warns = new List<string>();
            // With no accounts, this warning is suppressed while the intro panel is visible, so
            // the same message is not shown twice.
            if (s.Accounts.Count == 0 && _intro.Visibility != Visibility.Visible) warns.Add("動いているマスターEAが見つかりません。同じWindowsログオンでマスターEAが動いていれば数秒で自動的に見つかります。");
            // The CPU and memory warnings appear only while usage is high and not acknowledged;
            // the {1:0} format rounds the average to a whole percent.
            if (s.Pc != null && s.Pc.CpuHigh && !s.Pc.CpuAcked) warns.Add(string.Format("PC の CPU 使用率が高い状態が続いています（直近 {0} 分の平均 {1:0}%）。{2}", s.Pc.CpuMinutes, s.Pc.CpuAvg, Advice.ForKey("pc-cpu-high")));
            if (s.Pc != null && s.Pc.MemHigh && !s.Pc.MemAcked) warns.Add(string.Format("PC のメモリ使用率が高い状態が続いています（直近 {0} 分の平均 {1:0}%）。{2}", s.Pc.MemMinutes, s.Pc.MemAvg, Advice.ForKey("pc-mem-high")));
            // SlaveDiscoveryError is tested by length, so an empty string means no error.
            if (s.SlaveDiscoveryError.Length > 0) warns.Add("スレーブを自動で見つけられませんでした（" + s.SlaveDiscoveryError + "）。監視ツールを、MT4/5 と同じ Windows のユーザーで起動し直してください。");
            // The warning applies only to a slave whose info has been read, whose EA has not been
            // removed, that holds at least one position, and whose info does not report Linkable.
            foreach (SlaveView v in s.Slaves)
                if (v.Info != null && !v.Info.Deinit && v.Info.SlavePos > 0 && !Linkable(v.Info))
                    warns.Add("スレーブ " + v.Info.Login + "/" + v.Info.Magic + " はコピー元（マスターのチケット）を送らない版のEAです。v6.39 以降のスレーブEAに更新すると「保有ポジション」タブに対応が出ます。");
            // The box is collapsed when there are no warnings; otherwise each message is on its
            // own line.
            _warnBox.Visibility = warns.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            _warnText.Text = string.Join("\n", warns);

            // ---------- 選んでいるタブの一覧 ----------
            switch (_tabs.SelectedItem)
            {
                // Status tab: masters are listed first and slaves after them, and rowNo continues
                // across both lists, so the first slave is numbered one past the last master.
                case TabItem t when t == _tabStatus:
                    {
                        // マスター：共有メモリごとに1行
                        int rowNo = 0;
                        var rows = new List<AccountRow>();
                        foreach (ShmView a in s.Shm)
                        {
                            // The master state maps to a level as follows: "ok" gives ok, "stale"
                            // gives warn, "missing" or "dead" give critical, and any other value
                            // gives unknown.
                            var r = new AccountRow
                            {
                                No = (++rowNo).ToString(),
                                Master = a.Account,
                                Platform = a.Platform.Length > 0 ? a.Platform : "-",
                                PlBrush = InkBrush,
                                Level = a.State == "ok" ? "ok" : a.State == "stale" ? "warn" : a.State == "missing" || a.State == "dead" ? "critical" : "unknown",
                                StateJp = a.State == "ok" ? "正常" : a.State == "stale" ? "応答なし" : a.State == "missing" ? "マスター停止（共有メモリなし）" : a.State == "dead" ? "マスター停止（EA終了信号）" : "確認中",
                                PosText = a.Positions.ToString(),
                                LagText = a.Lag < 0 ? "-" : a.Lag + " 秒前",
                                IsMaster = true,
                                Account = a.Account,
                                Nick = NickOf(a.Account),
                                CanRemove = a.State == "missing" || a.State == "dead",
                                Hint = a.State == "stale" ? Advice.ForKey("shm-stale-") :
                                       a.State == "missing" ? Advice.ForKey("shm-missing-") :
                                       a.State == "dead" ? Advice.ForKey("shm-dead-") : "",
                            };
                            // An acknowledged master drops to the neutral level but keeps its
                            // state text, with a suffix marking it as confirmed.
                            if (a.Acked)
                            {
                                r.Level = "unknown";
                                r.StateJp += "（確認済み）";
                            }
                            // FillScreen is given the same MT window list and PC data for every
                            // row, and FinishRow runs last on each row before it is added.
                            FillScreen(r, s.MtWins, a.Account, s.Pc);
                            FinishRow(r);
                            rows.Add(r);
                        }
                        // ApplyRows returns the list that is actually bound to the grid, and rows
                        // is replaced by it. The CanRemove scan and UpdateCard then work on the
                        // same row objects the grid displays.
                        _mrowsShown = ApplyRows(_masterGrid, _mrowsShown, rows);
                        rows = _mrowsShown; // 以下で使う一覧は、表に積んだものと同じもの

                        // スレーブ（口座とmagicごとに1行）
                        var krows = new List<AccountRow>();
                        foreach (SlaveView v in s.Slaves)
                        {
                            SlaveInfo i = v.Info;
                            var r = new AccountRow
                            {
                                No = (++rowNo).ToString(),
                                Level = v.Acked ? "unknown" : v.Level,
                                StateJp = v.StateJp + (v.Acked ? "（確認済み）" : ""),
                                PlBrush = InkBrush,
                            };
                            // A missing or waiting slave has no info, so its account and magic
                            // come from the name split on '_'. For example, "12345_7" gives slave
                            // 12345 and magic 7, and a name with no '_' gives magic "-".
                            if (v.State == "missing" || v.State == "waiting")
                            {
                                string[] idParts = v.Name.Split('_');
                                r.Slave = idParts[0];
                                r.Magic = idParts.Length > 1 ? idParts[1] : "-";
                                r.Note = v.State == "missing" ? "MT4/5終了かEA未起動" : "探しています…";
                                r.Account = r.Slave;
                                r.Nick = NickOf(r.Slave);
                                // Only a missing slave can be removed; a slave that is still being
                                // searched for cannot.
                                r.CanRemove = v.State == "missing";
                                r.Hint = v.State == "missing" ? Advice.ForKey("slave-missing-") : "";
                                FillScreen(r, s.MtWins, r.Slave, s.Pc);
                                FinishRow(r);
                                krows.Add(r);
                            }
                            else if (i == null)
                            {
                                r.Slave = v.Name;
                                r.Note = "読み取り中…";
                                r.Account = v.Name.Split('_')[0];
                                r.Nick = NickOf(r.Account);
                                FillScreen(r, s.MtWins, r.Account, s.Pc);
                                FinishRow(r);
                                krows.Add(r);
                            }
                            else
                            {
                                r.Slave = i.Login;
                                r.Magic = i.Magic;
                                r.Platform = i.Platform;
                                r.Version = i.Version + (i.Demo ? " (デモ)" : "");
                                r.Account = i.Login;
                                r.Nick = NickOf(i.Login);
                                // A slave with info can be removed only after its EA has reported
                                // deinit.
                                r.CanRemove = i.Deinit;
                                FillScreen(r, s.MtWins, i.Login, s.Pc);
                                // The hint is chosen in this order: stale first, then deinit, and
                                // otherwise slave-specific advice only at the warn or critical
                                // level.
                                r.Hint = v.State == "stale" ? Advice.ForKey("slave-stale-") :
                                         i.Deinit ? Advice.ForKey("slave-deinit-") :
                                         (v.Level == "warn" || v.Level == "critical" ? Advice.ForSlave(i) : "");

                                if (i.Deinit)
                                {
                                    r.Note = "EAが外された　最終更新 " + (v.LastSeen == null ? "-" : v.LastSeen.Value.ToString("MM/dd HH:mm:ss"));
                                }
                                else
                                {
                                    // The master account gets a suffix when the slave reports that
                                    // its master is not alive.
                                    r.Master = i.MasterAccount + (i.MasterAlive ? "" : "（応答なし）");
                                    r.PosText = i.SlavePos + " / " + i.MasterPos;
                                    // Total P/L is realized plus floating. The "+#,0;-#,0;0"
                                    // format shows 1234.6 as "+1,235", -50 as "-50" and exactly 0
                                    // as "0", and the currency is appended only when it is known.
                                    double pl = i.Realized + i.Floating;
                                    r.PlText = pl.ToString("+#,0;-#,0;0") + (i.Currency.Length > 0 ? " " + i.Currency : "");
                                    // A loss is shown in the critical colour, a profit in the ok
                                    // colour, and exactly zero in ink.
                                    r.PlBrush = pl < 0 ? LevelBrush["critical"] : pl > 0 ? LevelBrush["ok"] : InkBrush;
                                    r.RealizedText = i.Realized.ToString("+#,0;-#,0;0");
                                    r.FloatingText = i.Floating.ToString("+#,0;-#,0;0");
                                    r.CntOpen = i.CntOpen.ToString();
                                    r.CntClose = i.CntClose.ToString();
                                    r.CntSkip = i.CntSkip.ToString();
                                    r.CntError = i.CntError.ToString();
                                    r.LagText = v.Lag < 0 ? "-" : v.Lag + " 秒前";
                                    var notes = new List<string>();
                                    // Limits appear only when they are positive and the last error
                                    // only when it is non-empty, joined with a full-width space;
                                    // with none of them the note is empty.
                                    if (i.LossLimit > 0) notes.Add("許容損失 -" + i.LossLimit.ToString("#,0"));
                                    if (i.ProfitLimit > 0) notes.Add("目標利益 +" + i.ProfitLimit.ToString("#,0"));
                                    if (i.LastError.Length > 0) notes.Add("最後のエラー: " + i.LastError);
                                    r.Note = string.Join("　", notes);
                                }
                                FinishRow(r);
                                krows.Add(r);
                            }
                        }
                        // Same replacement as for masters: krows becomes the list bound to the
                        // slave grid.
                        _srowsShown = ApplyRows(_slaveGrid, _srowsShown, krows);
                        krows = _srowsShown;

                        FillPcLine(s.Pc);
                        UpdateCard(s, ov, needClear, rows, krows);

                        // The stopped list is rebuilt on each status refresh from the bound master
                        // and slave rows that are marked removable.
                        _stoppedRows = new List<AccountRow>();
                        foreach (AccountRow r in rows) if (r.CanRemove) _stoppedRows.Add(r);
                        foreach (AccountRow r in krows) if (r.CanRemove) _stoppedRows.Add(r);
                        // With nothing to remove, the button is disabled and dimmed to 0.45
                        // opacity, and its label drops the count.
                        _clearAccounts.IsEnabled = _stoppedRows.Count > 0;
                        _clearAccounts.Opacity = _stoppedRows.Count > 0 ? 1 : 0.45;
                        _clearAccounts.Content = _stoppedRows.Count > 0 ? "止まっている口座（" + _stoppedRows.Count + "件）を監視から外す" : "止まっている口座を監視から外す";

                        // Only MT windows that are not minimized are counted, so the button is
                        // disabled once all of them are minimized.
                        int visibleMt = 0;
                        foreach (MtWindow w in s.MtWins) if (!w.Minimized) visibleMt++;
                        _minimizeMt.IsEnabled = visibleMt > 0;
                        _minimizeMt.Opacity = visibleMt > 0 ? 1 : 0.45;
                        _minimizeMt.Content = visibleMt > 0 ? "表示中の MT4/5（" + visibleMt + "個）をすべて最小化" : "表示中の MT4/5 をすべて最小化";

                        // A send failure counts as an error only when Discord is configured,
                        // notifications are not paused and a failure text exists.
                        bool dErr = s.HasDiscord && !s.DiscordPaused && s.DiscordFail.Length > 0;
                        // The Discord part appears only when Discord is configured; the total sent
                        // and any pending queue count from the notifier are always appended.
                        _sysLine.Text = (s.HasDiscord ? (s.DiscordPaused ? "通知先: Discord（通知を止めています。Discord通知設定タブの一番上で再開）　　" : dErr ? "通知先: Discord に送れていません（" + s.DiscordFail + "）　　" : "通知先: Discord 設定済　　") : "") +
                                        "通知済み " + s.Notifications.Count + " 件" + (_mon.Notifier.PendingDiscord > 0 ? "　　Discord 送信待ち " + _mon.Notifier.PendingDiscord + " 件（間隔をあけて順に送ります）" : "");
                        // The line turns to the critical colour only while the error condition
                        // computed above holds.
                        _sysLine.Foreground = dErr ? LevelBrush["critical"] : InkBrush;
                        break;
                    }
                case TabItem t when t == _tabPairs:
                    {
                        // ---------- 対応表（マスターのポジションと、それをコピーしたスレーブのポジション） ----------
                        var pr = BuildPairRows(s);
                        // The summary is built from the same rows that may be bound below.
                        _pairTabSummary.Text = PairSummary(pr) + "　　左：マスターのポジション　右：それをコピーしたスレーブのポジション";
                        // The signature joins number, accounts, magic, symbols, lots, prices and
                        // state for every row, so the grid is rebound only when one of these
                        // fields changes.
                        var sig = new StringBuilder();
                        foreach (PairRow r in pr) sig.Append(r.No).Append('|').Append(r.MAccount).Append(r.MSymbol).Append(r.MLots).Append(r.MPrice)
                            .Append('|').Append(r.SAccount).Append(r.SMagic).Append(r.SSymbol).Append(r.SLots).Append(r.SPrice).Append('|').Append(r.State).Append(';');
                        string pairSig = sig.ToString();
                        if (pairSig != _pairSig)
                        {
                            _pairSig = pairSig;
                            // 中身が変わったときだけ立て直し、スクロール位置は保つ
                            ScrollViewer sv = FindScroll(_pairGrid);
                            // The scroll offset is read before rebinding and restored at Loaded
                            // priority, after the grid has regenerated its rows; at offset 0
                            // nothing is restored.
                            double off = sv == null ? 0 : sv.VerticalOffset;
                            _pairGrid.ItemsSource = pr;
                            if (sv != null && off > 0) _pairGrid.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() => sv.ScrollToVerticalOffset(off)));
                        }
                        break;
                    }
                case TabItem t when t == _tabCopyHistory:
                    {
                        // ---------- コピー履歴 ----------
                        ShowCopyHistory();
                        break;
                    }
                case TabItem t when t == _tabCompare:
                    {
                        // The compare tab loads its data once; later refreshes leave it alone.
                        if (!_cmpLoaded) LoadCompare();   // まだ読み込んでいないときだけ
                        break;
                    }
                case TabItem t when t == _tabEvents:
                    {
                        MonEvent top = s.Events.Count > 0 ? s.Events[0] : null;
                        // The event grid is rebound only when the event count changes or the first
                        // element is a different object, so a stable list keeps its selection.
                        if (s.Events.Count != _eventCount || !ReferenceEquals(top, _eventTop))
                        {
                            _eventCount = s.Events.Count;
                            _eventTop = top;
                            string f = _eventLevelFilter;
                            // With filter "all" the snapshot's list is bound directly; otherwise
                            // FindAll builds a new list of events whose level key equals the
                            // filter.
                            _eventGrid.ItemsSource = f == "all" ? s.Events : s.Events.FindAll(x => LevelKey(x.Level) == f);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Wraps the slave's own flag saying whether its positions carry the master ticket needed
        /// for matching.
        /// </summary>
        static bool Linkable(SlaveInfo i) { return i.Linkable; }

        /// <summary>
        /// Lots use two decimals, and the price uses up to five decimals with trailing zeros
        /// dropped, so 1.23400 becomes "1.234".
        /// </summary>
        static void FillMaster(PairRow r, ShmView x, ShmPosition q)
        {
            r.MAccount = x.Account; r.MSymbol = q.Symbol; r.MSide = q.SideJp;
            r.MLots = q.Volume.ToString("0.00"); r.MPrice = q.Price.ToString("0.#####");
        }
        static void FillSlave(PairRow r, SlaveInfo i, ShmPosition q)
        {
            r.SAccount = i.Login; r.SMagic = i.Magic;
            // With no slave position, only account and magic are filled, and the slave symbol,
            // side, lots and price stay unset.
            if (q == null) return;
            r.SSymbol = q.Symbol; r.SSide = q.SideJp;
            r.SLots = q.Volume.ToString("0.00"); r.SPrice = q.Price.ToString("0.#####");
        }

        /// <summary>対応表の行を作る。左下の一覧と同じ材料だけを使う（新しい取得をしない）。
        /// 対応の見分けは「スレーブ自身が持つマスターのチケット」＝EAの定義のままで、口座同士の数え合わせはしない。
        /// 古い版のスレーブEA（マスターのチケットを送らない版）は対応が分からないので、その旨を出す。</summary>
        static List<PairRow> BuildPairRows(Snapshot s)
        {
            // claimed collects the slave positions matched to a live master position, so the
            // second pass does not list them again.
            var rows = new List<PairRow>();
            var claimed = new HashSet<ShmPosition>();

            // ---------- マスターのポジションごとに、それをコピーしたスレーブ ----------
            int no = 0;
            foreach (ShmView mv in s.Shm)
            {
                // Masters in any state other than ok or stale get no rows in this pass.
                if (mv.State != "ok" && mv.State != "stale") continue;   // 動いているマスターだけ
                var slave = new List<SlaveInfo>();
                var closedBy = new Dictionary<SlaveInfo, Dictionary<string, SlaveState.SlaveCloseNote>>();
                var waitBy = new Dictionary<SlaveInfo, HashSet<string>>();
                // The slaves collected for this master are those whose info is read, whose EA is
                // not removed, and whose master account equals this master; their close notes and
                // waiting sets are kept by slave.
                foreach (SlaveView v in s.Slaves)
                    if (v.Info != null && !v.Info.Deinit && v.Info.MasterAccount == mv.Account)
                    {
                        slave.Add(v.Info);
                        closedBy[v.Info] = v.ClosedByMaster;
                        waitBy[v.Info] = v.WaitingMaster;
                    }

                foreach (ShmPosition p in mv.PosList)
                {
                    // Numbers count master positions, so every row for one master position shares
                    // a number. For example, positions A and B with two slaves give rows numbered
                    // 1, 1, 2, 2. The later orphan rows continue from the last number.
                    int current = ++no;   // 番号は1から

                    // 同じマスターのポジションの行を何度も作るので先に組む
                    PairRow newRow() { var r = new PairRow(); r.No = current.ToString(); FillMaster(r, mv, p); return r; }

                    // A pending order gets exactly one row with no arrow, and no slave is checked
                    // for it.
                    if (p.IsPending)  // 待機注文は対応を探さない
                    {
                        var r = newRow();
                        r.Arrow = ""; r.State = "待機注文";
                        r.Note = "指値・逆指値はスレーブのポジション一覧に含まれません";
                        rows.Add(r);
                        continue;
                    }
                    if (slave.Count == 0) { var r = newRow(); r.Arrow = ""; r.State = "スレーブなし"; rows.Add(r); continue; }

                    foreach (SlaveInfo i in slave)
                    {
                        // A slave without ticket linking gets one "unknown link" row per master
                        // position, with only its account and magic shown.
                        if (!Linkable(i)) { var r = newRow(); FillSlave(r, i, null); r.State = "対応不明"; rows.Add(r); continue; }

                        bool any = false;
                        // Every slave position whose master ticket equals this ticket gets its own
                        // row, so several copies of one master position appear as several rows.
                        foreach (ShmPosition q in i.Positions)
                            if (q.MasterTicket == p.Ticket)
                            {
                                any = true; claimed.Add(q);
                                var r = newRow(); FillSlave(r, i, q);
                                r.State = "コピー済み";
                                r.StateBrush = LevelBrush["ok"];
                                rows.Add(r);
                            }
                        // When nothing matched, a close note for this ticket takes precedence,
                        // then the waiting set, and otherwise a generic note listing the possible
                        // causes.
                        if (!any)
                        {
                            var r = newRow(); FillSlave(r, i, null);
                            r.State = "未コピーまたは決済済み"; r.StateBrush = WarnTextBrush;
                            SlaveState.SlaveCloseNote why;
                            // The slave columns are filled from the recorded close, using the open
                            // price, and the note shows the close reason, time, open and close
                            // prices, and the slave ticket.
                            if (closedBy.TryGetValue(i, out Dictionary<string, SlaveState.SlaveCloseNote> dd) && dd != null && dd.TryGetValue(p.Ticket, out why))
                            {
                                ShmClose c = why.Close;
                                r.SSymbol = c.Symbol; r.SSide = c.SideJp;
                                r.SLots = c.Lots.ToString("0.00"); r.SPrice = c.OpenPrice.ToString("0.#####");
                                r.StateBrush = MutedBrush;
                                r.Note = "決済済み（" + why.WhyJp + "）" + why.At.ToString("HH:mm:ss") + "　" + ShmReader.Px(c.OpenPrice) + "→" + ShmReader.Px(c.ClosePrice) + "　スレーブ #" + c.Ticket;
                            }
                            else if (waitBy.TryGetValue(i, out HashSet<string> ww) && ww != null && ww.Contains(p.Ticket))
                            {
                                r.State = "有利価格待ち"; r.StateBrush = MutedBrush;
                                r.Note = "有利価格を待っています（価格が届けばコピーします）";
                            }
                            else r.Note = "見送り（フィルター・証拠金・銘柄なし）・コピー処理中、またはスレーブ側で決済済み（手動決済など）";
                            rows.Add(r);
                        }
                    }
                }
            }

            // ---------- マスター側の一覧に出ないスレーブのポジション（対応表になし・マスター停止中など） ----------
            foreach (SlaveView v in s.Slaves)
            {
                // Second pass: each readable slave whose EA is not removed contributes the
                // positions that were not claimed above.
                SlaveInfo i = v.Info;
                if (i == null || i.Deinit) continue;   // 読めていない・EAが外されたスレーブは飛ばす
                ShmView mv = null;
                // The last master with a matching account wins, and mv stays null when no shared
                // memory for that master is seen.
                foreach (ShmView m in s.Shm) if (m.Account == i.MasterAccount) mv = m;
                bool linkable = Linkable(i);

                foreach (ShmPosition q in i.Positions)
                {
                    // Claimed positions were already shown beside their master position, so they
                    // are skipped here.
                    if (claimed.Contains(q)) continue;
                    var r = new PairRow();
                    // Orphan rows each get their own number, continuing after the master rows.
                    r.No = (++no).ToString();
                    r.Arrow = "→"; r.StateBrush = MutedBrush;
                    FillSlave(r, i, q);
                    // Order of checks: no linking, then master not monitored, then master stopped,
                    // then master ticket "0" (not in the EA's table), and otherwise the master
                    // ticket no longer exists.
                    if (!linkable) r.State = "対応不明";
                    else if (mv == null) { r.State = "マスター未監視"; r.Note = "マスター " + i.MasterAccount + " の共有メモリが見えません"; }
                    else if (!(mv.State == "ok" || mv.State == "stale")) { r.State = "マスター停止中"; r.StateBrush = WarnTextBrush; }
                    else if (q.MasterTicket == "0") { r.State = "対応表になし"; r.Note = "EAの対応表に載っていないポジション（手動発注など）"; }
                    else { r.State = "マスターは決済済み"; r.StateBrush = LevelBrush["critical"];
                        r.Note = "マスターのチケット " + q.MasterTicket + " はもうありません。決済のコピー漏れか、決済処理中"; }
                    rows.Add(r);
                }
            }

            return rows;
        }

        // ---------- 初めて開いたときの説明 ----------
        void UpdateIntro(Snapshot s)
        {
            // Once dismissed in the config, the intro stays collapsed and none of the checks below
            // run.
            if (_mon.Config.ui_intro_dismissed) { _intro.Visibility = Visibility.Collapsed; return; }
            bool foundEA = s.Shm.Count > 0 || s.Slaves.Count > 0;
            bool hasNotify = s.HasDiscord;
            bool sentOk = false;
            // The test step counts as done only if some notification titled as a test send has a
            // result that ResultJp maps to state 1.
            foreach (NotifyRecord n in s.Notifications)
                if (n.Title != null && n.Title.StartsWith("テスト送信"))
                {
                    int f;
                    Notifier.ResultJp(n.Result, out f);
                    if (f == 1) { sentOk = true; break; }
                }

            // すべて済んでいたら一度だけ設定を保存して片づける
            if (foundEA && hasNotify && sentOk)
            {
                // _introDone ensures the dismissal is saved only once per window instance, even
                // though this runs on every refresh.
                if (!_introDone)
                {
                    _introDone = true;
                    _mon.SaveUiConfig(c => c.ui_intro_dismissed = true);
                }
                _intro.Visibility = Visibility.Collapsed;
                return;
            }

            // When not every step is done, the panel is shown and each step line shows a check
            // mark or an empty circle with its own guidance.
            _intro.Visibility = Visibility.Visible;
            _introStep1.Text = foundEA
                ? "✓ ① MT4/5 で EA を動かす　… マスター " + s.Shm.Count + "・スレーブ " + s.Slaves.Count + " を見つけました"
                : "○ ① MT4/5 で EA を動かす　… まだ見つかりません。この監視ツールと同じ Windows ユーザーで MT4/5 を起動し、EA をチャートに乗せてください（数秒で自動的に見つかります）";
            _introStep1.Foreground = foundEA ? LevelBrush["ok"] : InkBrush;
            _introStep2.Text = hasNotify
                ? "✓ ② 通知先を決める　… Discord 設定済み"
                : "○ ② 通知先を決める（任意）　… 異常を Discord で受け取りたいときは設定してください。設定しなくても画面では見られます";
            _introStep2.Foreground = hasNotify ? LevelBrush["ok"] : InkBrush;
            // The link to settings appears only while Discord is not configured.
            _introToSettings.Visibility = hasNotify ? Visibility.Collapsed : Visibility.Visible;

            int state;
            string result = TestResultNow(out state);
            _introStep3.Text = sentOk
                ? "✓ ③ テスト送信　… 済み"
                : result != null
                    ? "○ ③ テスト送信　… " + result
                    : "○ ③ テスト送信　… 通知先を決めたら、届くことを確かめてください";
            // Step 3 is green when sent OK, red when the last test result has state 2, and ink
            // otherwise.
            _introStep3.Foreground = sentOk ? LevelBrush["ok"] : state == 2 ? LevelBrush["critical"] : InkBrush;
            // The test button is offered only when Discord is configured and no successful test
            // has been found.
            _introTest.Visibility = s.HasDiscord && !sentOk ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>最後のテスト送信の結果を 1 行にする（state: 0 まだ／1 成功・キューに積んだ／2 失敗・接続できていない）。</summary>
        string TestResultNow(out int state)
        {
            // State stays 0 and null is returned when no test has been recorded yet.
            state = 0;
            MonEvent e = _lastTest;
            if (e == null) return null;
            string jp = Notifier.ResultJp(e.NotifyText, out state);
            // The time of the test is prefixed only for states 1 and 2; state 0 shows the text
            // alone.
            return state == 0 ? jp : e.At.ToString("HH:mm:ss") + " " + jp;
        }

        /// <summary>上部バーのテスト結果欄を立て直す。初めの説明が消えている場面でも読めるように上部にも出す。</summary>
        void ShowTestResult()
        {
            // _testResult is null when this runs before the window has been built.
            if (_testResult == null) return;   // 画面を作る途中の呼び出しから
            int state;
            string text = TestResultNow(out state);
            _testResult.Text = text ?? "";
            // State 2 is shown red, state 1 green, and anything else muted.
            _testResult.Foreground = state == 2 ? LevelBrush["critical"] : state == 1 ? LevelBrush["ok"] : MutedBrush;
        }

        // ---------- スレーブの表示名 ----------
        static string SlaveIdOf(SlaveView v)
        {
            // Read info is preferred, but only when it carries a non-empty login.
            if (v.Info != null && v.Info.Login.Length > 0) return "口座 " + v.Info.Login + " magic " + v.Info.Magic;
            string name = v.Name ?? "";   // まだ SlaveInfo が読めていないときは名前から組む
            // The prefix is removed with an ordinal comparison, and each '_' then becomes " magic
            // ", so "12345_7" reads as account 12345 magic 7.
            if (name.StartsWith(ShmDiscovery.SlavePrefix, StringComparison.Ordinal)) name = name.Substring(ShmDiscovery.SlavePrefix.Length);
            return "口座 " + name.Replace("_", " magic ");
        }

        /// <summary>異常を1行の要約にする。異常がなければ空。</summary>
        static string AbnormalSummary(Snapshot s)
        {
            var list = new List<string>();
            foreach (ShmView v in s.Shm)
            {
                // Acknowledged masters and those in ok or unknown state are left out; stale is
                // reported as no response, and every other state as stopped.
                if (v.Acked) continue;
                if (v.State == "ok" || v.State == "unknown") continue;
                list.Add("マスター（口座 " + v.Account + "）：" + (v.State == "stale" ? "応答なし" : "停止"));
            }
            foreach (SlaveView v in s.Slaves)
            {
                // Only unacknowledged slaves at warn or critical level are listed, using the same
                // level names as the status grid.
                if (v.Acked || (v.Level != "warn" && v.Level != "critical")) continue;
                list.Add("スレーブ（" + SlaveIdOf(v) + "）：" + v.StateJp);
            }
            if (s.Pc != null && s.Pc.CpuHigh && !s.Pc.CpuAcked) list.Add(string.Format("PC の CPU：直近 {0} 分の平均 {1:0}%", s.Pc.CpuMinutes, s.Pc.CpuAvg));
            if (s.Pc != null && s.Pc.MemHigh && !s.Pc.MemAcked) list.Add(string.Format("PC のメモリ：直近 {0} 分の平均 {1:0}%", s.Pc.MemMinutes, s.Pc.MemAvg));
            if (list.Count == 0) return "";
            // Only the first item is named and the rest are counted; three items give the first
            // one followed by "ほか 2 件".
            return list[0] + (list.Count > 1 ? "　ほか " + (list.Count - 1) + " 件" : "");
        }

        // ---------- 表示サイズ（動かしたときだけ保存） ----------
        void SetFontScale(double scale)
        {
            // Rounded to one decimal, then clamped to 0.8–1.6; for example, 0.74 rounds to 0.7 and
            // is raised to 0.8.
            scale = Math.Round(scale, 1);
            if (scale < 0.8) scale = 0.8;
            if (scale > 1.6) scale = 1.6;
            _fontScale = scale;
            var root = Content as FrameworkElement;
            // A scale of 1.0, within 0.001, removes the transform instead of applying an identity
            // scale.
            if (root != null) root.LayoutTransform = Math.Abs(scale - 1.0) < 0.001 ? null : new ScaleTransform(scale, scale);
            // The label shows the percentage, so a scale of 1.2 reads "120%".
            _fontLabel.Text = ((int)Math.Round(scale * 100)) + "%";
            // Each call saves the scale to the config.
            _mon.SaveUiConfig(c => c.ui_font_scale = scale);
        }

        // ---------- 前に開いていたタブと、前に置いていたウィンドウの位置・大きさに戻す ----------
        void RestoreUiPrefs()
        {
            AppConfig c = _mon.Config;
            // The saved scale is applied as it is, and a transform is set only when it differs
            // from 1.0.
            _fontScale = c.ui_font_scale;
            var root = Content as FrameworkElement;
            if (root != null && Math.Abs(_fontScale - 1.0) >= 0.001) root.LayoutTransform = new ScaleTransform(_fontScale, _fontScale);
            _fontLabel.Text = ((int)Math.Round(_fontScale * 100)) + "%";

            // タブ：コピー履歴とコピー比較には戻さない
            if (_tabs != null && c.ui_tab >= 0 && c.ui_tab < _tabs.Items.Count)
            {
                var it = _tabs.Items[c.ui_tab];
                if (it != _tabCopyHistory && it != _tabCompare) _tabs.SelectedIndex = c.ui_tab;
            }

            // ウィンドウ：左,上,幅,高さ,最大化
            string[] p = (c.ui_window ?? "").Split(',');
            double x, y, w, h;
            // At least four numbers must parse, and the width and height must meet the window's
            // minimum size.
            if (p.Length >= 4
                && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out w)
                && double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out h)
                && w >= MinWidth && h >= MinHeight)
            {
                // いまの画面の範囲に収まるときだけ戻す
                double vx = SystemParameters.VirtualScreenLeft, vy = SystemParameters.VirtualScreenTop;
                double vw = SystemParameters.VirtualScreenWidth, vh = SystemParameters.VirtualScreenHeight;
                // The window is restored only if at least 50 px of it falls inside the virtual
                // screen horizontally and its top lies between 10 px above the screen and 50 px
                // above its bottom. For example, on a 0–1920 screen a left of 1900 fails.
                if (x + w > vx + 50 && x < vx + vw - 50 && y >= vy - 10 && y < vy + vh - 50)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = x; Top = y; Width = w; Height = h;
                    // A fifth field equal to "1" maximizes the window after the normal bounds are
                    // set, so those bounds remain the restore size.
                    if (p.Length >= 5 && p[4] == "1") WindowState = WindowState.Maximized;
                }
            }
        }
    }
}
