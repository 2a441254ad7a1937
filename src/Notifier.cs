/*
 * Queues monitoring events for delivery to a Discord webhook and by SMTP mail. It keeps a capped
 * in-memory history of notify records and appends each finished record to a monthly log file. Push
 * filters events by kind and config and suppresses repeated warnings by key. Enqueue builds an
 * Item with empty result fields, stores it in the history and queues, and wakes the two sender
 * threads that the constructor starts. RunDiscord picks one urgent item or a batch of info items,
 * posts it, and schedules the next post from the rate-limit headers or a 429 wait, while RunMail
 * sends one item at a time. The queues, history and status fields are shared under _lock, and
 * Update rewrites a record's result text and bumps Version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace CopyTradeMonitor
{
    /// <summary>
    /// 通知を送る係です。
    ///
    /// 監視スレッドはキューに積むだけです。
    /// 送る処理は Discord 用とメール用の別スレッドで進めます。
    ///
    /// 緊急の通知と宛先を指定した通知は 1 件ずつ送ります。
    /// 通常の情報通知は長さ上限つきで 1 件にまとめて送れます。
    /// </summary>
    public class Notifier
    {
        /// <summary>
        /// Also caps the history list. Overflow trimming of the Discord queue removes only plain
        /// info items.
        /// </summary>
        public const int MaxPending = 200;               // 通知の保留キュー上限
        /// <summary>
        /// The retry count is shared across batches and reset after any post that is not retried,
        /// or by DropPendingDiscord.
        /// </summary>
        const int MaxRetry = 3;
        const int DiscordLimit = 1900;                   // Discord の上限は 2000 文字

        /// <summary>
        /// Read again on each use, so config changes apply to the next push or send.
        /// </summary>
        readonly Func<AppConfig> _cfg;
        readonly Action<string> _log;
        readonly object _lock = new object();
        /// <summary>
        /// Wake signals for the two sender threads. Each thread also wakes on its own timeout, so a
        /// missed Set only delays work.
        /// </summary>
        readonly AutoResetEvent _dSignal = new AutoResetEvent(false);
        readonly AutoResetEvent _mSignal = new AutoResetEvent(false);

        /// <summary>
        /// A List rather than a Queue because overflow and drain remove items from the middle, and
        /// Pick scans for the first urgent one.
        /// </summary>
        readonly List<Item> _dq = new List<Item>();
        readonly Queue<Item> _mq = new Queue<Item>();
        /// <summary>
        /// Time of the last accepted Warn or Critical push for each event key, used for repeat
        /// suppression.
        /// </summary>
        readonly Dictionary<string, DateTime> _lastSent = new Dictionary<string, DateTime>();
        /// <summary>
        /// Newest first. It shares NotifyRecord objects with the items, so result updates show
        /// without re-inserting.
        /// </summary>
        readonly List<NotifyRecord> _history = new List<NotifyRecord>();

        /// <summary>
        /// Earliest time the next Discord post may start. MinValue lets the first send go at once.
        /// </summary>
        DateTime _nextDiscordAt = DateTime.MinValue;
        volatile bool _stop;
        volatile bool _draining;                         // 終了前の送り切り中
        int _retry;
        /// <summary>
        /// SendDiscord subtracts only the amount it reported, so drops made during a post carry
        /// over to the next summary.
        /// </summary>
        int _dropped;                                    // キューから溢れて捨てた件数
        bool _sendingDiscord;
        /// <summary>
        /// Set and cleared under _lock by RunDiscord.
        /// </summary>
        List<Item> _inFlight;                            // the batch being posted; overflow never drops it
        bool _sendingMail;
        /// <summary>
        /// True while _nextDiscordAt comes from Discord's rate limits rather than the configured
        /// gap. This stops a drain from shortening that wait.
        /// </summary>
        bool _limited;
        /// <summary>
        /// Empty after a successful post; otherwise the time and NG text of the last failure.
        /// </summary>
        string _lastFail = "";
        /// <summary>
        /// Bumped on every result change. It is volatile so other threads can poll it without the
        /// lock.
        /// </summary>
        volatile int _version;

        public Notifier(Func<AppConfig> cfg, Action<string> log)
        {
            _cfg = cfg; _log = log;
            // TLS 1.0/1.1 が無効な環境でも Discord やメールサーバに接続できるよう、TLS 1.2 を指定しておきます。
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Background threads do not keep the process alive. They loop until Stop sets _stop.
            new Thread(RunDiscord) { IsBackground = true, Name = "notifier-discord" }.Start();
            new Thread(RunMail) { IsBackground = true, Name = "notifier-mail" }.Start();
        }

        /// <summary>
        /// Signals both threads so they check _stop at once instead of after their wait timeout. A
        /// post already under way is not interrupted.
        /// </summary>
        public void Stop() { _stop = true; _dSignal.Set(); _mSignal.Set(); }

        // ────────────────────────────── 公開の口
        public int Version => _version;
        public int PendingDiscord { get { lock (_lock) return _dq.Count; } }
        public string LastDiscordFail { get { lock (_lock) return _lastFail; } }

        /// <summary>
        /// Discards every queued Discord item, writes the given reason as its result, and returns
        /// how many there were. Items of a batch already being posted still get their send result
        /// from SendDiscord afterwards.
        /// </summary>
        public int DropPendingDiscord(string why)
        {
            lock (_lock)
            {
                int n = _dq.Count;
                foreach (var it in _dq) { it.Discord = why; Update(it); }
                _dq.Clear();
                // Resetting the count gives the next item the full MaxRetry attempts.
                _retry = 0;
                return n;
            }
        }

        /// <summary>積まれた送信を、間隔を詰めて送り切る。終了の前に使います。</summary>
        public void Flush(int ms)
        {
            // Draining makes RunDiscord drop plain info items, except the stop event, and shortens
            // waits to 0.4 s unless rate-limited.
            _draining = true;
            _dSignal.Set(); _mSignal.Set();

            var deadline = DateTime.Now.AddMilliseconds(ms);
            // Polls every 50 ms until both queues are empty and neither thread is mid-send, or
            // until ms elapses; either way it returns without a result. For example, Flush(3000)
            // waits at most about 3 s.
            while (DateTime.Now < deadline)
            {
                lock (_lock)
                {
                    if (_dq.Count == 0 && _mq.Count == 0 && !_sendingDiscord && !_sendingMail) break;
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Mail is gated on this value in both Push and Enqueue.
        /// </summary>
        public static readonly bool MailEnabled = false;

        /// <summary>通知を積む。監視スレッドから呼ばれるのでネットワークはしません。</summary>
        public bool Push(MonEvent ev, bool force = false)
        {
            // Returns true only when the event was queued. It returns false for unmatched kinds,
            // kinds turned off in config, and suppressed repeats.
            AppConfig c = _cfg();

            // 通知の種類ごとに、履歴に積むか・メールで送るかをそれぞれの設定で決めます。
            bool inApp, mail;
            bool send;
            // The kind checks run top to bottom and the first match decides the settings. For
            // example, a Warn keyed pc-cpu-1 is taken by IsPcLoad before IsAbnormal, so it follows
            // notify_pc_cpu and never mails.
            if (IsPosition(ev))
            {
                inApp = c.notify_position_change;
                mail = c.mail_notify_position_change;
            }
            else if (IsMtWindow(ev))
            {
                // 最小化されていない MT4/5 の画面 — 専用の設定に従う。
                inApp = c.notify_mt_window;
                mail = false;
            }
            else if (IsSlaveInfo(ev, c, out send))
            {
                // スレーブの決済待ち / スキップ / 時間外 — それぞれ別の欄に従う。
                inApp = send;
                mail = false;
            }
            else if (IsPcLoad(ev, c, out send))
            {
                // PCのCPUが高い状態が続いてる / PCのメモリが高い状態が続いてる — それぞれ別の欄に従う。
                inApp = send;
                mail = false;
            }
            else if (IsAbnormal(ev))
            {
                inApp = c.notify_abnormal;
                mail = c.mail_notify_abnormal;
            }
            else
            {
                // 上のどれにも当たらないイベントは積まない。
                return false;
            }

            if (!MailEnabled) mail = false;
            if (!inApp && !mail) return false;

            // Only Warn and Critical are limited by key. With repeat_minutes 10, a second Warn for
            // the same key 4 minutes later is dropped and its time is not refreshed, so the window
            // counts from the first accepted push.
            if (ev.Level == Level.Critical || ev.Level == Level.Warn)
            {
                // force skips both the check and the timestamp update.
                if (!force)
                {
                    lock (_lock)
                    {
                        DateTime t;
                        if (_lastSent.TryGetValue(ev.Key, out t) && (DateTime.Now - t).TotalMinutes < c.repeat_minutes)
                            return false;
                        // Check and record happen in one lock, so two threads pushing the same key
                        // cannot both pass.
                        _lastSent[ev.Key] = DateTime.Now;
                    }
                }
            }

            // inApp gates the Discord queue. The history gets the record whenever Enqueue runs.
            Enqueue(ev, inApp, mail);
            return true;
        }

        /// <summary>テスト送信。</summary>
        public MonEvent Test(string channel)
        {
            // Bypasses Push filtering and repeat checks. The Channel set below routes it to that
            // one target in Enqueue.
            var ev = MonEvent.Make(Level.Info, "test", "テスト送信（" + (channel == "smtp" ? "メール" : "Discord") + "）",
                "コピートレードEA監視エージェントからのテスト通知です。この通知が届いていれば設定は正しいです。");
            ev.Channel = channel;
            Enqueue(ev);
            return ev;
        }

        // ────────────────────────────── 結果欄を日本語にする
        //
        // state: 0=送信中 / 1=送信できた / 2=送れなかった
        public static string ResultJp(string result, out int state)
        {
            // Parses the Result text built by Update. For example, "discord: NG: 404 Not Found /
            // mail: OK" yields why "404 Not Found", state 2 and the URL hint.
            string r = result ?? "";
            state = 0;
            int i = r.IndexOf("discord: ", StringComparison.Ordinal);
            if (i < 0)
            {
                // Without a discord part, only the not-configured text counts as a failure;
                // anything else reads as still sending.
                if (r.StartsWith("通知先が未設定")) { state = 2; return "送れませんでした：Webhook の URL が入っていません"; }
                return "送信中…";
            }
            // 9 is the length of "discord: ".
            string d = r.Substring(i + 9);
            int cut = d.IndexOf(" / ", StringComparison.Ordinal);
            if (cut >= 0) d = d.Substring(0, cut);

            if (d.StartsWith("OK")) { state = 1; return "送信できました。Discord に届いたか見てください"; }
            // Waiting and 429-retry texts start with neither OK nor NG, so they show as in
            // progress.
            if (!d.StartsWith("NG")) return "送信中…";

            state = 2;
            string why = d.Substring(2).TrimStart(':', ' ');
            return "送れませんでした：" + why + FailHint(why);
        }

        static string FailHint(string why)
        {
            string w = why ?? "";
            // Only a leading three-digit status followed by a space selects a status hint: 429
            // means rate limiting, other 4xx point at the URL, and anything else at the service.
            var m = Regex.Match(w, @"^(\d{3}) ");
            if (m.Success)
            {
                int st = int.Parse(m.Groups[1].Value);
                if (st == 429) return "（送りすぎて Discord に止められています。しばらく待ってからもう一度）";
                if (st >= 400 && st < 500) return "（Webhook の URL を確かめてください）";
                return "（Discord 側の不具合かもしれません。しばらく待ってからもう一度）";
            }
            // With no status, a message mentioning URI is taken as an address problem.
            if (w.IndexOf("URI", StringComparison.OrdinalIgnoreCase) >= 0)
                return "（Webhook の URL を確かめてください）";
            return "（インターネットにつながっているか、Webhook の URL が正しいかを確かめてください）";
        }

        // ────────────────────────────── キュー詰め
        void Enqueue(MonEvent ev) { Enqueue(ev, true, true); }

        void Enqueue(MonEvent ev, bool allowDiscord, bool allowMail)
        {
            AppConfig c = _cfg();
            string ch = ev.Channel;
            SmtpConfig sm = c.smtp;

            // Paused means a webhook is set but Discord is turned off. An event aimed at "discord"
            // is never paused, so a Discord test still goes out with Discord off.
            bool discordPaused = allowDiscord && !string.IsNullOrEmpty(c.discord_webhook) && !c.discord_enabled && ch != "discord";

            // A set Channel restricts delivery to that one target; null means every configured
            // target.
            bool send = allowDiscord && !discordPaused
                && !string.IsNullOrEmpty(c.discord_webhook) && (ch == null || ch == "discord");
            bool mail = MailEnabled && allowMail
                && sm != null && !string.IsNullOrEmpty(sm.host) && !string.IsNullOrEmpty(sm.to)
                && (ch == null || ch == "smtp");

            // A null result field means the target is skipped and empty means pending. Update's
            // completeness check and the thread loops rely on this.
            var it = new Item
            {
                Ev = ev,
                Rec = new NotifyRecord { At = ev.At, Level = ev.Level, Title = ev.Title, Text = ev.Text },
                Discord = send ? "" : null,
                Mail = mail ? "" : null,
                Paused = discordPaused,
            };
            // The event keeps the same record object, so later result changes show through it.
            ev.Notify = it.Rec;

            lock (_lock)
            {
                _history.Insert(0, it.Rec);
                // Trimmed from the tail, so the oldest records fall off. Their items still update
                // if they are queued.
                if (_history.Count > MaxPending) _history.RemoveRange(MaxPending, _history.Count - MaxPending);

                if (send)
                {
                    _dq.Add(it);
                    // 上限 200 件を超えたら、上限に収まるまで古い情報通知から捨てる。
                    // 緊急の通知と宛先を指定した通知、送信中の通知は捨てない。
                    // いくら捨てたかは次にまとめて送る 1 件に書く（下の Summary）。
                    for (int i = 0; _dq.Count > MaxPending && i < _dq.Count; )
                    {
                        var o = _dq[i];
                        if (o.Ev.Level == Level.Info && o.Ev.Channel == null && (_inFlight == null || !_inFlight.Contains(o)))
                        {
                            _dq.RemoveAt(i);
                            // Feeds the notice at the top of the next Summary.
                            _dropped++;
                            o.Discord = "省略（送信待ちが多すぎるため）";
                            Update(o);
                        }
                        else i++;
                    }
                }
                if (mail)
                    _mq.Enqueue(it);

                // Runs after queueing so the history shows the pending text. An item with no
                // target is complete here and is logged at once.
                Update(it);
            }

            // Only the threads that were given work are woken.
            if (send) _dSignal.Set();
            if (mail) _mSignal.Set();
        }

        // 履歴の行は同じオブジェクトを共有しているので、結果欄を書き替えるだけで反映されます。
        void Update(Item it)
        {
            // Every caller holds _lock, so the file append and log call below also run under it.
            // Empty fields show a waiting label. With both fields null, the text says whether
            // Discord was paused or no target was set.
            var parts = new List<string>();
            if (it.Discord != null) parts.Add("discord: " + (it.Discord.Length > 0 ? it.Discord : "送信待ち"));
            if (it.Mail != null) parts.Add("mail: " + (it.Mail.Length > 0 ? it.Mail : "送信待ち"));
            if (parts.Count == 0)
                parts.Add(it.Paused ? "送らない（Discord への通知を止めています）" : "通知先が未設定");

            it.Rec.Result = string.Join(" / ", parts.ToArray());
            _version++;

            // Complete means every chosen target has a non-empty result. Logged keeps the append
            // and log line to once, although later overwrites call Update again.
            bool complete = (it.Discord == null || it.Discord.Length > 0) && (it.Mail == null || it.Mail.Length > 0);
            if (complete && !it.Logged)
            {
                it.Logged = true;
                AppendRecord(it.Rec);
                _log("通知: " + it.Ev.Title + " -> " + it.Rec.Result);
            }
        }

        public List<NotifyRecord> Snapshot()
        {
            // Copies the list so callers can enumerate without the lock. The records themselves
            // are shared and may still change.
            lock (_lock) return new List<NotifyRecord>(_history);
        }

        // ────────────────────────────── メール送信スレッド
        // メールは 1 件ずつ送ります。
        void RunMail()
        {
            while (!_stop)
            {
                Item it = null;
                lock (_lock)
                {
                    // The flag is set in the same lock as the dequeue, so Flush never sees an
                    // empty queue before the send is marked.
                    if (_mq.Count > 0) { it = _mq.Dequeue(); _sendingMail = true; }
                }
                // Waits at most 1 s, so _stop is noticed even without a signal.
                if (it == null) { _mSignal.WaitOne(1000); continue; }

                string res;
                try
                {
                    string subject = Icon(it.Ev.Level) + " 【" + it.Ev.LevelJp + "】" + it.Ev.Title;
                    string advice = it.Ev.Advice;
                    res = Mail(_cfg().smtp, subject,
                        subject + "\n" + it.Ev.At.ToString("MM/dd HH:mm:ss") + "\n" + it.Ev.Text +
                        (advice.Length > 0 ? "\n→ " + advice : ""));
                }
                catch (Exception ex) { res = "NG: " + ex.Message; }

                // A thrown error becomes an NG result, so every dequeued item gets a final mail
                // result.
                lock (_lock) { it.Mail = res; _sendingMail = false; Update(it); }
            }
        }

        // ────────────────────────────── Discord 送信スレッド
        static bool Urgent(Item it)
        {
            // A non-info level or an explicit channel, as in tests, sends an item alone and ahead
            // of older info items.
            return it.Ev.Level != Level.Info || it.Ev.Channel != null;
        }

        void RunDiscord()
        {
            while (!_stop)
            {
                List<Item> batch = null;
                try
                {
                    lock (_lock)
                    {
                        if (_draining)
                        {
                            // On drain, plain info items are settled with a shutdown result. The
                            // stop event is kept so its notice still goes out.
                            for (int i = 0; i < _dq.Count; )
                            {
                                var x = _dq[i];
                                if (x.Ev.Level == Level.Info && x.Ev.Channel == null && x.Ev.Key != "stop")
                                {
                                    _dq.RemoveAt(i);
                                    x.Discord = "省略（終了のため）";
                                    Update(x);
                                }
                                else i++;
                            }
                        }

                        // 送り切り中は、制限を受けていなければ次の送信まで 0.4 秒以上待たない。
                        if (_draining && !_limited)
                        {
                            if ((_nextDiscordAt - DateTime.Now).TotalSeconds > 0.4) _nextDiscordAt = DateTime.Now.AddSeconds(0.4);
                        }

                        // _inFlight keeps Enqueue's overflow trimming away from the batch while it
                        // is posted outside the lock.
                        if (_dq.Count > 0 && DateTime.Now >= _nextDiscordAt)
                        {
                            batch = Pick();
                            _sendingDiscord = true;
                            _inFlight = batch;
                        }
                    }

                    if (batch == null)
                    {
                        double d = 1000;
                        lock (_lock)
                        {
                            // Sleeps until the next allowed send, clamped to 20 ms–1 s. With 350
                            // ms left it waits 350 ms, and a 30 s wait rechecks each second. An
                            // empty queue waits 1 s or until a signal.
                            if (_dq.Count > 0) d = Math.Max(20, Math.Min(1000, (_nextDiscordAt - DateTime.Now).TotalMilliseconds));
                        }
                        _dSignal.WaitOne((int)d);
                        continue;
                    }

                    // The network call runs outside the lock, so pushes are not blocked by a slow
                    // post.
                    SendDiscord(batch);
                }
                catch (Exception ex) { _log("通知スレッドで例外: " + ex.Message); }
                finally
                {
                    // Cleared in finally, so an exception inside SendDiscord cannot leave Flush
                    // waiting on the send flag.
                    lock (_lock) { _sendingDiscord = false; _inFlight = null; }
                }
            }
        }

        /// <summary>
        /// Called under _lock and leaves items in the queue. The first urgent item in queue order
        /// goes alone; otherwise the oldest info item goes, or the whole queue when
        /// discord_batch_info is set, which Summary cuts to fit.
        /// </summary>
        List<Item> Pick()
        {
            var batch = new List<Item>();
            foreach (var it in _dq)
            {
                if (Urgent(it))
                {
                    batch.Add(it);
                    return batch;
                }
            }

            if (!_cfg().discord_batch_info)
            {
                batch.Add(_dq[0]);
                return batch;
            }

            batch.AddRange(_dq);
            return batch;
        }

        void SendDiscord(List<Item> batch)
        {
            AppConfig c = _cfg();

            int dropped;
            lock (_lock) { dropped = _dropped; }

            // A lone info item goes through Summary when drops are pending. With one info item and
            // _dropped 5, the post opens with the 5-item notice. A lone urgent item never reports
            // drops.
            bool single = batch.Count == 1 && (Urgent(batch[0]) || dropped == 0);
            if (single) dropped = 0;
            string body = single ? Single(batch[0].Ev) : Summary(batch, dropped);

            double retryAfter;
            int remaining;
            double resetAfter;
            string res = Discord(c.discord_webhook, body, out retryAfter, out remaining, out resetAfter);

            // A drain uses the 0.4 s gap instead of the configured one.
            double minInterval = _draining ? 0.4 : c.discord_min_interval_seconds;

            lock (_lock)
            {
                // On 429 the items stay queued with empty results, and the next try waits
                // retry_after plus 0.3 s; for example, 2.5 gives 2.8 s. The fourth 429 in a row
                // falls through and settles the batch with its NG text.
                if (retryAfter > 0 && _retry < MaxRetry)
                {
                    _retry++;
                    _limited = true;
                    _nextDiscordAt = DateTime.Now.AddSeconds(retryAfter + 0.3);
                    // Result text is written directly rather than through Update, so the record
                    // shows the retry without counting as complete.
                    foreach (var it in batch) { it.Discord = ""; it.Rec.Result = "discord: 429 のため " + retryAfter.ToString("0.#") + " 秒待って再送（" + _retry + " 回目）"; }
                    _version++;
                    _log("Discord 429: " + retryAfter.ToString("0.##") + " 秒待って再送（" + _retry + "/" + MaxRetry + "）待ち " + _dq.Count + " 件");
                    return;
                }

                _retry = 0;
                // Only the drops reported in this post are subtracted, so drops added during the
                // post remain counted.
                if (res.StartsWith("OK")) { _dropped -= dropped; _lastFail = ""; }
                else _lastFail = DateTime.Now.ToString("HH:mm") + " " + res;

                string result = batch.Count > 1 ? res + "（" + batch.Count + " 件まとめて送信）" : res;
                foreach (var it in batch)
                {
                    // Items leave the queue only here, so on a retry Pick sees them again.
                    _dq.Remove(it);
                    it.Discord = result;
                    Update(it);
                }

                _limited = false;
                // When Discord reports no requests left and a reset longer than the normal gap, it
                // waits for the reset plus 0.2 s. For example, remaining 0, reset 1.5 s and gap 1
                // s give 1.7 s. Missing headers parse as -1 and keep the normal gap.
                if (remaining == 0 && resetAfter > minInterval) { minInterval = resetAfter + 0.2; _limited = true; }
                _nextDiscordAt = DateTime.Now.AddSeconds(minInterval);
            }
        }

        // ────────────────────────────── 文面
        static string Icon(Level lv)
        {
            switch (lv)
            {
                case Level.Critical: return "🔴";
                case Level.Warn: return "🟠";
                case Level.Ok: return "🟢";
                default: return "ℹ️";
            }
        }

        static bool IsPosition(MonEvent ev)
        {
            string k = ev.Key ?? "";
            // Only Info events with these key prefixes count as position changes.
            return ev.Level == Level.Info
                && (k.StartsWith("mopen-") || k.StartsWith("mclose-")
                    || k.StartsWith("sopen-") || k.StartsWith("sclose-"));
        }

        static string PositionLine(MonEvent ev) { return ev.At.ToString("HH:mm:ss") + " " + ev.Title; }

        /// <summary>最小化されていない MT4/5 の画面についての情報通知</summary>
        static bool IsMtWindow(MonEvent ev)
        {
            return ev.Level == Level.Info && (ev.Key ?? "").StartsWith("mt-window");
        }

        /// <summary>スレーブ系の情報通知（決済待ち・スキップ・時間外）は、通知の種類ごとの設定に従う</summary>
        static bool IsSlaveInfo(MonEvent ev, AppConfig cfg, out bool send)
        {
            send = false;
            if (ev.Level != Level.Info) return false;
            string k = ev.Key ?? "";
            // Returns true for a matched key even when its setting is off, so Push stops at this
            // kind and never tries the abnormal settings.
            if (k.StartsWith("slave-wait-")) { send = cfg.notify_slave_wait; return true; }
            if (k.StartsWith("slave-skip-")) { send = cfg.notify_slave_skip; return true; }
            if (k.StartsWith("slave-hours-")) { send = cfg.notify_slave_hours; return true; }
            return false;
        }

        // CPUとメモリは別々の欄で、別々に始め／止めます。
        static bool IsPcLoad(MonEvent ev, AppConfig cfg, out bool send)
        {
            send = false;
            string k = ev.Key ?? "";
            // Unlike the other kind checks, this one ignores level, so Warn or Critical events
            // with these keys also land here.
            if (k.StartsWith("pc-cpu-")) { send = cfg.notify_pc_cpu; return true; }
            if (k.StartsWith("pc-mem-")) { send = cfg.notify_pc_mem; return true; }
            return false;
        }

        // 異常（情報以外の通知）と 開始 / 一時停止 / 再開 / 停止 は「異常」の設定に従います。
        static bool IsAbnormal(MonEvent ev)
        {
            // Any non-info level counts as abnormal, so Push reaches this only after the earlier
            // kinds did not match.
            if (ev.Level != Level.Info) return true;
            string k = ev.Key ?? "";
            return k == "start" || k == "pause" || k == "resume" || k == "stop";
        }

        static string PositionText(MonEvent ev)
        {
            var p = ev.Pos;
            var sb = new StringBuilder();
            sb.Append("ℹ️ ").Append(ev.At.ToString("HH:mm:ss")).Append(' ')
              .Append(p.Close ? (p.Partial ? "一部決済" : "決済") : "新規").Append('　')
              .Append(p.IsMaster ? "マスター " : "スレーブ ").Append(p.Who);
            sb.Append('\n').Append(SideJp(p.Side)).Append(' ').Append(p.Symbol).Append(' ')
              .Append(LotsText(p.Lots)).Append("ロット");
            // New positions show the entry price. Closes show the money text when present and the
            // move from open to close price.
            if (!p.Close) sb.Append('　').Append(ShmReader.Px(p.Price));
            else
            {
                if (p.Money.Length > 0) sb.Append('　').Append(p.Money);
                sb.Append('\n').Append(ShmReader.Px(p.Price)).Append(" → ").Append(ShmReader.Px(p.ClosePrice));
            }
            if (p.Compare.Length > 0) sb.Append('\n').Append(p.Compare);
            return sb.ToString();
        }

        static string SideJp(string side)
        {
            if (side == "BUY") return "買い";
            if (side == "SELL") return "売り";
            return side;
        }

        static string LotsText(double v)
        {
            return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        static string Single(MonEvent ev)
        {
            // A prebuilt body takes precedence and is only cut to the limit.
            if (!string.IsNullOrEmpty(ev.DiscordBody))
                return ev.DiscordBody.Length <= DiscordLimit ? ev.DiscordBody : ev.DiscordBody.Substring(0, DiscordLimit);

            // 約定通知は、決済と新規を見分けやすくします。
            if (IsPosition(ev))
                return ev.Pos == null ? "ℹ️ " + PositionLine(ev) : PositionText(ev);

            string t = Icon(ev.Level) + " " + (ev.Level == Level.Info ? "" : "【" + ev.LevelJp + "】") + ev.Title
                + "\n" + ev.At.ToString("MM/dd HH:mm:ss") + "\n" + ev.Text;
            string a = ev.Advice;
            if (a.Length > 0) t += "\n→ " + a;
            return t.Length <= DiscordLimit ? t : t.Substring(0, DiscordLimit);
        }

        static string Summary(List<Item> batch, int dropped)
        {
            var sb = new StringBuilder();
            if (dropped > 0) sb.Append("※送信待ちが多すぎたため、これより前の情報 ").Append(dropped).Append(" 件は省略しました\n");

            int shown = 0;
            bool first = true;
            foreach (var it in batch)
            {
                var e = it.Ev;
                string line;
                if (!string.IsNullOrEmpty(e.DiscordBody))
                    line = e.DiscordBody;
                else if (IsPosition(e))
                    line = e.Pos == null ? "ℹ️ " + PositionLine(e) : PositionText(e);
                else
                {
                    // Only the first line of the text, cut to 80 characters plus an ellipsis, so
                    // many items fit in one post.
                    string body = e.Text ?? "";
                    int nl = body.IndexOf('\n');
                    if (nl >= 0) body = body.Substring(0, nl);
                    if (body.Length > 80) body = body.Substring(0, 80) + "…";
                    line = Icon(e.Level) + " " + e.At.ToString("HH:mm:ss") + " " + e.Title + (body.Length > 0 ? " — " + body : "");
                }

                string add = (first ? "" : "\n\n") + line;
                // Stops at the first line that would pass the limit minus 40. With 1800 characters
                // used, a 100-character line gives 1900 > 1860, so it stops there.
                if (sb.Length + add.Length > DiscordLimit - 40) break;
                sb.Append(add);
                shown++;
                first = false;
            }

            // The count line reports the items left out, including those after the stopping line.
            if (shown < batch.Count)
                sb.Append("\n\n…ほか ").Append(batch.Count - shown).Append(" 件（明細は画面の「通知」タブ）");

            return sb.ToString();
        }

        static double Num(string s)
        {
            double v;
            // Returns -1 for missing or unparsable text, which callers treat as no value.
            // Invariant culture keeps "1.5" parsing the same on any locale.
            return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : -1;
        }

        string Discord(string url, string body, out double retryAfter, out int remaining, out double resetAfter)
        {
            // Defaults mean no retry wait and no rate-limit data, which SendDiscord reads as a
            // normal gap.
            retryAfter = 0; remaining = -1; resetAfter = -1;
            try
            {
                var ser = new JavaScriptSerializer();
                // The body is sent as the JSON "content" field.
                byte[] data = Encoding.UTF8.GetBytes(ser.Serialize(new Dictionary<string, object> { { "content", body } }));
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.UserAgent = "copytrade-monitor/1.0";
                req.Timeout = 10000;
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    // A missing header gives -1.
                    remaining = (int)Num(resp.Headers["X-RateLimit-Remaining"]);
                    resetAfter = Num(resp.Headers["X-RateLimit-Reset-After"]);
                    // The text starts with OK, which SendDiscord and ResultJp test for.
                    return "OK(" + (int)resp.StatusCode + ")";
                }
            }
            catch (WebException wex)
            {
                var resp = wex.Response as HttpWebResponse;
                // For 429 the wait comes from the JSON retry_after, else the Retry-After header,
                // else 5 s, capped at 120 s.
                if (resp != null && resp.StatusCode == (HttpStatusCode)429)
                {
                    double ra = -1;
                    try
                    {
                        using (var sr = new StreamReader(resp.GetResponseStream()))
                        {
                            var m = Regex.Match(sr.ReadToEnd(), "\"retry_after\"\\s*:\\s*([0-9.]+)");
                            if (m.Success) ra = Num(m.Groups[1].Value);
                        }
                    }
                    catch (Exception) { }
                    if (ra <= 0) ra = Num(resp.Headers["Retry-After"]);
                    if (ra <= 0) ra = 5;
                    retryAfter = Math.Min(ra, 120);
                }
                // A reply with a status gives "NG: " then the number and a space, which FailHint
                // matches at the start.
                string ng = "NG: " + (resp != null ? ((int)resp.StatusCode).ToString() + " " : "") + wex.Message;
                // The error answer is closed so that its pooled connection is freed.
                if (resp != null) resp.Close();
                return ng;
            }
            catch (Exception e) { return "NG: " + e.Message; }
        }

        string Mail(SmtpConfig s, string subject, string body)
        {
            try
            {
                // Falls back to the login user when no sender is set.
                string from = string.IsNullOrEmpty(s.from) ? s.user : s.from;
                var msg = new System.Net.Mail.MailMessage();
                msg.From = new System.Net.Mail.MailAddress(from);
                // Recipients are comma-separated, and blank entries are skipped.
                foreach (string to in s.to.Split(','))
                    if (to.Trim().Length > 0) msg.To.Add(to.Trim());
                msg.Subject = "[コピートレードEA監視エージェント] " + subject;
                msg.SubjectEncoding = Encoding.UTF8;
                msg.Body = body;
                msg.BodyEncoding = Encoding.UTF8;

                // A port of zero or less uses 587.
                using (var cl = new System.Net.Mail.SmtpClient(s.host, s.port <= 0 ? 587 : s.port))
                {
                    cl.EnableSsl = true;
                    cl.Timeout = 15000;
                    if (!string.IsNullOrEmpty(s.user))
                        cl.Credentials = new NetworkCredential(s.user, s.password ?? "");
                    cl.Send(msg);
                }
                return "OK";
            }
            catch (Exception e) { return "NG: " + e.Message; }
        }

        void AppendRecord(NotifyRecord r)
        {
            // The month in the file name comes from the current time, not the record's time.
            // Newlines in the text become " / " so each record stays on one tab-separated line.
            string path = Path.Combine(AppConfig.RecordDir, "notify_" + DateTime.Now.ToString("yyyyMM") + ".log");
            RecordWriter.Append(path, string.Format("{0}\t{1}\t{2}\t{3}\t{4}\r\n",
                r.At.ToString("yyyy-MM-dd HH:mm:ss"), r.Level, r.Title, (r.Text ?? "").Replace("\n", " / "), r.Result));
        }

        class Item
        {
            public MonEvent Ev;
            public NotifyRecord Rec;
            public string Discord;      // null=送らない / ""=送信中 / それ以外=結果
            /// <summary>
            /// Same null, empty or result meaning as Discord.
            /// </summary>
            public string Mail;
            public bool Logged;
            public bool Paused;          // Discord を止めているのに Discord 宛てだった → 記録に出す
        }

    }
}
