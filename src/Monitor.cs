/*
 * Watches copy-trading terminals and turns what it reads into events. Four background threads do
 * the reading: one polls master and slave shared memory, one tails terminal logs, one checks
 * processes, windows and CPU/memory, and one discovers slaves and feeds trade history. Each
 * reading becomes a MonEvent that AddEvent puts at the front of a capped list and may pass to the
 * Notifier. User actions replace Config with an edited clone under _lock and call RebuildTargets,
 * which reconciles the reader dictionaries with the new settings. The discovery paths can also
 * append accounts or folders and rebuild. The loops copy what they need under _lock and do their
 * slow reads outside it, and GetSnapshot copies the shared state for display. Start launches the
 * threads, Pause idles them, Resume reopens every reader, and Stop sets the flag the loops check
 * and flushes notifications.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace CopyTradeMonitor
{
    public class Monitor
    {
        public const string Version = "2.20";
        public const string VersionFull = "2.20.0.0";
        /// <summary>
        /// Caps only automatic discovery: DiscoverMasters and DiscoverSlaves stop adding once the
        /// configured count plus the ones added in this pass reaches 10. Entries typed in by hand
        /// are not limited here.
        /// </summary>
        public const int MaxAccounts = 10;


        /// <summary>
        /// Guards the reader dictionaries, the event list, Config replacement, process state, the
        /// cached window list and the PC view. The loop threads and caller-invoked methods all
        /// touch these at the same time.
        /// </summary>
        private readonly object _lock = new object();
        public readonly DateTime Started = DateTime.Now;
        /// <summary>
        /// Newest event first; AddEvent trims the list to 300 entries.
        /// </summary>
        private readonly List<MonEvent> _events = new List<MonEvent>();

        /// <summary>
        /// User actions replace this field with an edited clone. The discovery methods append to
        /// its lists in place while holding _lock.
        /// </summary>
        public AppConfig Config;

        // ---- マスター（共有メモリ MT_Sync_{account}） ----
        private List<TerminalInfo> _terminals = new List<TerminalInfo>();
        /// <summary>
        /// Keyed by master account string. Each value pairs the reader opened on MasterPrefix plus
        /// the account with the ShmState that holds thresholds and the latest parse.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<ShmReader, ShmState>> _shm = new Dictionary<string, KeyValuePair<ShmReader, ShmState>>();
        /// <summary>
        /// Keyed by TerminalInfo.Key. Each value pairs the log tailer with the rules that turn
        /// parsed lines into events.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<LogTail, LogRules>> _tails = new Dictionary<string, KeyValuePair<LogTail, LogRules>>();

        // ---- MT4/5 本体（プロセス） ----
        private ProcessState _proc = new ProcessState();
        /// <summary>
        /// Receives every window list in CheckMtWindowsWith and RefreshMtWindows, and decides which
        /// windows to report and which to minimize.
        /// </summary>
        private readonly MtWindowWatch _mtWatch = new MtWindowWatch();
        /// <summary>
        /// Last window list seen. MinimizeMt, the PC-usage name lookup and GetSnapshot read it
        /// under _lock.
        /// </summary>
        private List<MtWindow> _mtWins = new List<MtWindow>();
        /// <summary>
        /// When set, ListMt returns this instead of enumerating windows itself. MtMinimize, MtIdle
        /// and PcRead below are likewise replaceable delegates with MtWindows and PcUsage defaults.
        /// </summary>
        public Func<List<MtWindow>> MtList;
        public Func<IntPtr, bool> MtMinimize = MtWindows.Minimize;
        public Func<double> MtIdle = MtWindows.IdleMinutes;
        private readonly PcUsageWatch _pc = new PcUsageWatch();
        private PcView _pcView;
        public Func<PcSample> PcRead = PcUsage.Read;
        /// <summary>
        /// Throttles error logging to one line per 10 minutes. Both the PcRead failure path and the
        /// CheckPcUsageWith failure path share it.
        /// </summary>
        private DateTime _pcErrorAt = DateTime.MinValue;

        // ---- スレーブ（CopyTradeState_{login}_{magic}） ----
        private readonly Dictionary<string, SlaveState> _slaves = new Dictionary<string, SlaveState>();
        /// <summary>
        /// Keyed by the config entry string, either an account alone or account_magic. It tracks
        /// whether a registered slave's shared memory is currently present.
        /// </summary>
        private readonly Dictionary<string, SlaveTarget> _slaveTargets = new Dictionary<string, SlaveTarget>();
        /// <summary>
        /// Non-empty while the last shared-memory enumeration returned null. During that time,
        /// targets without a magic are not sampled.
        /// </summary>
        private string _slaveDiscoveryError = "";
        /// <summary>
        /// Set by RebuildTargets so LoopSlaves runs discovery on its next pass instead of waiting
        /// up to 5 seconds.
        /// </summary>
        private volatile bool _rediscover;
        /// <summary>
        /// Time of the last ClearAlerts. It is only handed out through GetSnapshot.
        /// </summary>
        private DateTime _ackAt = DateTime.MinValue;

        // ---- 履歴・通知 ----
        public readonly Notifier Notifier;
        public readonly TradeHistory History;
        /// <summary>
        /// Throttles logging of History.Update failures to once per 10 minutes.
        /// </summary>
        private DateTime _historyErrorAt = DateTime.MinValue;
        /// <summary>
        /// Filled from each master read in LoopShm and handed to every slave state before it
        /// samples.
        /// </summary>
        private readonly MasterPriceBook _prices = new MasterPriceBook();

        // ---- 監視の制御 ----
        private DateTime? _dailySentFor;
        private volatile bool _stop;
        /// <summary>
        /// Reset by Resume, so it marks the start of the current monitoring run rather than process
        /// start.
        /// </summary>
        public DateTime RunSince = DateTime.Now;
        public volatile bool Paused;

        // MT4/5 の本体の PID → exe 名
        private Dictionary<uint, string> _mtPids;
        /// <summary>
        /// Sorted PID list from the previous portable scan. Any change to it triggers a new scan.
        /// </summary>
        private string _lastPortableKey;
        /// <summary>
        /// Last complete open-ticket set per master. RecordMasterChanges compares each new set
        /// against it.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _prevMasterSets =
            new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Per master, a list of (time, number of tickets that appeared or disappeared). Entries
        /// older than 180 seconds are dropped.
        /// </summary>
        private readonly Dictionary<string, List<KeyValuePair<DateTime, int>>> _masterChanges =
            new Dictionary<string, List<KeyValuePair<DateTime, int>>>();
        private DateTime _lastPortableScan = DateTime.MinValue;

        /// <summary>
        /// Loads settings, builds the notifier and history, and fills the reader dictionaries. No
        /// thread runs until Start is called.
        /// </summary>
        public Monitor()
        {
            Config = AppConfig.Load();
            // The lambda reads the field at each call, so later Config replacements reach the
            // Notifier without rebuilding it.
            Notifier = new Notifier(() => Config, s => Log(s));
            History = new TradeHistory(AppConfig.RecordDir, s => Log(s));
            // History is loaded before RebuildTargets so the targets are created against
            // already-loaded records.
            History.Load();
            RebuildTargets();
        }

        // ============================== 設定 ==============================

        public void SaveConfig(AppConfig c)
        {
            // Replacing, saving and rebuilding in one locked block keeps the loops from copying a
            // dictionary while it is half reconciled. The event is added after the lock is
            // released.
            lock (_lock)
            {
                Config = c;
                Config.Save();
                RebuildTargets();
            }
            AddEvent(MonEvent.Make(Level.Info, "config", "設定を保存しました", "監視対象と通知先を更新しました。"), true);
            Log("設定を保存");
        }

        /// <summary>
        /// Reconciles master readers, log tails, slave targets and slave readers with the current
        /// Config, in that order, then asks LoopSlaves to rediscover. Every caller except the
        /// constructor holds _lock.
        /// </summary>
        private void RebuildTargets()
        {
            var cfg = Config;

            // マスター: アカウント → 共有メモリ
            foreach (var key in new List<string>(_shm.Keys))
                if (!cfg.accounts.Contains(key))
                {
                    _shm[key].Key.Close();
                    _shm.Remove(key);
                }
            // New accounts get a fresh reader and state. Existing ones keep their state and open
            // handle and only get new thresholds, so saving settings does not reset a master's
            // status.
            foreach (var acct in cfg.accounts)
                if (!_shm.ContainsKey(acct))
                    _shm[acct] = new KeyValuePair<ShmReader, ShmState>(
                        new ShmReader(ShmDiscovery.MasterPrefix + acct),
                        new ShmState(acct, cfg.stale_seconds, cfg.stale_hold_seconds,
                                     cfg.missing_hold_seconds));
                else
                {
                    var st = _shm[acct].Value;
                    st.StaleSeconds = cfg.stale_seconds;
                    st.StaleHold = cfg.stale_hold_seconds;
                    st.MissingHold = cfg.missing_hold_seconds;
                }

            // マスターの MT4/5 本体のログ（検出済みの端末から、任意で絞る）
            _terminals = TerminalDiscovery.Discover(cfg.data_dirs);
            // An empty terminals list keeps every discovered terminal. For example, with terminals
            // ["A"] only the terminal whose Id is "A" gets a tail.
            var wanted = new HashSet<string>(cfg.terminals);
            var keep = new HashSet<string>();
            foreach (var t in _terminals)
                if (wanted.Count == 0 || wanted.Contains(t.Id))
                {
                    keep.Add(t.Key);
                    // An existing tail keeps its read position; only the stall threshold is
                    // refreshed.
                    if (!_tails.ContainsKey(t.Key))
                        _tails[t.Key] = new KeyValuePair<LogTail, LogRules>(
                            new LogTail(t), new LogRules(t, cfg.stall_per_hour));
                    else
                        _tails[t.Key].Value.StallPerHour = cfg.stall_per_hour;
                }
            foreach (var key in new List<string>(_tails.Keys))
                if (!keep.Contains(key)) _tails.Remove(key);

            // スレーブ: 口座・magic → 共有メモリ
            foreach (var key in new List<string>(_slaveTargets.Keys))
                if (!cfg.slave_accounts.Contains(key)) _slaveTargets.Remove(key);
            foreach (var entry in cfg.slave_accounts)
            {
                if (!_slaveTargets.ContainsKey(entry))
                    _slaveTargets[entry] = new SlaveTarget(entry);
                _slaveTargets[entry].MissingHold = cfg.missing_hold_seconds;
            }
            // A slave reader is closed and dropped when auto-discovery is off and it is not
            // configured, or when its state is "deinit" and it is not configured. For example,
            // with auto-discovery on, an unconfigured CopyTradeState_123_7 in state "ok" stays,
            // but once it reads "deinit" it is removed. Any reader that stays gets the current
            // settings again.
            foreach (var name in new List<string>(_slaves.Keys))
            {
                var wantedNow = SlaveWanted(name);
                if ((!cfg.auto_discover_slaves && !wantedNow)
                    || (_slaves[name].State == "deinit" && !wantedNow))
                {
                    _slaves[name].Reader.Close(); _slaves.Remove(name);
                }
                else ApplySlaveConfig(_slaves[name]);
            }

            _rediscover = true;
        }

        /// <summary>
        /// Returns "" when the account, Config, the nickname map or the stored value is null, or
        /// the key is absent, so callers never get null. It is handed to slave states and window
        /// name formatting as a delegate.
        /// </summary>
        public string NickOf(string account)
        {
            var nn = Config != null ? Config.nicknames : null;
            string s;
            return account != null && nn != null && nn.TryGetValue(account, out s) ? (s ?? "") : "";
        }

        /// <summary>
        /// For each master with a complete ticket set, counts tickets present in only one of the
        /// previous and current sets. For example, previous {1,2,3} and now {2,3,4} give n = 2,
        /// recorded as (now, 2). A master's first set is only stored. A master missing from this
        /// call keeps its old set, so the next comparison spans the gap.
        /// </summary>
        private void RecordMasterChanges(Dictionary<string, HashSet<string>> masterOpen)
        {
            var now = DateTime.Now;
            foreach (var kv in masterOpen)
            {
                HashSet<string> prev;
                if (_prevMasterSets.TryGetValue(kv.Key, out prev))
                {
                    int n = 0;
                    foreach (var t in kv.Value) if (!prev.Contains(t)) n++;
                    foreach (var t in prev) if (!kv.Value.Contains(t)) n++;
                    if (n > 0)
                    {
                        List<KeyValuePair<DateTime, int>> l;
                        if (!_masterChanges.TryGetValue(kv.Key, out l))
                        { l = new List<KeyValuePair<DateTime, int>>(); _masterChanges[kv.Key] = l; }
                        l.Add(new KeyValuePair<DateTime, int>(now, n));
                    }
                }
                _prevMasterSets[kv.Key] = kv.Value;
            }
            // The 180-second trim runs for every master on every call, including masters absent
            // from this call.
            foreach (var l in _masterChanges.Values)
                l.RemoveAll(x => (now - x.Key).TotalSeconds > 180);
        }

        /// <summary>
        /// Returns 0 for a master with no recorded changes; otherwise SlaveState.CountChanges
        /// counts the recorded changes between the two times.
        /// </summary>
        private int MasterChangesBetween(string account, DateTime from, DateTime to)
        {
            List<KeyValuePair<DateTime, int>> l;
            if (!_masterChanges.TryGetValue(account, out l)) return 0;
            return SlaveState.CountChanges(l, from, to);
        }

        /// <summary>
        /// Counts slave readers whose name starts with SlavePrefix + login + "_". The trailing
        /// underscore keeps login "123" from matching "1234_...". A null or empty login gives 0. It
        /// takes _lock itself because slave states call it through a delegate.
        /// </summary>
        private int SlaveCountOf(string login)
        {
            if (string.IsNullOrEmpty(login)) return 0;
            var prefix = ShmDiscovery.SlavePrefix + login + "_";
            int n = 0;
            lock (_lock)
            {
                foreach (var name in _slaves.Keys)
                    if (name.StartsWith(prefix, StringComparison.Ordinal)) n++;
            }
            return n;
        }

        /// <summary>
        /// Copies the current thresholds onto a slave state and wires its delegates back to this
        /// class. LossAlert is forced to 0 on every call.
        /// </summary>
        private void ApplySlaveConfig(SlaveState st)
        {
            var cfg = Config;
            st.StaleSeconds = cfg.stale_seconds;
            st.StaleHold = cfg.stale_hold_seconds;
            st.BehindSeconds = cfg.slave_behind_seconds;
            st.WarnBehind = cfg.slave_warn_behind;
            st.WarnOutOfHours = cfg.slave_warn_out_of_hours;
            st.LossAlert = 0;
            st.NickOf = NickOf;
            st.SlavesOnAccount = SlaveCountOf;
            st.MasterChanges = MasterChangesBetween;
            st.NotifyTrades = cfg.notify_position_change;
        }

        // 設定どおり（自動発見がオフなら手動で入れた口座だけ）私たちが読む名前か——MT4/5側は触らない
        private bool SlaveWanted(string shmName)
        {
            // A name is wanted if any slave_accounts entry matches it through SlaveTarget.Matches,
            // or if a slave_status_names value equals it either in full or without the
            // SlavePrefix. For example, the status name "123_7" matches SlavePrefix + "123_7".
            foreach (var entry in Config.slave_accounts)
                if (SlaveTarget.Matches(entry, shmName)) return true;
            foreach (var n in Config.slave_status_names)
                if (!string.IsNullOrEmpty(n)
                    && (n == shmName || ShmDiscovery.SlavePrefix + n == shmName)) return true;
            return false;
        }


        /// <summary>私たちの監視口座の登録をすべて消す（ユーザー操作だけが行う）。
        /// マスター（監視するマスター口座）かスレーブ（監視するスレーブ口座）のどちらか。
        /// 動いているEAは数秒で自動的に見つけて登録し直すので、登録し直せないものだけが残る</summary>
        public void ClearRegistered(bool masters)
        {
            lock (_lock)
            {
                // Edits a clone and swaps it in, so the object the loops last read is not changed
                // under them.
                var c = Config.Clone();
                if (masters) c.accounts = new List<string>();
                else c.slave_accounts = new List<string>();
                Config = c;
                Config.Save();
                RebuildTargets();
            }
            var what = masters ? "マスター" : "スレーブ";
            // Config is read after the lock is released. This flag only chooses between the "will
            // be re-added" wording and the "enter accounts by hand" wording.
            var autoDiscover = masters ? Config.auto_discover_masters : Config.auto_discover_slaves;
            Log(what + "口座の登録をクリア（ユーザー操作）");
            AddEvent(MonEvent.Make(Level.Info, masters ? "clear-masters" : "clear-slaves",
                what + "口座の登録をクリアしました",
                autoDiscover
                    ? "動いている" + what + "EAは自動で見つけて登録し直します。"
                    : "自動追加がオフです。監視する口座を「Discord通知設定」タブで入力してください。"), true);
        }

        /// <summary>私たちの監視口座の登録をすべて消す（マスターとスレーブ）。動いているEAは数秒で
        /// 自動的に見つけて登録し直すので、登録し直せないものだけが残る</summary>
        public void ClearRegisteredAll()
        {
            lock (_lock)
            {
                var c = Config.Clone();
                c.accounts = new List<string>();
                c.slave_accounts = new List<string>();
                Config = c;
                Config.Save();
                RebuildTargets();
            }
            Log("監視口座をクリア（ユーザー操作・マスターとスレーブ）");
            AddEvent(MonEvent.Make(Level.Info, "clear-accounts", "監視口座をクリアしました",
                "動いているマスター・スレーブは数秒で自動的に見つけて登録し直します。"
                + "止まっている口座だけが登録から外れます。"), true);
        }

        /// <summary>1つの監視口座（マスターの口座番号、またはスレーブの「口座_magic」）を
        /// 登録から外す（ユーザー操作だけが行う）。動いていれば番号が分かり次第登録し直す</summary>
        public void RemoveRegistered(string account, string magic, bool master)
        {
            // A null or empty account does nothing.
            if (string.IsNullOrEmpty(account)) return;
            lock (_lock)
            {
                var c = Config.Clone();
                // For slaves, removes the bare account, account_magic, and with magic "-" every
                // entry for that account. For example, account "123" with "-" removes "123",
                // "123_7" and "123_9"; with magic "7" it removes only "123" and "123_7".
                if (master)
                    c.accounts.RemoveAll(a => a == account);
                else
                    c.slave_accounts.RemoveAll(
                        e => e == account || e == account + "_" + magic
                             || (magic == "-" && e.StartsWith(account + "_", StringComparison.Ordinal)));
                Config = c;
                Config.Save();
                RebuildTargets();
            }
            var what = master ? "マスター（口座 " + account + "）"
                              : "スレーブ（口座 " + account + (string.IsNullOrEmpty(magic) || magic == "-" ? "" : " magic " + magic) + "）";
            Log("口座を監視から外す（ユーザー操作）: " + what);
            AddEvent(MonEvent.Make(Level.Info, "remove-" + account + "-" + magic,
                what + "を監視から外しました", "動いていれば数秒で自動的に見つけて登録し直します。止まっている口座だけが外れます。"), true);
        }

        /// <summary>設定を保存する（監視はそのまま。口座一覧の自動追加の切替などに使う）</summary>
        public void SaveUiConfig(Action<AppConfig> edit)
        {
            // Unlike the other setters, this does not call RebuildTargets. Readers and tails stay
            // as they were until the next rebuild.
            lock (_lock)
            {
                var c = Config.Clone();
                edit(c);
                Config = c;
                Config.Save();
            }
        }

        /// <summary>今出ている異常・注意を「確認済み」にする（ユーザー操作だけ）。
        /// 履歴には残し、止まっている行は消さない。復帰後に再び異常が起きれば表示する</summary>
        public void ClearAlerts()
        {
            // Acknowledges every master, slave and target, rebases the process baseline and
            // acknowledges the PC watch in one locked block, so no loop samples between the steps.
            // The event is recorded but not pushed.
            lock (_lock)
            {
                _ackAt = DateTime.Now;
                foreach (var kv in _shm) kv.Value.Value.Ack();
                foreach (var s in _slaves.Values) s.Ack();
                foreach (var t in _slaveTargets.Values) t.Ack();
                _proc.Rebase();
                _pc.Ack();
            }
            Log("異常表示をクリア（ユーザー操作）");
            AddEvent(MonEvent.Make(Level.Info, "clear",
                "異常表示をクリアしました",
                "今出ている異常・注意を確認済みにしました。状態が変わるか、新しい異常が起きればまた表示します。"),
                false);
        }

        /// <summary>この起動中の出来事を毎日のログに残す</summary>
        public void Log(string text)
        {
            // The time is read once, so the file name and the line stamp agree across midnight.
            // Lines go to monitor_yyyyMMdd.log with an HH:mm:ss prefix and a CRLF ending.
            var now = DateTime.Now;
            RecordWriter.Append(Path.Combine(AppConfig.RecordDir, "monitor_" + now.ToString("yyyyMMdd") + ".log"),
                                now.ToString("HH:mm:ss") + " " + text + "\r\n");
        }

        /// <summary>
        /// Inserts the event at the front and drops anything beyond 300, which removes the oldest.
        /// Non-Info events are also logged with newlines flattened to " / ". An event is pushed to
        /// the Notifier only when notify is true and it is not Silent.
        /// </summary>
        public void AddEvent(MonEvent ev, bool notify)
        {
            lock (_lock)
            {
                _events.Insert(0, ev);
                if (_events.Count > 300) _events.RemoveRange(300, _events.Count - 300);
            }
            if (ev.Level != Level.Info) Log("[" + ev.Level + "] " + ev.Title + ": " + ev.Text.Replace("\n", " / "));
            if (notify && !ev.Silent) Notifier.Push(ev, false);
        }

        public MonEvent TestNotify(string channel)
        {
            // The test result is recorded with notify false so it is not sent a second time.
            var t = Notifier.Test(channel);
            AddEvent(t, false);
            return t;
        }

        /// <summary>Discord への通知を止める／再び送る（ユーザー操作だけが行う）。
        /// 止めるときは送信待ちも捨てる（通知自体は記録して表示する）</summary>
        public void SetDiscordEnabled(bool on)
        {
            // Only turning Discord off drops queued Discord messages. The dropped count is added
            // to both the log line and the event text when it is above zero.
            lock (_lock)
            {
                var c = Config.Clone();
                c.discord_enabled = on;
                Config = c;
                Config.Save();
            }
            // 理由付きで捨てる（ログにも残す）
            var dropped = on ? 0 : Notifier.DropPendingDiscord("送らない（Discord への通知を止めたため）");
            Log("Discord への通知を" + (on ? "再開" : "止めました") + "（ユーザー操作）"
                + (dropped > 0 ? "　送信待ち " + dropped + " 件は送りません" : ""));
            AddEvent(MonEvent.Make(Level.Info, on ? "discord-on" : "discord-off",
                on ? "Discord への通知を再開しました" : "Discord への通知を止めました",
                (on ? "異常とポジションの通知を、また Discord に送ります（設定の「通知の内容」のとおり）。"
                    : "止めている間は Discord に何も送りません。異常やポジションの通知は、この画面の「通知」タブには残ります。テスト送信だけは送ります。")
                + (dropped > 0 ? "\n送信待ちだった " + dropped + " 件は送りません。" : "")), false);
        }

        // ============================== 監視スレッド ==============================

        static string MasterStateJp(string state)
        {
            // Maps master state strings for the daily summary. Any unlisted state falls to the
            // default label.
            switch (state)
            {
                case "ok": return "正常";
                case "stale": return "応答なし";
                case "missing": return "停止";
                case "dead": return "EA停止";
                default: return "確認中";
            }
        }

        public void Start()
        {
            // Lowers this process's priority; a failure is ignored and start-up continues.
            try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; } catch (Exception) { }
            Log("起動 v" + Version);
            // A non-empty load note from AppConfig becomes a warning event, which is also
            // notified.
            if (AppConfig.LoadNote.Length > 0)
            {
                Log("設定: " + AppConfig.LoadNote);
                AddEvent(MonEvent.Make(Level.Warn, "config-load", "設定ファイルの読み込み", AppConfig.LoadNote), true);
            }
            // 共有メモリは最高優先（異常を見逃さない）
            new Thread(LoopShm) { IsBackground = true, Name = "shm", Priority = ShmThreadPriority }.Start();
            new Thread(LoopLogs) { IsBackground = true, Name = "logs" }.Start();
            new Thread(LoopProc) { IsBackground = true, Name = "proc" }.Start();
            new Thread(LoopSlaves) { IsBackground = true, Name = "slaves" }.Start();
            AddEvent(MonEvent.Make(Level.Info, "start", "監視を開始しました", TargetsText()), true);
        }

        /// <summary>
        /// Slave entries like "123_7" are shown as account 123 magic 7 by replacing the underscore.
        /// Empty lists show placeholder text.
        /// </summary>
        private string TargetsText()
        {
            var a = new List<string>();
            foreach (var x in Config.accounts) a.Add("口座 " + x);
            var b = new List<string>();
            foreach (var x in Config.slave_accounts) b.Add("口座 " + x.Replace("_", " magic "));
            return "マスター: " + (a.Count > 0 ? string.Join("、", a.ToArray()) : "未設定")
                   + "　スレーブ: " + (b.Count > 0 ? string.Join("、", b.ToArray()) : "未登録");
        }

        public void Pause()
        {
            // Repeated calls do nothing. The loops check Paused, sleep 500 ms and skip their work,
            // while readers stay open.
            if (Paused) return;
            Paused = true;
            Log("監視を停止（ユーザー操作）");
            AddEvent(MonEvent.Make(Level.Info, "pause", "監視を停止しました", "再開するまで異常を検知しません。"), true);
        }

        public void Resume()
        {
            // Closes and clears master readers, slave readers and slave targets, and resets
            // history tracking and process state. It restarts each log tail and lets
            // RebuildTargets recreate master readers and targets from Config. Slave readers return
            // through the rediscovery that RebuildTargets requests. Paused is cleared last, so the
            // loops start again only after the rebuild.
            if (!Paused) return;
            lock (_lock)
            {
                foreach (var kv in _shm) kv.Value.Key.Close();
                _shm.Clear();
                foreach (var s in _slaves.Values) s.Reader.Close();
                _slaves.Clear();
                _slaveTargets.Clear();
                History.ResetTracking();
                _proc = new ProcessState();
                foreach (var kv in _tails) kv.Value.Key.Start();   // ログは最新から読む
                RebuildTargets();
            }
            RunSince = DateTime.Now;
            Paused = false;
            Log("監視を再開（ユーザー操作）");
            AddEvent(MonEvent.Make(Level.Info, "resume", "監視を再開しました", TargetsText()), true);
        }

        public void Stop()
        {
            // Setting _stop first lets each loop exit after its current pass. The stop notice is
            // pushed directly, then the Notifier is flushed with Flush(6000) and stopped before
            // pending records are written.
            _stop = true;
            Log("終了");
            Notifier.Push(MonEvent.Make(Level.Info, "stop", "監視を終了しました", "コピートレードEA監視エージェントが停止しました。"), true);
            Notifier.Flush(6000);
            Notifier.Stop();
            RecordWriter.Flush();
        }

        // ---------- 共有メモリのポーリング ----------
        public static ThreadPriority ShmThreadPriority = ThreadPriority.Highest;

        /// <summary>
        /// Every 250 ms, reads every master and then every slave. It works on a copy of _shm taken
        /// under the lock, so RebuildTargets can change the dictionary during a pass.
        /// </summary>
        private void LoopShm()
        {
            while (!_stop)
            {
                if (Paused) { Thread.Sleep(500); continue; }
                List<KeyValuePair<string, KeyValuePair<ShmReader, ShmState>>> targets;
                lock (_lock) targets = new List<KeyValuePair<string, KeyValuePair<ShmReader, ShmState>>>(_shm);

                foreach (var pair in targets)
                {
                    var reader = pair.Value.Key;
                    var st = pair.Value.Value;

                    // A reader that cannot be opened is sampled as a failure carrying its
                    // LastError, with lag -1 and 0 positions.
                    if (!reader.IsOpen && !reader.Open())
                    {
                        foreach (var e in st.Sample(false, reader.LastError, -1, 0)) AddEvent(e, true);
                        continue;
                    }
                    string text = reader.Read();
                    DateTime now = DateTime.Now;

                    // Null text means the mapping is gone. It is judged only after at least one
                    // successful read, and only once it has been gone for 3 seconds or more. For
                    // example, last text at 10:00:00 and now 10:00:04 gives hold 4, which is
                    // passed as the lag; at 2 seconds nothing is sampled.
                    if (text == null)
                    {
                        // メモリが消えている = EA が止まっている。消えたままの状態が続く時間で判定する
                        if (st.LastText != null)
                        {
                            long hold = (long)(DateTime.Now - st.LastText.Value).TotalSeconds;
                            if (hold >= 3)
                                foreach (var e in st.Sample(true, 0, hold, st.Positions)) AddEvent(e, true);
                        }
                        continue;
                    }
                    st.LastText = DateTime.Now;

                    long mqlMs = ShmReader.ParseTime(text);
                    // A time of 0 or 1 goes to SampleDead, and the rest of the parse is skipped.
                    if (mqlMs >= 0 && mqlMs <= 1)  // deinit が書いた印（0 または 1）
                    {
                        foreach (var e in st.SampleDead()) AddEvent(e, true);
                        continue;
                    }
                    string pf = ShmReader.ParsePlatform(text);
                    if (pf.Length > 0) st.Platform = pf;
                    // lag is ShmReader.NowMqlLocal() minus the block's time, or -1 when the time
                    // is missing. For example, block time 1,000,000 and now 1,000,750 give 750.
                    long lag = mqlMs > 0 ? ShmReader.NowMqlLocal() - mqlMs : -1;
                    int pos = ShmReader.CountPositions(text);
                    st.PosList = ShmReader.ParsePositions(text);
                    st.LastCloses = ShmReader.ParseCloses(text, "CLS");
                    // Keeps the parsed lists with their read time. UpdateHistory prefers this over
                    // the live fields.
                    st.Last = new ShmRead(st.PosList, st.LastCloses, now);
                    _prices.Note(pair.Key, st.PosList, st.LastCloses, DateTime.Now);
                    string ccy = ShmReader.ParseCurrency(text);
                    if (ccy.Length > 0) st.Currency = ccy;

                    // Trade events are checked only when the master was "ok" both before and after
                    // this sample, so the pass that brings it back to "ok" does not consult
                    // TradeEvents.
                    bool wasOk = st.State == "ok";
                    foreach (var e in st.Sample(true, 0, lag, pos, ShmReader.ParseBalance(text)))
                        AddEvent(e, true);
                    if (wasOk && st.State == "ok")
                        foreach (var e in st.TradeEvents(text, Config.notify_position_change, NickOf(pair.Key)))
                            AddEvent(e, true);
                    // Closing here makes the next pass call Open again.
                    if (st.State == "stale" && lag > 60) reader.Close();  // 再生成された可能性のある古い参照を捨てる
                }

                // 全マスターの開いている注文の番号（スレーブの照合用）
                var openByMaster = new Dictionary<string, HashSet<string>>();
                foreach (var pair in targets)
                {
                    var st = pair.Value.Value;
                    if (st.State != "ok" || st.PosList == null) continue;
                    var set = new HashSet<string>();
                    foreach (var x in st.PosList) if (!x.IsPending) set.Add(x.Ticket);
                    if (set.Count == st.Positions) openByMaster[pair.Key] = set;
                }
                RecordMasterChanges(openByMaster);

                List<SlaveState> slaves;
                lock (_lock) slaves = new List<SlaveState>(_slaves.Values);
                // Each slave is given its master's ticket set (null if unknown), the price book
                // and pip overrides before its read is sampled.
                foreach (var st in slaves)
                {
                    if (!st.Reader.IsOpen && !st.Reader.Open()) continue;
                    HashSet<string> masterOpen = null;
                    if (st.Info != null && st.Info.MasterAccount.Length > 0)
                        openByMaster.TryGetValue(st.Info.MasterAccount, out masterOpen);
                    st.MasterOpen = masterOpen;
                    st.Prices = _prices;
                    st.PipOverrides = Config.pip_sizes;
                    string text = st.Reader.Read();
                    foreach (var e in st.Sample(text)) AddEvent(e, true);
                }
                Thread.Sleep(250);
            }
        }

        // ---------- ログの読み取り ----------
        internal static void PruneSeen(Dictionary<string, DateTime> d)
        {
            var old = new List<string>();
            foreach (var kv in d)
                if ((DateTime.Now - kv.Value).TotalSeconds > 120) old.Add(kv.Key);
            foreach (var k in old) d.Remove(k);
        }

        /// <summary>
        /// Every 2 seconds. When read_logs is off the target list is empty, but the daily summary
        /// check still runs.
        /// </summary>
        private void LoopLogs()
        {
            while (!_stop)
            {
                if (Paused) { Thread.Sleep(500); continue; }
                List<KeyValuePair<LogTail, LogRules>> targets;
                lock (_lock)
                    targets = Config.read_logs
                        ? new List<KeyValuePair<LogTail, LogRules>>(_tails.Values)
                        : new List<KeyValuePair<LogTail, LogRules>>();

                foreach (var pair in targets)
                {
                    List<string> lines;
                    // A Poll failure is logged and only that tail is skipped for this pass.
                    try { lines = pair.Key.Poll(); }
                    catch (Exception e)
                    {
                        Log("ログ読み取りで例外 " + pair.Value.Label + ": " + e.Message);
                        continue;
                    }
                    foreach (var line in lines)
                    {
                        var rec = LogTail.Parse(line);
                        if (rec == null) continue;
                        // Feed still runs for demoted Slave-role tails, so their counters advance.
                        // Only their events are dropped unless log_rules_when_status is set.
                        foreach (var e in pair.Value.Feed(rec))
                        {
                            if (pair.Value.Demoted && !Config.log_rules_when_status
                                && pair.Value.Role == "Slave") continue;
                            AddEvent(e, true);
                        }
                    }
                }
                MaybeDailySummary();
                Thread.Sleep(2000);
            }
        }

        // ---------- MT4/5 本体（プロセスの数・CPU・メモリ） ----------
        private void LoopProc()
        {
            while (!_stop)
            {
                if (Paused) { Thread.Sleep(500); continue; }
                // 毎ターン1回だけプロセスを列挙する
                PcSample smp = null;
                // On failure smp stays null. MtPidsOf then returns null and counts fall back to
                // looking up processes by name.
                try { smp = PcRead(); }
                catch (Exception e)
                {
                    var now = DateTime.Now;
                    if ((now - _pcErrorAt).TotalMinutes >= 10) { _pcErrorAt = now; Log("プロセスの一覧の読み取りで例外: " + e.Message); }
                }
                var mtPids = MtPidsOf(smp);
                lock (_lock) _mtPids = mtPids;

                // Per-exe counts come from the shared sample when one exists. The process-state
                // sampling under the lock turns them into events.
                var counts = mtPids != null ? CountsOf(mtPids) : CountsByName();
                // Sampled under _lock, as ClearAlerts, Resume and GetSnapshot touch the same state.
                List<MonEvent> procEvents;
                lock (_lock) procEvents = _proc.Sample(counts);
                foreach (var e in procEvents)
                    AddEvent(e, true);
                // Each check has its own try, so a failing window or CPU check does not stop the
                // portable scan or the next turn.
                try { CheckMtWindowsWith(mtPids); }
                catch (Exception e) { Log("MT4/5 の画面の確認で例外: " + e.Message); }
                try { CheckPcUsageWith(smp); }
                catch (Exception e)
                {
                    var now = DateTime.Now;
                    if ((now - _pcErrorAt).TotalMinutes >= 10) { _pcErrorAt = now; Log("CPU・メモリの確認で例外: " + e.Message); }
                }

                // ポータブルモードの MT4/5 をプロセスから見つける（プロセスが増減したときと5分おき）
                var key = PidKey(mtPids);
                if (key != _lastPortableKey || (DateTime.Now - _lastPortableScan).TotalMinutes >= 5)
                {
                    _lastPortableKey = key;
                    _lastPortableScan = DateTime.Now;
                    try { DiscoverPortable(mtPids); }
                    catch (Exception e) { Log("ポータブルモードの検出で例外: " + e.Message); }
                }

                Thread.Sleep(5000);
            }
        }

        /// <summary>プロセスの一覧から、監視対象のMT4/5のPID → exe名</summary>
        private Dictionary<uint, string> MtPidsOf(PcSample smp)
        {
            // Returns null when there is no sample, which differs from an empty map. Configured
            // names are trimmed and given ".exe" if missing, so "terminal" and "terminal.exe" both
            // become "terminal.exe". Matching ignores case and skips PIDs of 0 or below.
            if (smp == null || smp.Procs == null || smp.Procs.Count == 0) return null;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in Config.process_names)
            {
                var e = (n ?? "").Trim();
                if (e.Length > 0) names.Add(e.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? e : e + ".exe");
            }
            var d = new Dictionary<uint, string>();
            foreach (var kv in smp.Procs)
            {
                if (kv.Key <= 0) continue;
                if (names.Contains(kv.Value.Name ?? "")) d[(uint)kv.Key] = kv.Value.Name;
            }
            return d;
        }

        /// <summary>設定した exe 名ごとの本体の数（見つからなければ 0）</summary>
        private Dictionary<string, int> CountsOf(Dictionary<uint, string> mtPids)
        {
            // Each configured name has ".exe" stripped and re-added as the key, and counts 0 when
            // absent. For example, ["terminal64.exe","terminal"] with two terminal64 PIDs gives
            // {"terminal64.exe":2, "terminal.exe":0}. Repeated names overwrite one key.
            var d = new Dictionary<string, int>();
            foreach (var n in Config.process_names)
            {
                var pname = n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n.Substring(0, n.Length - 4) : n;
                int c = 0;
                foreach (var exe in mtPids.Values)
                    if (string.Equals(exe, pname + ".exe", StringComparison.OrdinalIgnoreCase)) c++;
                d[pname + ".exe"] = c;
            }
            return d;
        }

        /// <summary>
        /// GetProcessesByName takes a name without extension. Each Process is disposed after
        /// counting, and a failure leaves that name at 0.
        /// </summary>
        private Dictionary<string, int> CountsByName()
        {
            var d = new Dictionary<string, int>();
            foreach (var n in Config.process_names)
            {
                var name = n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n.Substring(0, n.Length - 4) : n;
                int c = 0;
                try
                {
                    foreach (var p in Process.GetProcessesByName(name)) { c++; p.Dispose(); }
                }
                catch (Exception) { }
                d[name + ".exe"] = c;
            }
            return d;
        }

        /// <summary>
        /// Sorting makes the key independent of enumeration order. A null map gives "".
        /// </summary>
        private static string PidKey(Dictionary<uint, string> pids)
        {
            if (pids == null) return "";
            var l = new List<uint>(pids.Keys);
            l.Sort();
            return string.Join(",", l.ConvertAll(x => x.ToString()).ToArray());
        }

        /// <summary>
        /// MtList takes precedence. Without PIDs the last cached map is used, and if that is null
        /// too, windows are listed by configured process names.
        /// </summary>
        private List<MtWindow> ListMt(Dictionary<uint, string> pids)
        {
            if (MtList != null) return MtList();
            if (pids == null) lock (_lock) pids = _mtPids;    // 引数なしの呼び出しは直近のプロセスの一覧を使う
            return pids != null ? MtWindows.List(pids) : MtWindows.List(Config.process_names);
        }

        /// <summary>MT4/5 の画面を確かめ、設定した分を超えて最小化していないものを通知し、
        /// 設定があれば最小化する</summary>
        private void CheckMtWindows() { CheckMtWindowsWith(null); }

        /// <summary>
        /// Idle minutes are queried only when auto-minimize is on. _mtWatch.Update, run under the
        /// lock, decides what to notify and what to minimize.
        /// </summary>
        private void CheckMtWindowsWith(Dictionary<uint, string> pids)
        {
            var cfg = Config;
            var list = ListMt(pids);
            var now = DateTime.Now;
            var idle = cfg.auto_minimize_mt ? MtIdle() : 0;
            List<MtWindow> toNotify, toMinimize;
            lock (_lock)
            {
                _mtWatch.Update(list, now, cfg.notify_mt_window, cfg.mt_window_notify_minutes,
                                cfg.auto_minimize_mt, cfg.auto_minimize_mt_minutes, idle,
                                out toNotify, out toMinimize);
                _mtWins = list;
            }
            if (toNotify.Count > 0) AddEvent(MtNotifyEvent(toNotify), true);
            if (toMinimize.Count == 0) return;

            // After minimizing, waits 700 ms and relists the windows. A window that is gone from
            // the new list counts as minimized. Each outcome gets a log line and an event that is
            // not notified.
            foreach (var w in toMinimize) MtMinimize(w.Hwnd);
            Thread.Sleep(700);
            var relisted = RefreshMtWindows();
            foreach (var w in toMinimize)
            {
                var cur = relisted.Find(x => x.Key == w.Key);
                bool ok = cur == null || cur.Minimized;
                var nm = w.NameWith(NickOf);
                Log("MT4/5 の画面を自動で最小化" + (ok ? "" : "できず") + ": " + nm);
                AddEvent(MonEvent.Make(Level.Info, "mt-automin-" + w.Key,
                    ok ? "MT4/5 の画面を自動で最小化しました（" + nm + "）"
                       : "MT4/5 の画面を自動で最小化できませんでした（" + nm + "）",
                    ok ? ("最小化していない状態が " + cfg.auto_minimize_mt_minutes + " 分続いたためです"
                          + "（その他の設定「MT4/5 の画面を自動で最小化する」）。"
                          + (w.Foreground ? "いちばん手前の MT4/5 でしたが、PC の操作が 5 分以上なかったので最小化しました。" : "")
                          + "EA は最小化しても止まりません。")
                       : "MT4/5 を「管理者として実行」していると、Windows の制限で最小化できないことがあります。"
                         + "MT4/5 の画面で最小化してください。"), false);
            }
        }

        /// <summary>MT4/5 の画面の一覧を取り直す（直近のプロセスの一覧を使う）。通知も自動の最小化もしない</summary>
        public List<MtWindow> RefreshMtWindows()
        {
            var list = ListMt(null);
            List<MtWindow> toNotify, toMinimize;
            lock (_lock)
            {
                _mtWatch.Update(list, DateTime.Now, false, 1, false, 1, out toNotify, out toMinimize);
                _mtWins = list;
            }
            return list;
        }

        /// <summary>通知の「最小化する」ボタン：MT4/5 の画面をしまう（ユーザーの操作だけで行う）。
        /// 口座を指定すればその口座の画面だけを最小化する</summary>
        public List<string> MinimizeMt(string login)
        {
            List<MtWindow> list;
            lock (_lock) list = new List<MtWindow>(_mtWins);
            var done = new List<string>();
            foreach (var w in list)
            {
                if (w.Minimized) continue;
                if (!string.IsNullOrEmpty(login) && w.Login != login) continue;
                if (MtMinimize(w.Hwnd)) done.Add(w.Key);
                Log("MT4/5 の画面を最小化（画面の操作）: " + w.NameWith(NickOf));
            }
            return done;
        }

        /// <summary>
        /// The event text joins window names on one line. The Discord body puts each window on its
        /// own line under a timestamped title.
        /// </summary>
        private MonEvent MtNotifyEvent(List<MtWindow> list)
        {
            var lines = new List<string>();
            foreach (var w in list) lines.Add(w.NameWith(NickOf));
            const string title = "MT4/5 の画面が最小化されていません（{0}件）";
            var t = string.Format(title, list.Count);
            var ev = MonEvent.Make(Level.Info, "mt-window", t,
                string.Join("、", lines.ToArray()) + "。最小化すると PC の負担（CPU・メモリ）が減ります。");
            ev.DiscordBody = "ℹ️ " + ev.At.ToString("HH:mm:ss") + " " + t + "\n"
                             + string.Join("\n", lines.ToArray())
                             + "\n→ 最小化すると PC の負担（CPU・メモリ）が減ります";
            return ev;
        }

        /// <summary>CPU とメモリの使用率を確かめる（設定のとおりの高さが続いているときだけ通知する）</summary>
        private void CheckPcUsage() { CheckPcUsageWith(PcRead()); }

        /// <summary>
        /// A null sample does nothing. Thresholds and names are copied from Config on every call,
        /// so edits take effect on the next turn. The name lookup uses the window list captured
        /// under the lock.
        /// </summary>
        private void CheckPcUsageWith(PcSample smp)
        {
            var cfg = Config;
            if (smp == null) return;
            List<MonEvent> evs;
            lock (_lock)
            {
                var wins = _mtWins;
                _pc.CpuPct = cfg.pc_cpu_pct;
                _pc.CpuMinutes = cfg.pc_cpu_minutes;
                _pc.MemPct = cfg.pc_mem_pct;
                _pc.MemMinutes = cfg.pc_mem_minutes;
                _pc.SetMtNames(cfg.process_names);
                evs = _pc.Update(smp, (pid, exe) => MtNameOf(wins, pid, exe));
                _pcView = _pc.View;
            }
            foreach (var e in evs) AddEvent(e, true);
        }

        private string MtNameOf(List<MtWindow> wins, int pid, string exe)
        {
            if (wins != null)
                foreach (var w in wins)
                    if (w.Pid == pid) return w.NameWith(NickOf);
            // A window whose PID matches supplies the name. Otherwise the exe decides:
            // "terminal64.exe" becomes "terminal64" and is labelled MT5, while "terminal.exe" is
            // labelled MT4.
            var name = (exe ?? "").EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe.Substring(0, exe.Length - 4) : (exe ?? "");
            return (name.EndsWith("64") ? "MT5" : "MT4") + "（口座不明）";   // 64 bit の実行ファイル = MT5
        }

        /// <summary>ログのフォルダを持たないポータブルモードの MT4/5 を見つけ、見つかったフォルダを登録して
        /// 監視対象に加える（見つかったら手放さない。動いていないときはエラーにしない）</summary>
        private void DiscoverPortable(Dictionary<uint, string> mtPids)
        {
            if (!Config.auto_discover_portable) return;
            // Uses the sampled PIDs when available and falls back to configured process names.
            var dirs = mtPids != null
                ? TerminalDiscovery.RunningPortableDirs(new List<uint>(mtPids.Keys).ConvertAll(x => (int)x))
                : TerminalDiscovery.RunningPortableDirs(Config.process_names);
            var added = new List<string>();
            lock (_lock)
            {
                foreach (var d in dirs)
                    if (!Config.data_dirs.Exists(x => string.Equals(x, d, StringComparison.OrdinalIgnoreCase)))
                        added.Add(d);
                // 新しいフォルダがなく、見つかる端末の数も変わらなければ何もしない
                if (added.Count == 0 && TerminalDiscovery.Discover(Config.data_dirs).Count == _terminals.Count) return;
                if (added.Count > 0)
                {
                    foreach (var d in added) Config.data_dirs.Add(d);
                    Config.Save();
                }
                RebuildTargets();
            }
            foreach (var d in added)
            {
                Log("ポータブルモードの MT4/5 を発見: " + d);
                AddEvent(MonEvent.Make(Level.Info, "portable-found-" + TerminalDiscovery.PortableId(d),
                    "ポータブルモードの MT4/5 を見つけました", d + " のログも読むようにしました。"), true);
            }
        }

        /// <summary>口座番号らしい文字列（数字だけ・1〜20桁）か</summary>
        private static bool IsAccountNumber(string s)
        {
            // For example, "12345" is accepted, while "", "12a" and any 21-digit string are
            // rejected.
            if (s.Length == 0 || s.Length > 20) return false;
            foreach (var c in s) if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>共有メモリの名前からマスター口座を見つけ、自動発見で登録して監視対象に加える</summary>
        private void DiscoverMasters(List<string> names)
        {
            // A null list means enumeration failed, so nothing is added and nothing is removed.
            if (names == null || !Config.auto_discover_masters) return;
            var added = new List<string>();
            lock (_lock)
            {
                foreach (var n in names)
                {
                    if (!n.StartsWith(ShmDiscovery.MasterPrefix, StringComparison.Ordinal)) continue;
                    var acct = n.Substring(ShmDiscovery.MasterPrefix.Length);
                    if (!IsAccountNumber(acct) || Config.accounts.Contains(acct)) continue;
                    // For example, with 9 accounts configured and two new names, only the first is
                    // added.
                    if (Config.accounts.Count + added.Count >= MaxAccounts) continue;
                    added.Add(acct);
                }
                if (added.Count == 0) return;
                foreach (var a in added) Config.accounts.Add(a);
                Config.Save();
                RebuildTargets();
            }
            foreach (var a in added)
            {
                Log("マスター口座を自動で発見: " + a);
                AddEvent(MonEvent.Make(Level.Info, "master-found-" + a, "マスター口座を見つけました（" + a + "）",
                    "共有メモリ MT_Sync_" + a + " を見つけたので監視に加えました。使わなくなったら「状態」タブでその行を右クリック →「この口座を監視から外す」で登録を消せます。"), true);
            }
        }

        // ---------- スレーブの稼働情報（CopyTradeState_{login}_{magic}） ----------
        private void LoopSlaves()
        {
            DateTime lastDiscovery = DateTime.MinValue;
            while (!_stop)
            {
                if (Paused) { Thread.Sleep(500); continue; }

                // スレーブの稼働情報（こちらでは作らない。監視するのは EA を入れているか・入れた口座だけ）
                {
                    if (_rediscover || (DateTime.Now - lastDiscovery).TotalSeconds >= 5)
                    {
                        _rediscover = false;
                        lastDiscovery = DateTime.Now;
                        var names = ShmDiscovery.Enumerate(new[] { ShmDiscovery.SlavePrefix, ShmDiscovery.MasterPrefix });
                        DiscoverMasters(names);  // マスターの自動発見をスレーブより先に走らせる（同じ一覧を使う）
                        lock (_lock)
                        {
                            // found collects names to read from three sources. The first is
                            // enumeration, taking every slave name when auto-discovery is on,
                            // otherwise only configured ones. The others are status names, with
                            // the prefix added if missing, and account_magic entries. A bare
                            // account entry has no underscore and produces no name.
                            _slaveDiscoveryError = names == null ? ShmDiscovery.LastError : "";
                            var found = new HashSet<string>();
                            // 設定どおり（自動発見なし）なら、手動で入れた口座だけを読みに行く
                            if (names != null)
                                foreach (var n in names)
                                    if (n.StartsWith(ShmDiscovery.SlavePrefix, StringComparison.Ordinal)
                                        && (Config.auto_discover_slaves || SlaveWanted(n)))
                                        found.Add(n);
                            foreach (var n in Config.slave_status_names)
                                if (!string.IsNullOrEmpty(n))
                                    found.Add(n.StartsWith(ShmDiscovery.SlavePrefix) ? n : ShmDiscovery.SlavePrefix + n);
                            foreach (var entry in Config.slave_accounts)
                                if (entry.IndexOf('_') >= 0)
                                    found.Add(ShmDiscovery.SlavePrefix + entry);

                            foreach (var name in found)
                            {
                                if (_slaves.ContainsKey(name)) continue;
                                var st = new SlaveState(name);
                                ApplySlaveConfig(st);
                                // A name is kept only if Open succeeds, so a configured but absent
                                // name is retried at each discovery.
                                if (st.Reader.Open())
                                {
                                    _slaves[name] = st;
                                    Log("スレーブ状態を発見: " + name);
                                }
                            }
                            foreach (var name in new List<string>(_slaves.Keys))    // 消えた稼働情報
                            {
                                var st = _slaves[name];
                                // Readers with Lag of 60 or less, or in "ok", are kept. Others are
                                // reopened and dropped if that fails. For example, a reader at Lag
                                // 90 in "stale" whose mapping is gone is removed.
                                if (st.Lag <= 60 || st.State == "ok") continue;
                                st.Reader.Close();
                                if (!st.Reader.Open())
                                {
                                    // 60秒以上更新がなく共有メモリも消えたものは手放す
                                    _slaves.Remove(name);
                                    Log("スレーブ状態を手放しました（60秒以上更新がなく、共有メモリも消えた）: " + name);
                                }
                            }
                            // 稼働情報が読める MT4/MT5 のログは補助扱いにする
                            {
                                // A terminal log is demoted while some slave in "ok" with Info
                                // reports the same platform, MT4 for MQL4 and MT5 for MQL5.
                                bool m4 = false, m5 = false;
                                foreach (var st in _slaves.Values)
                                    if (st.State == "ok" && st.Info != null)
                                    { if (st.Info.Platform == "MT4") m4 = true; else if (st.Info.Platform == "MT5") m5 = true; }
                                foreach (var t in _tails.Values)
                                    t.Value.Demoted = (t.Value.Terminal.Kind == "MQL4" && m4)
                                                      || (t.Value.Terminal.Kind == "MQL5" && m5);
                            }
                        }

                        // Runs after the lock is released because DiscoverSlaves takes it itself.
                        DiscoverSlaves();
                    }
                }

                // 登録したスレーブがいるかを確かめて通知する
                var pending = new List<MonEvent>();
                lock (_lock)
                {
                    foreach (var t in _slaveTargets.Values)
                    {
                        // Targets without a magic match by account alone, so they are not judged
                        // while the enumeration error is set.
                        if (!t.HasMagic && _slaveDiscoveryError.Length > 0) continue;  // 一覧が読めないあいだは判定しない（誤検知防止）
                        bool present = false;
                        foreach (var name in _slaves.Keys)
                            if (SlaveTarget.Matches(t.Entry, name)) { present = true; break; }
                        pending.AddRange(t.Sample(present));
                    }
                }
                foreach (var e in pending) AddEvent(e, true);
                UpdateHistory();
                Thread.Sleep(250);
            }
        }

        /// <summary>読み取った状態を履歴に渡す</summary>
        private void UpdateHistory()
        {
            var masters = new List<MasterSample>();
            var slaves = new List<SlaveSample>();
            lock (_lock)
            {
                foreach (var kv in _shm)
                {
                    var st = kv.Value.Value;
                    var last = st.Last;
                    masters.Add(new MasterSample
                    {
                        Account = kv.Key,
                        State = st.State,
                        PosList = last != null ? last.PosList : st.PosList,
                        Closes = last != null ? last.Closes : st.LastCloses,
                        At = last != null ? (DateTime?)last.At : null,
                        Currency = st.Currency
                    });
                }
                foreach (var s in _slaves.Values)
                    slaves.Add(new SlaveSample { Name = s.Name, State = s.State, Info = s.Info });
            }
            // History failures are logged with the full exception at most once per 10 minutes and
            // never stop the loop.
            try { History.Update(masters, slaves, DateTime.Now); }
            catch (Exception e)
            {
                var now = DateTime.Now;
                if ((now - _historyErrorAt).TotalMinutes >= 10)
                {
                    _historyErrorAt = now;
                    Log("履歴の更新で例外: " + e);
                }
            }
        }

        /// <summary>自動発見：稼働情報から口座_magic を見つけて取り込む</summary>
        private void DiscoverSlaves()
        {
            // Only slaves in "ok" with Info that are not already wanted are considered. Their
            // names are normalized, must contain an underscore, are deduplicated and are capped by
            // MaxAccounts.
            if (!Config.auto_discover_slaves) return;
            var added = new List<string>();
            lock (_lock)
            {
                foreach (var s in _slaves.Values)
                {
                    if (s.State != "ok" || s.Info == null) continue;
                    // すでに登録してある名前（自動発見・手動）は除く
                    if (SlaveWanted(s.Name)) continue;
                    var entry = AppConfig.NormalizeSlaveEntry(s.Name);
                    if (entry == null || entry.IndexOf('_') < 0) continue;
                    if (added.Contains(entry)) continue;
                    if (Config.slave_accounts.Count + added.Count >= MaxAccounts) continue;
                    added.Add(entry);
                }
                if (added.Count == 0) return;
                foreach (var a in added) Config.slave_accounts.Add(a);
                Config.Save();
                RebuildTargets();
            }
            foreach (var a in added)
            {
                Log("スレーブ口座を自動で発見: " + a);
                AddEvent(MonEvent.Make(Level.Info, "slave-found-" + a, "スレーブ口座を見つけました（" + a.Replace("_", " magic ") + "）",
                    "稼働状況 " + ShmDiscovery.SlavePrefix + a + " を見つけたので監視に加えました。次に見つからなくなると「スレーブ停止」として通知します。使わなくなったら「状態」タブでその行を右クリック →「この口座を監視から外す」で登録を消せます。"), true);
            }
        }

        /// <summary>
        /// Called from LoopLogs every 2 seconds. The configured time must equal the HH:mm text
        /// exactly, so "9:00" never matches "09:00". For example, with "21:30" the first pass at
        /// 21:30 builds the summary and sets _dailySentFor to today.
        /// </summary>
        private void MaybeDailySummary()
        {
            string hhmm = (Config.daily_summary_time ?? "").Trim();
            if (hhmm.Length == 0) return;
            var now = DateTime.Now;
            if (now.ToString("HH:mm") != hhmm || _dailySentFor == now.Date) return;
            _dailySentFor = now.Date;

            var parts = new List<string>();
            lock (_lock)
            {
                foreach (var kv in _shm)
                {
                    var st = kv.Value.Value;
                    parts.Add(string.Format("口座 {0}: 状態 {1}／ポジション {2} 件／応答なし {3} 回／最大遅れ {4} 秒",
                        kv.Key, MasterStateJp(st.State), st.Positions, st.StaleCount, st.MaxLag));
                    // Each master's stale count and maximum lag restart after being reported, so
                    // the next summary covers only the following day.
                    st.StaleCount = 0;
                    st.MaxLag = 0;
                }
                foreach (var t in _tails.Values)
                {
                    var r = t.Value;
                    if (r.Role != "Slave" || r.Demoted) continue;
                    var c = r.Counts;
                    parts.Add(string.Format("{0}: コピー {1}／決済 {2}／見送り {3}／マスター応答なし {4} 回（最長 {5:0.0} 秒）／エラー {6}",
                        r.Label, c.Open, c.Close, c.Skip, c.Stall, c.MaxStallSec, c.Error));
                }
                foreach (var s in _slaves.Values)
                {
                    var info = s.Info;
                    if (info == null) continue;
                    // The +#,0;-#,0;0 format shows 1234 as "+1,234", -500 as "-500" and 0 as "0".
                    // The day total is Realized plus Floating.
                    parts.Add(string.Format("スレーブ（口座 {0} magic {1}・{2}）: {3}／本日損益 {4:+#,0;-#,0;0}（確定 {5:+#,0;-#,0;0}）／コピー {6}・決済 {7}・見送り {8}・エラー {9}",
                        info.Login, info.Magic, info.Platform,
                        s.State == "ok" ? (info.Code == 0 ? "正常" : info.StateText) : (s.State == "deinit" ? "EA停止" : "応答なし"),
                        info.Realized + info.Floating, info.Realized,
                        info.CntOpen, info.CntClose, info.CntSkip, info.CntError));
                    var diffText = s.TodayDiffs.Text();
                    if (diffText.Length > 0) parts.Add("　" + diffText);
                }
                foreach (var t in _slaveTargets.Values)
                {
                    if (t.State != "missing") continue;
                    parts.Add("スレーブ（口座 " + t.Entry.Replace("_", " magic ") + "）: 停止中（共有メモリなし）");
                }
            }
            // With nothing to report, a single placeholder line is sent instead of an empty
            // message.
            if (parts.Count == 0) parts.Add("監視対象が設定されていません。");
            var ev = MonEvent.Make(Level.Info, "daily", "本日のまとめ", string.Join("\n", parts));
            Log("本日のまとめ: " + ev.Text.Replace("\n", " / "));
            AddEvent(ev, true);
        }

        /// <summary>
        /// Copies shared state under the lock. Notifier data is fetched outside it, and the window
        /// list and PC view are read in a second short lock.
        /// </summary>
        public Snapshot GetSnapshot()
        {
            var snap = new Snapshot
            {
                Now = DateTime.Now, Started = Started, Paused = Paused, RunSince = RunSince
            };
            lock (_lock)
            {
                snap.AckAt = _ackAt;
                foreach (var kv in _shm)
                {
                    var st = kv.Value.Value;
                    snap.Shm.Add(new ShmView
                    {
                        Account = kv.Key,
                        State = st.State,
                        Acked = st.Acked,
                        Platform = st.Platform,
                        PosList = st.PosList,
                        Lag = st.Lag,
                        Positions = st.Positions,
                        Balance = st.Balance,
                        LastError = st.LastError,
                        LastOk = st.LastOk
                    });
                }
                foreach (var s in _slaves.Values) snap.Slaves.Add(s.View());
                // Slave targets appear only when not "ok", as rows named by their entry with Lag
                // -1.
                foreach (var t in _slaveTargets.Values)
                    if (t.State != "ok")
                        snap.Slaves.Add(new SlaveView { Name = t.Entry, State = t.State, Lag = -1, Acked = t.Acked });
                snap.SlaveDiscoveryError = _slaveDiscoveryError;
                snap.ProcCount = _proc.Count;
                snap.ProcBaseline = _proc.Baseline;
                snap.ProcAlerted = _proc.Alerted;
                snap.ProcDetail = _proc.Detail;
                snap.Events = new List<MonEvent>(_events);
                snap.HasDiscord = !string.IsNullOrEmpty(Config.discord_webhook);
                // Discord counts as paused only when a webhook is set and sending is disabled.
                snap.DiscordPaused = snap.HasDiscord && !Config.discord_enabled;
                snap.HasMail = false;
                snap.Accounts = new List<string>(Config.accounts);
                snap.SlaveAccounts = new List<string>(Config.slave_accounts);
            }
            snap.Notifications = Notifier.Snapshot();
            snap.DiscordFail = snap.HasDiscord ? Notifier.LastDiscordFail : "";
            lock (_lock) { snap.MtWins = _mtWins; snap.Pc = _pcView; }
            return snap;
        }
    }
}
