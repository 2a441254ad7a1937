/*
 * Follows one slave's shared-memory status and turns changes in it into MonEvents. Sample parses
 * the text and files the slave as unreadable, stopped, stale or fresh. Only fresh samples reach
 * Watch, which reports state codes, mapping, errors, losses, skips, waits, opens and closes, then
 * ends in CheckBehind, which compares the slave's positions with MasterOpen. Sample, View and Ack
 * share the fields under one lock. SlaveTarget reports registered slaves whose status cannot be
 * found. MasterPriceBook keeps master prices by account and ticket, which Compare reads to price
 * each slave fill against its master.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CopyTradeMonitor
{
    /// <summary>
    /// スレーブ 1 つ（CopyTradeState_{login}_{magic}）の稼働状況を追い、出来事にする。
    /// </summary>
    public class SlaveState
    {
        /// <summary>スレーブが自分の決まり（SL/TP・バーチャル決済）で決済したコピー。</summary>
        public class SlaveCloseNote
        {
            /// <summary>
            /// The slave's own close record; At is the monitor's clock when the close was first
            /// listed, not the close time.
            /// </summary>
            public ShmClose Close;
            public string WhyJp;
            public DateTime At;
        }

        /// <summary>本日の、マスターとの価格差（pips・スレーブ有利を＋）。本日のまとめに出す。</summary>
        public class DayDiffs
        {
            /// <summary>
            /// The day the sums belong to; Roll clears them once DateTime.Today moves on.
            /// </summary>
            private DateTime _day = DateTime.Today;
            private int _openN, _closeN;
            private double _openSum, _closeSum;

            public void Add(bool close, double pips)
            {
                // Rolling first keeps a new day's value out of the previous day's totals.
                Roll();
                if (close) { _closeN++; _closeSum += pips; }
                else { _openN++; _openSum += pips; }
            }

            /// <summary>
            /// Averages each side; opens at +1.0 and -0.4 pips give 0.6 / 2 = "+0.3 pips（2 件）".
            /// Returns an empty string when neither side has entries.
            /// </summary>
            public string Text()
            {
                Roll();
                var parts = new List<string>();
                if (_openN > 0) parts.Add("建値 平均 " + Pips(_openSum / _openN) + " pips（" + _openN + " 件）");
                if (_closeN > 0) parts.Add("決済 平均 " + Pips(_closeSum / _closeN) + " pips（" + _closeN + " 件）");
                return parts.Count == 0 ? "" : "マスターとの価格差（スレーブ有利が＋）: " + string.Join("／", parts.ToArray());
            }

            private void Roll()
            {
                // Called from both Add and Text, so yesterday's sums are dropped even when nothing
                // is added today.
                if (_day == DateTime.Today) return;
                _day = DateTime.Today;
                _openN = _closeN = 0;
                _openSum = _closeSum = 0;
            }
        }

        public readonly string Name;
        public readonly ShmReader Reader;
        public string State = "unknown";        // unknown / ok / stale / deinit
        /// <summary>
        /// -1 until a lag has been measured.
        /// </summary>
        public long Lag = -1;
        public SlaveInfo Info;

        /// <summary>
        /// A lag of this many seconds or more counts as stale (one more on MT4); StaleHold is how
        /// long stale must last before it is reported.
        /// </summary>
        public int StaleSeconds = 3;
        public int StaleHold = 5;
        public int BehindSeconds = 30;
        public bool WarnBehind = true;
        public bool WarnOutOfHours;
        public bool NotifyTrades = true;
        public double LossAlert;
        /// <summary>
        /// Default hooks: no nickname, one slave per account, no master changes; the owner may
        /// replace them.
        /// </summary>
        public Func<string, string> NickOf = a => "";
        public Func<string, int> SlavesOnAccount = a => 1;
        public Func<string, DateTime, DateTime, int> MasterChanges = (a, from, to) => 0;
        /// <summary>
        /// While this is null, CheckBehind does nothing and the close notes below are never pruned.
        /// </summary>
        public HashSet<string> MasterOpen;      // マスターの開いているチケット（分からなければ null）
        public MasterPriceBook Prices;
        public Dictionary<string, double> PipOverrides;
        public readonly DayDiffs TodayDiffs = new DayDiffs();

        private readonly object _lock = new object();
        /// <summary>
        /// Derived from the EA's own timestamp minus the lag, so it marks when the EA wrote, not
        /// when it was read.
        /// </summary>
        private DateTime? _lastSeen;            // EA が最後に書いた時刻（こちらの時計）
        private DateTime? _staleSince;
        private string _alerted;                // stale / deinit / null
        /// <summary>
        /// False until the first fresh sample has gone through Watch; that first pass only records
        /// what exists, so old skips, positions and closes are not reported as new.
        /// </summary>
        private bool _primed;
        /// <summary>
        /// Starts at 0 (normal), so a slave whose first fresh sample already has a nonzero code
        /// raises its state event.
        /// </summary>
        private int _lastCode;
        private bool _lastMap;
        private int _lastErrors;
        private DateTime _lossDay = DateTime.MinValue;
        private HashSet<string> _knownPos = new HashSet<string>();
        private HashSet<string> _seenClose = new HashSet<string>();
        private HashSet<string> _seenSkip = new HashSet<string>();
        private HashSet<string> _seenWait = new HashSet<string>();
        /// <summary>
        /// Keyed by master ticket: copies the slave closed by its own SL/TP/virtual rule, which
        /// excuses a master position from "not copied".
        /// </summary>
        private readonly Dictionary<string, SlaveCloseNote> _closedByMaster = new Dictionary<string, SlaveCloseNote>();
        /// <summary>
        /// Keyed by master ticket: copies closed manually or by stop-out; these are still reported
        /// as gaps, with the reason.
        /// </summary>
        private readonly Dictionary<string, string> _closedBySlave = new Dictionary<string, string>();
        /// <summary>
        /// Null until CheckBehind first runs; then it holds the gaps present from the start.
        /// </summary>
        private HashSet<string> _before;        // 監視を始めたときからあった食い違い
        /// <summary>
        /// Issue key → the time it was first seen, for the BehindSeconds timer.
        /// </summary>
        private readonly Dictionary<string, DateTime> _behindSince = new Dictionary<string, DateTime>();
        private bool _behindAlerted;
        private string _ackKey;

        public SlaveState(string shmName)
        {
            Name = shmName;
            Reader = new ShmReader(shmName);
        }

        /// <summary>
        /// Sums the counts whose time lies in [from, to].
        /// </summary>
        public static int CountChanges(List<KeyValuePair<DateTime, int>> l, DateTime from, DateTime to)
        {
            // Both ends are inclusive: entries at 10:00 and 10:05 both count for from 10:00 to
            // 10:05.
            int n = 0;
            foreach (var kv in l)
                if (kv.Key >= from && kv.Key <= to) n += kv.Value;
            return n;
        }

        private string Id
        {
            // Drops the slave prefix, leaving the "login_magic" part of the name.
            get { return Name.StartsWith(ShmDiscovery.SlavePrefix, StringComparison.Ordinal) ? Name.Substring(ShmDiscovery.SlavePrefix.Length) : Name; }
        }

        // 文面で使う名前：ニックネーム、無ければ口座番号（同じ口座にスレーブが複数あれば magic も）。
        private string Who(SlaveInfo i)
        {
            // Before a login is known, the name's "login_magic" is shown as "口座 login magic
            // magic".
            if (i == null || i.Login.Length == 0) return "口座 " + Id.Replace("_", " magic ");
            string nick = (NickOf(i.Login) ?? "").Trim();
            string who = nick.Length > 0 ? nick : "口座 " + i.Login;
            // Magic is added only when the account runs more than one slave, so the names stay
            // distinct.
            return SlavesOnAccount(i.Login) > 1 ? who + " magic " + i.Magic : who;
        }

        /// <summary>text は共有メモリの中身（読めなかったときは null）。</summary>
        public List<MonEvent> Sample(string text)
        {
            // One clock read serves as ReadAt and as the base for _lastSeen and stale timing.
            DateTime now = DateTime.Now;
            // A negative time means the text could not be read, so no info is built.
            long t = ShmReader.ParseTime(text);
            var info = t < 0 ? null : SlaveInfo.Parse(text, now);
            // The stop write may hold only the mark: the last known Info is kept, marked stopped,
            // so the slave keeps its login and magic.
            if (info != null && info.Deinit && Info != null) { info = Info; info.Deinit = true; }
            // The name asks the monitor, which takes its own lock around View and Ack: so it is
            // worked out before this lock is taken.
            string who = Who(info ?? Info);
            lock (_lock)
            {
                var events = new List<MonEvent>();
                // When nothing has ever been read, nothing is reported and State stays as it was.
                if (info == null)
                {
                    // Nothing readable: the last write only grows older.
                    if (_lastSeen.HasValue) Stale(events, now, (long)(now - _lastSeen.Value).TotalSeconds, who);
                    return events;
                }
                // A stop is reported once; the stale timer is cleared so the stop is not later
                // also reported as stale.
                if (info.Deinit)
                {
                    Info = info;
                    // Measured from the last normal write, so the view shows how long ago the EA
                    // last ran.
                    Lag = _lastSeen.HasValue ? (long)(now - _lastSeen.Value).TotalSeconds : -1;
                    _staleSince = null;
                    State = "deinit";
                    if (_alerted != "deinit")
                    {
                        _alerted = "deinit";
                        events.Add(MonEvent.Make(Level.Warn, "slave-deinit-" + Id, "スレーブEAが停止（" + who + "）",
                            "スレーブEAが終了信号を書いて止まりました。EA がチャートから外されたか、MT4/5 が終了しています。"));
                    }
                    return events;
                }
                // The EA's write time against the local MQL clock, both in seconds.
                long lag = ShmReader.NowMqlLocal() - t;
                // A lag of 2 puts the write 2 s before now; a negative lag is clamped to 0 so
                // _lastSeen never lies ahead of now.
                _lastSeen = now.AddSeconds(-Math.Max(0, lag));
                Info = info;
                // MT4 gets one extra second, as for the master.
                if (lag < 0 || lag >= StaleSeconds + (info.Platform == "MT4" ? 1 : 0))
                {
                    Stale(events, now, lag, who);
                    return events;
                }
                // Only a fresh write clears the stale timer and sends one recovery event for
                // whichever alert was active.
                Lag = lag;
                _staleSince = null;
                if (_alerted != null)
                {
                    events.Add(MonEvent.Make(Level.Ok, "slave-recover-" + Id, "回復（スレーブ " + who + "）",
                        (_alerted == "deinit" ? "スレーブEA停止" : "応答なし") + " から回復しました。スレーブEAの更新が再開しています。"));
                    _alerted = null;
                }
                State = "ok";
                // Only fresh samples are compared against the previous ones, so a stopped or stale
                // slave raises no trade events.
                Watch(info, now, who, events);
                _primed = true;
                return events;
            }
        }

        /// <summary>
        /// Records the lag and starts the timer at the first stale sample; with StaleHold 5, a
        /// slave stale from 10:00:00 is reported at the first sample at or after 10:00:05, once.
        /// While the timer runs, an "ok" State stays "ok"; only "unknown" becomes "stale" at once,
        /// without an alert.
        /// </summary>
        private void Stale(List<MonEvent> events, DateTime now, long lag, string who)
        {
            Lag = lag;
            if (!_staleSince.HasValue) _staleSince = now;
            if ((now - _staleSince.Value).TotalSeconds >= StaleHold && _alerted != "stale" && State != "deinit")
            {
                State = "stale";
                _alerted = "stale";
                events.Add(MonEvent.Make(Level.Warn, "slave-stale-" + Id, "スレーブ応答なし（" + who + "）",
                    string.Format("スレーブEAの更新が {0} 秒止まっています。スレーブの MT4/5 が固まっているか、混んでいる可能性があります。", lag)));
            }
            else if (State == "unknown") State = "stale";
        }

        // 動いているスレーブの中身の変化を出来事にする
        private void Watch(SlaveInfo i, DateTime now, string who, List<MonEvent> events)
        {
            // Reacts only to a change of code. Code 8 (out of hours) is only Info, and a return to
            // 0 from 8 raises no recovery event.
            if (i.Code != _lastCode)
            {
                if (i.Code == 8)
                    events.Add(MonEvent.Make(Level.Info, "slave-hours-" + Id, "スレーブ稼働時間外（" + who + "）", StateJpOf(i)));
                else if (i.Code != 0)
                    events.Add(MonEvent.Make(CodeLevel(i.Code) == "critical" ? Level.Critical : Level.Warn, "slave-state-" + Id + "-" + i.Code,
                        "スレーブ: " + StateJpOf(i) + "（" + who + "）", "スレーブEAの状態: " + StateJpOf(i)));
                else if (_lastCode != 8)
                    events.Add(MonEvent.Make(Level.Ok, "slave-recover-" + Id, "回復（スレーブ " + who + "）", "スレーブEAの状態が正常に戻りました。"));
                _lastCode = i.Code;
            }
            // Edge-triggered: one warning when the mapping file becomes unreadable and one
            // recovery when it is readable again.
            if (i.MapUnreadable != _lastMap)
            {
                events.Add(i.MapUnreadable
                    ? MonEvent.Make(Level.Warn, "slave-mapread-" + Id, "スレーブの対応表を読めません（" + who + "）", "スレーブEAが対応表のファイルを読めなくなりました。")
                    : MonEvent.Make(Level.Ok, "slave-recover-" + Id, "回復（スレーブ " + who + "）", "スレーブEAが対応表を読めるようになりました。"));
                _lastMap = i.MapUnreadable;
            }
            // Warns only when today's error count has grown; a drop, as at the start of a day,
            // raises nothing but still resets the baseline.
            if (_primed && i.CntError > _lastErrors)
                events.Add(MonEvent.Make(Level.Warn, "slave-error-" + Id, "スレーブの注文エラー（" + who + "）",
                    "本日のエラー " + i.CntError + " 件" + (i.LastError.Length > 0 ? "。最後のエラー: " + i.LastError : "")));
            _lastErrors = i.CntError;
            // Once per day: with LossAlert 10000, realized -6000 plus floating -4500 = -10500 ≤
            // -10000 raises the warning.
            if (LossAlert > 0 && i.Realized + i.Floating <= -LossAlert && _lossDay != now.Date)
            {
                _lossDay = now.Date;
                events.Add(MonEvent.Make(Level.Warn, "slave-loss-" + Id, "スレーブの損失（" + who + "）",
                    string.Format("本日の損益が {0:#,0} です（しきい値 -{1:#,0}）。", i.Realized + i.Floating, LossAlert)));
            }

            // A skip is reported once; the set is rebuilt from each sample, so a ticket that
            // leaves the list and returns is reported again.
            foreach (var kv in i.Skips)
                if (_primed && !_seenSkip.Contains(kv.Key))
                    events.Add(MonEvent.Make(Level.Info, "slave-skip-" + Id + "-" + kv.Key, "コピー見送り（" + who + "）",
                        "マスター " + i.MasterAccount + " のチケット " + kv.Key + " をコピーしませんでした: " + kv.Value));
            _seenSkip = new HashSet<string>(i.Skips.Keys);
            foreach (var m in i.Waiting)
                if (_primed && !_seenWait.Contains(m))
                    events.Add(MonEvent.Make(Level.Info, "slave-wait-" + Id + "-" + m, "有利価格待ち（" + who + "）",
                        "マスター " + i.MasterAccount + " のチケット " + m + " のコピーは、有利な価格を待っています。"));
            _seenWait = new HashSet<string>(i.Waiting);

            // Every listed ticket goes into the new known set, including ones that raise no event.
            var open = new HashSet<string>();
            foreach (var p in i.Positions)
            {
                open.Add(p.Ticket);
                // Announces only after priming, for a ticket not seen before and no older than
                // FreshSeconds, so positions found after a restart are not shown as new fills.
                if (!_primed || _knownPos.Contains(p.Ticket) || p.AgeSeconds > ShmState.FreshSeconds) continue;
                var ev = MonEvent.Make(Level.Info, "sopen-" + Id + "-" + p.Ticket,
                    MonEvent.Role("スレーブ", NickOf(i.Login)) + p.SideJp + " " + p.Symbol + " " + ShmReader.Px(p.Price) + " ロット" + p.Volume.ToString("0.##"),
                    "口座 " + i.Login + "／チケット " + p.Ticket + "／マスターのチケット " + p.MasterTicket);
                ev.Pos = new PosInfo { Who = who, Side = p.Type, Symbol = p.Symbol, Lots = p.Volume, Price = p.Price,
                                       Compare = Compare(i, p.MasterTicket, p.Symbol, p.Type, p.Price, false) };
                // With NotifyTrades off the event still exists, only marked silent.
                ev.Silent = !NotifyTrades;
                events.Add(ev);
            }
            _knownPos = open;

            var seen = new HashSet<string>();
            // CloseWhy is read by the same index because both lists come from the same SCL
            // records; a missing reason becomes empty.
            for (int k = 0; k < i.Closes.Count; k++)
            {
                var c = i.Closes[k];
                string why = k < i.CloseWhy.Count ? i.CloseWhy[k] : "";
                // Every listed close goes into the new seen set, so a close dropped from the list
                // is forgotten and not held forever.
                seen.Add(c.EventKey);
                // The reason is recorded even before priming, so gap checks know about closes that
                // came before monitoring began.
                if (_seenClose.Contains(c.EventKey)) continue;
                // Closes by the slave's own rules are not a copy left behind; a manual close or a stop-out is.
                if (why == "sl" || why == "tp" || why == "virtual")
                    _closedByMaster[c.RefTicket] = new SlaveCloseNote { Close = c, WhyJp = WhyJp(why), At = now };
                else if (why == "manual" || why == "stopout")
                    _closedBySlave[c.RefTicket] = WhyJp(why);
                if (!_primed) continue;
                // The ticket is still open, so this close took only part of it.
                bool partial = open.Contains(c.Ticket);
                var ev = MonEvent.Make(Level.Info, "sclose-" + Id + "-" + c.EventKey,
                    MonEvent.Role("スレーブ", NickOf(i.Login)) + c.SideJp + (partial ? "一部決済 " : "決済 ") + c.Symbol + " " + ShmReader.Px(c.OpenPrice) + "→" + ShmReader.Px(c.ClosePrice) + " ロット" + c.Lots.ToString("0.##") + c.MoneyText(i.Currency),
                    "口座 " + i.Login + "／チケット " + c.Ticket + (why.Length > 0 ? "／" + WhyJp(why) : ""));
                ev.Pos = new PosInfo { Close = true, Partial = partial, Who = who, Side = c.Side, Symbol = c.Symbol, Lots = c.Lots,
                                       Price = c.OpenPrice, ClosePrice = c.ClosePrice, Money = c.MoneyShort(i.Currency),
                                       Compare = Compare(i, c.RefTicket, c.Symbol, c.Side, c.ClosePrice, true) };
                ev.Silent = !NotifyTrades;
                events.Add(ev);
            }
            _seenClose = seen;
            // A note is needed only while its master ticket is still open; once the master has
            // closed it, the note is dropped.
            if (MasterOpen != null)
            {
                foreach (var m in new List<string>(_closedByMaster.Keys)) if (!MasterOpen.Contains(m)) _closedByMaster.Remove(m);
                foreach (var m in new List<string>(_closedBySlave.Keys)) if (!MasterOpen.Contains(m)) _closedBySlave.Remove(m);
            }
            // Runs after the close notes are updated, so this sample's closes already excuse their
            // master tickets.
            CheckBehind(i, now, who, events);
        }

        // マスターとの価格差の一文（マスターの価格が分からなければ空）。本日の差にも足す
        private string Compare(SlaveInfo i, string masterTicket, string symbol, string side, double price, bool close)
        {
            double m;
            // "0" means the EA has no master ticket for this copy; without a master price there is
            // nothing to compare.
            if (Prices == null || string.IsNullOrEmpty(masterTicket) || masterTicket == "0" || price <= 0) return "";
            // Opens compare with the master's open price, closes with its lot-weighted close
            // price.
            if (!(close ? Prices.TryClose(i.MasterAccount, masterTicket, out m) : Prices.TryOpen(i.MasterAccount, masterTicket, out m))) return "";
            // The slave's favour is +: a buy that opens lower or closes higher than the master.
            double diff = (price - m) * (side == "BUY" ? 1 : -1) * (close ? 1 : -1);
            double pips = diff / LogCompare.PipSize(symbol, PipOverrides);
            // Each call that finds a master price also adds to today's totals.
            TodayDiffs.Add(close, pips);
            return "マスター比 " + Pips(pips) + " pips（マスター " + ShmReader.Px(m) + "）";
        }

        private static string Pips(double v)
        {
            // Always carries a sign and one decimal: 2 gives "+2.0", zero gives "0.0".
            return v.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture);
        }

        // マスターにあってコピーされていないもの、マスターが決済したのに残っているコピーを、BehindSeconds を超えたら知らせる
        private void CheckBehind(SlaveInfo i, DateTime now, string who, List<MonEvent> events)
        {
            // Skipped, with all timers reset, unless the EA sends master tickets, lists every
            // position and reports code 0, so an incomplete or paused slave is never called
            // behind.
            if (!WarnBehind || MasterOpen == null || !i.Linkable || !i.PositionsComplete || i.Code != 0)
            {
                _behindSince.Clear();
                return;
            }
            // Keys are "o"+slave ticket for a copy whose master has closed and "u"+master ticket
            // for a master position with no copy.
            var issues = new Dictionary<string, string>();
            var copied = new HashSet<string>();
            foreach (var p in i.Positions)
            {
                copied.Add(p.MasterTicket);
                if (p.MasterTicket.Length > 0 && p.MasterTicket != "0" && !MasterOpen.Contains(p.MasterTicket))
                    issues["o" + p.Ticket] = "スレーブ #" + p.Ticket + "：マスター #" + p.MasterTicket + " は決済済み";
            }
            foreach (var m in MasterOpen)
            {
                // A master ticket is excused when it has a copy, is skipped, is waiting for a
                // price, or its copy closed by the slave's own rule.
                if (copied.Contains(m) || i.Skips.ContainsKey(m) || i.Waiting.Contains(m) || _closedByMaster.ContainsKey(m)) continue;
                string why;
                issues["u" + m] = "マスター #" + m + (_closedBySlave.TryGetValue(m, out why) ? "：スレーブ側で先に決済（" + why + "）" : "：未コピー");
            }
            // What differs at the first look was there before monitoring began and is left out while it lasts.
            if (_before == null) _before = new HashSet<string>(issues.Keys);
            // A gap from the start leaves the set once it clears; if it returns later it is timed
            // like any other.
            _before.IntersectWith(issues.Keys);
            foreach (var k in _before) issues.Remove(k);

            // Timers of resolved issues are dropped, so a gap that comes back starts again at
            // zero.
            foreach (var k in new List<string>(_behindSince.Keys)) if (!issues.ContainsKey(k)) _behindSince.Remove(k);
            var late = new List<string>();
            // The earliest start among the late issues sets the window in which master changes are
            // counted.
            DateTime oldest = now;
            foreach (var kv in issues)
            {
                DateTime since;
                if (!_behindSince.TryGetValue(kv.Key, out since)) _behindSince[kv.Key] = since = now;
                // Strictly more than BehindSeconds: with 30, an issue first seen at 10:00:00 is
                // late from just after 10:00:30.
                if ((now - since).TotalSeconds > BehindSeconds) { late.Add(kv.Value); if (since < oldest) oldest = since; }
            }
            // One warning per episode; the recovery comes only once no issues are left, not
            // counting ones from the start.
            if (late.Count > 0 && !_behindAlerted)
            {
                _behindAlerted = true;
                // Master orders and closes in the window, added to the text as a sign the master
                // was busy.
                int busy = MasterChanges(i.MasterAccount, oldest, now);
                events.Add(MonEvent.Make(Level.Warn, "slave-behind-" + Id, "コピー遅れ（" + who + "）",
                    "マスター " + i.MasterAccount + " とポジションが " + BehindSeconds + " 秒以上食い違っています。\n" + string.Join("\n", late.ToArray())
                    + (busy > 0 ? "\nこの間にマスターの注文・決済が " + busy + " 件ありました（マスターが混んでいた可能性があります）。" : "")));
            }
            else if (issues.Count == 0 && _behindAlerted)
            {
                _behindAlerted = false;
                events.Add(MonEvent.Make(Level.Ok, "slave-recover-" + Id, "回復（スレーブ " + who + "）", "マスターとのポジションの食い違いがなくなりました。"));
            }
        }

        /// <summary>
        /// An unknown reason is shown as the EA wrote it.
        /// </summary>
        private static string WhyJp(string why)
        {
            switch (why)
            {
                case "master": return "マスターの決済をコピー";
                case "sl": return "スレーブの SL";
                case "tp": return "スレーブの TP";
                case "virtual": return "バーチャル決済";
                case "manual": return "手動決済";
                case "stopout": return "ロスカット";
                default: return why;
            }
        }

        private static string CodeLevel(int code)
        {
            // Codes 1, 3, 6 and 7 are critical; every other nonzero code is a warning.
            return code == 1 || code == 3 || code == 6 || code == 7 ? "critical" : "warn";
        }

        private static string StateJpOf(SlaveInfo i)
        {
            // The EA's own state text wins over the built-in wording for the code.
            if (i.StateText.Length > 0) return i.StateText;
            switch (i.Code)
            {
                case 1: return "マスターが見つからない";
                case 2: return "マスター応答なし";
                case 3: return "自動売買がオフ";
                case 4: return "許容損失に到達";
                case 5: return "目標利益に到達";
                case 6: return "パラメータの誤り";
                case 7: return "フィルポリシーの誤り";
                case 8: return "稼働時間外";
                default: return "正常";
            }
        }

        // 画面の色と状態の文言
        private void Judge(out string level, out string jp)
        {
            // Order of precedence: not ok, then unreadable mapping, then state code, then copy
            // lag; a stopped or stale slave hides all the others.
            var i = Info;
            if (State != "ok" || i == null) { level = SlaveView.LevelOf(State); jp = SlaveView.StateJpOf(State); return; }
            if (i.MapUnreadable) { level = "warn"; jp = "対応表を読めません"; return; }
            if (i.Code != 0)
            {
                // Out of hours counts as ok unless WarnOutOfHours is set.
                level = i.Code == 8 ? (WarnOutOfHours ? "warn" : "ok") : CodeLevel(i.Code);
                jp = StateJpOf(i);
                return;
            }
            if (_behindAlerted) { level = "warn"; jp = "コピー遅れ"; return; }
            level = "ok"; jp = "正常";
        }

        // 確認済みにできる今の異常（無ければ null）
        private string ProblemKey()
        {
            string level, jp;
            Judge(out level, out jp);
            // The key is the state plus its wording, e.g. "ok:コピー遅れ"; ok and unknown levels have
            // none.
            return level == "warn" || level == "critical" ? State + ":" + jp : null;
        }

        public void Ack()
        {
            // Records the current problem, or null when there is none.
            lock (_lock) _ackKey = ProblemKey();
        }

        public SlaveView View()
        {
            lock (_lock)
            {
                string level, jp;
                Judge(out level, out jp);
                // An ack holds only while the same problem persists; a different problem shows as
                // unacked. The notes and waiting tickets are new collections, so later changes to
                // the state do not reach the view.
                return new SlaveView
                {
                    Name = Id,
                    State = State,
                    Level = level,
                    StateJp = jp,
                    Acked = _ackKey != null && _ackKey == ProblemKey(),
                    Info = Info,
                    Lag = Lag,
                    LastSeen = _lastSeen,
                    ClosedByMaster = new Dictionary<string, SlaveCloseNote>(_closedByMaster),
                    WaitingMaster = Info != null ? new HashSet<string>(Info.Waiting) : new HashSet<string>()
                };
            }
        }
    }

    /// <summary>
    /// 画面と全体の判定に渡すスレーブ 1 つ分。Level と StateJp は、入れなければ State から決まる。
    /// </summary>
    public class SlaveView
    {
        public string Name;                     // 口座_magic（登録だけのときはその登録）
        public string State;                    // ok / stale / deinit / unknown / waiting / missing
        private string _level;
        private string _stateJp;
        public bool Acked;
        public SlaveInfo Info;
        public long Lag;
        public DateTime? LastSeen;
        public Dictionary<string, SlaveState.SlaveCloseNote> ClosedByMaster = new Dictionary<string, SlaveState.SlaveCloseNote>();
        public HashSet<string> WaitingMaster = new HashSet<string>();

        public string Level
        {
            // Without an explicit level, the level comes from State; LevelOf gives "unknown" for
            // waiting and unknown.
            get { return _level ?? LevelOf(State); }
            set { _level = value; }
        }

        public string StateJp
        {
            get { return _stateJp ?? StateJpOf(State); }
            set { _stateJp = value; }
        }

        public static string LevelOf(string state)
        {
            switch (state)
            {
                case "ok": return "ok";
                case "missing": return "critical";
                case "stale":
                case "deinit": return "warn";
                default: return "unknown";
            }
        }

        public static string StateJpOf(string state)
        {
            switch (state)
            {
                case "ok": return "正常";
                case "missing": return "スレーブ停止";
                case "stale": return "応答なし";
                case "deinit": return "EA停止";
                case "waiting": return "探しています";
                default: return "確認中";
            }
        }
    }

    /// <summary>
    /// 登録したスレーブ（slave_accounts の「口座」か「口座_magic」）が動いているかを見る。
    /// </summary>
    public class SlaveTarget
    {
        public readonly string Entry;
        /// <summary>
        /// Seconds a registered slave may be absent before it is reported.
        /// </summary>
        public int MissingHold = 10;
        public string State = "waiting";        // waiting / ok / missing
        private DateTime? _missSince;
        private bool _alerted;
        private string _ackState;

        public SlaveTarget(string entry) { Entry = entry; }

        /// <summary>
        /// An entry with "_" names one login and magic; one without names a whole account.
        /// </summary>
        public bool HasMagic { get { return Entry.IndexOf('_') >= 0; } }

        /// <summary>"口座_magic" はその名前だけ、"口座" はその口座のどの magic にも当たる。</summary>
        public static bool Matches(string entry, string shmName)
        {
            // With the trailing "_", entry "123" matches prefix+"123_7" but not prefix+"1234_7".
            if (entry.IndexOf('_') >= 0) return shmName == ShmDiscovery.SlavePrefix + entry;
            return shmName.StartsWith(ShmDiscovery.SlavePrefix + entry + "_", StringComparison.Ordinal);
        }

        public void Ack()
        {
            // Only a missing target can be acked; in any other state the ack is cleared.
            _ackState = State == "missing" ? State : null;
        }

        public bool Acked
        {
            get { return _ackState != null && _ackState == State; }
        }

        public List<MonEvent> Sample(bool present)
        {
            var events = new List<MonEvent>();
            string who = "口座 " + Entry.Replace("_", " magic ");
            if (present)
            {
                // Being present clears the timer and sends one recovery if the missing alert was
                // sent.
                _missSince = null;
                State = "ok";
                if (_alerted)
                {
                    _alerted = false;
                    events.Add(MonEvent.Make(Level.Ok, "slave-back-" + Entry, "回復（スレーブ " + who + "）",
                        "スレーブ停止 から回復しました。スレーブの稼働状況がまた見えています。"));
                }
                return events;
            }
            DateTime now = DateTime.Now;
            // The timer starts at the first absent sample; State stays "waiting" or "ok" until the
            // hold passes.
            if (!_missSince.HasValue) _missSince = now;
            // Reported once, as critical, after MissingHold seconds of continuous absence.
            if ((now - _missSince.Value).TotalSeconds >= MissingHold && !_alerted)
            {
                State = "missing";
                _alerted = true;
                events.Add(MonEvent.Make(Level.Critical, "slave-missing-" + Entry, "スレーブ停止（" + who + "）",
                    string.Format("スレーブ（{0}）の稼働状況が {1} 秒以上見つかりません。スレーブの MT4/5 が終了したか、EA がチャートに乗っていません。", who, MissingHold)));
            }
            return events;
        }
    }

    /// <summary>
    /// マスターの建値と決済値を口座・チケットごとにしばらく覚え、スレーブの約定と比べられるようにする。
    /// </summary>
    public class MasterPriceBook
    {
        /// <summary>
        /// Open price, the running lot and price×lot sums of the closes, the last time noted, and
        /// the close keys already added.
        /// </summary>
        private class Entry
        {
            public double Open;
            public double CloseLots, ClosePxLots;
            public DateTime Seen;
            public HashSet<string> Closes = new HashSet<string>();
        }

        private const double KeepHours = 24;
        private readonly object _lock = new object();
        private readonly Dictionary<string, Entry> _map = new Dictionary<string, Entry>();
        private DateTime _lastPrune = DateTime.MinValue;

        public void Note(string account, List<ShmPosition> open, List<ShmClose> closes, DateTime at)
        {
            lock (_lock)
            {
                // Pending orders have no fill price, so they are left out.
                foreach (var p in open)
                    if (!p.IsPending) Get(account, p.Ticket, at).Open = p.Price;
                foreach (var c in closes)
                {
                    var e = Get(account, c.Ticket, at);
                    // A ticket first met as a close takes its open price from the close record.
                    if (e.Open == 0) e.Open = c.OpenPrice;
                    // Partial closes of one ticket add up to a lot-weighted close price.
                    if (e.Closes.Add(c.EventKey) && c.Lots > 0 && c.ClosePrice > 0)
                    {
                        e.ClosePxLots += c.ClosePrice * c.Lots;
                        e.CloseLots += c.Lots;
                    }
                }
                // Pruning runs at most once a minute of the given times; each Get refreshes Seen,
                // so only tickets unseen for over KeepHours are dropped.
                if ((at - _lastPrune).TotalMinutes < 1) return;
                _lastPrune = at;
                foreach (var k in new List<string>(_map.Keys))
                    if ((at - _map[k].Seen).TotalHours > KeepHours) _map.Remove(k);
            }
        }

        public bool TryOpen(string account, string ticket, out double price)
        {
            lock (_lock)
            {
                Entry e;
                // Keys are "account:ticket"; an unknown ticket or a zero price counts as not
                // found.
                price = _map.TryGetValue(account + ":" + ticket, out e) ? e.Open : 0;
                return price > 0;
            }
        }

        public bool TryClose(string account, string ticket, out double price)
        {
            lock (_lock)
            {
                Entry e;
                // The lot-weighted average of every partial close noted so far.
                price = _map.TryGetValue(account + ":" + ticket, out e) && e.CloseLots > 0 ? e.ClosePxLots / e.CloseLots : 0;
                return price > 0;
            }
        }

        private Entry Get(string account, string ticket, DateTime at)
        {
            Entry e;
            // Creates the entry on first use and marks it seen at the given time.
            if (!_map.TryGetValue(account + ":" + ticket, out e)) { e = new Entry(); _map[account + ":" + ticket] = e; }
            e.Seen = at;
            return e;
        }
    }
}
