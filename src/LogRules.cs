using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CopyTradeMonitor
{
    // 端末 1 つ分の EA のログ（MQL4/5 の Logs）を読み、日ごとの件数と通知を作る。
    public class LogRules
    {
        // Line forms, as the message column of the log line ("：" is the full-width colon):
        //   注文：スレーブチケット S <- マスターチケット M [(SYMBOL)]  slave copied  -> Open, Role Slave
        //   決済：スレーブチケット S <- マスターチケット M [(SYMBOL)]  slave closed  -> Close, Role Slave
        //   見送り：マスターチケット M 理由                           slave skipped -> Skip, Info slave-skip-{id}-M, Role Slave
        //   マスター応答なし：12.3 秒      MT_Sync_ was not updated  -> Stall, MasterStall, MaxStallSec, Warn {id}-mstall
        //                                  (and Warn {id}-stallburst, at most once an hour, when the stalls of the
        //                                  last hour reach StallPerHour), Role Slave
        //   スレーブ応答なし：12.3 秒      the slave's own timer was held up -> Warn {id}-selfstall, Role Slave
        //   バーチャル決済：スレーブチケット S 理由  the EA closed by itself  -> Close, Warn {id}-virtual, Role Slave
        //   設定エラー：内容               -> Critical {id}-config-{tag}
        //   致命的エラー：内容             -> Critical {id}-crit-{tag}
        //   エラー：内容                   -> Error, Warn slave-error-{id}
        //   警告：内容                     -> Warn slave-warn-{id}
        //   MT_Sync_{口座} に書き込み開始  -> Role Master
        //   MT_Sync_{口座} の読み込み開始  -> Role Slave
        // Role rule: both EAs name MT_Sync_, so only the write line ("に書き込み開始") makes the
        // terminal a master; the read line and every slave form above make it a slave. The latest
        // such line wins. Config, critical, error and warning lines leave Role as it is.
        // {id} is TerminalInfo.Key; {tag} is the first run of letters and digits of the content.
        // The copy form is read exactly as LogCompare reads it (anywhere in the message); the other
        // forms start the message, and the four note forms are tried first.
        private static readonly Regex RxNote = new Regex(@"^(設定エラー|致命的エラー|エラー|警告)：\s*(.*)$", RegexOptions.Compiled);
        private static readonly Regex RxSync = new Regex(@"^MT_Sync_\d+ (に書き込み|の読み込み)開始", RegexOptions.Compiled);
        private static readonly Regex RxOpen = new Regex(@"注文：スレーブチケット (\d+) <- マスターチケット (\d+)(?: \(([^)]*)\))?", RegexOptions.Compiled);
        private static readonly Regex RxClose = new Regex(@"^決済：スレーブチケット (\d+) <- マスターチケット (\d+)", RegexOptions.Compiled);
        private static readonly Regex RxSkip = new Regex(@"^見送り：マスターチケット (\d+)\s*(.*)$", RegexOptions.Compiled);
        private static readonly Regex RxStall = new Regex(@"^(マスター|スレーブ)応答なし：\s*(\d+(?:\.\d+)?)\s*秒", RegexOptions.Compiled);
        private static readonly Regex RxVirtual = new Regex(@"^バーチャル決済：", RegexOptions.Compiled);

        public readonly TerminalInfo Terminal;
        public readonly string Label;
        public int StallPerHour;
        public string Role = "";
        public bool Demoted;

        private readonly string _id;
        private DailyCounts _counts = new DailyCounts();
        private DateTime _day = DateTime.Today;
        private readonly List<DateTime> _stalls = new List<DateTime>();
        private DateTime _burstAt = DateTime.MinValue;

        public LogRules(TerminalInfo t, int stallPerHour)
        {
            Terminal = t;
            Label = t.Label;
            StallPerHour = stallPerHour;
            _id = t.Key;
        }

        // The counts of the current day. The log line carries no date, so the clock decides
        // when a new day starts with fresh counts.
        public DailyCounts Counts
        {
            get
            {
                DateTime today = DateTime.Today;
                if (today != _day)
                {
                    _day = today;
                    _counts = new DailyCounts();
                }
                return _counts;
            }
        }

        public IEnumerable<MonEvent> Feed(LogRecord rec)
        {
            var events = new List<MonEvent>();
            if (rec == null || string.IsNullOrEmpty(rec.Msg)) return events;
            string msg = rec.Msg;
            DailyCounts c = Counts;
            Match m;

            if ((m = RxNote.Match(msg)).Success)
            {
                string kind = m.Groups[1].Value;
                string body = m.Groups[2].Value;
                if (kind == "設定エラー")
                    events.Add(MonEvent.Make(Level.Critical, _id + "-config-" + Tag(body), "EA の設定エラー（" + Label + "）", Text(rec)));
                else if (kind == "致命的エラー")
                    events.Add(MonEvent.Make(Level.Critical, _id + "-crit-" + Tag(body), "EA の重大なエラー（" + Label + "）", Text(rec)));
                else if (kind == "エラー")
                {
                    c.Error++;
                    events.Add(MonEvent.Make(Level.Warn, "slave-error-" + _id, "スレーブのエラー（" + Label + "）", Text(rec)));
                }
                else
                    events.Add(MonEvent.Make(Level.Warn, "slave-warn-" + _id, "スレーブの警告（" + Label + "）", Text(rec)));
            }
            else if ((m = RxSync.Match(msg)).Success)
            {
                Role = m.Groups[1].Value == "に書き込み" ? "Master" : "Slave";
            }
            else if (RxOpen.IsMatch(msg))
            {
                Role = "Slave";
                c.Open++;
            }
            else if (RxClose.IsMatch(msg))
            {
                Role = "Slave";
                c.Close++;
            }
            else if ((m = RxSkip.Match(msg)).Success)
            {
                Role = "Slave";
                c.Skip++;
                events.Add(MonEvent.Make(Level.Info, "slave-skip-" + _id + "-" + m.Groups[1].Value,
                    "コピー見送り（" + Label + "）", Text(rec)));
            }
            else if ((m = RxStall.Match(msg)).Success)
            {
                Role = "Slave";
                double sec = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                if (m.Groups[1].Value == "スレーブ")
                    events.Add(MonEvent.Make(Level.Warn, _id + "-selfstall", "スレーブの処理が停止（" + Label + "）", Text(rec)));
                else
                {
                    c.Stall++;
                    c.MasterStall++;
                    if (sec > c.MaxStallSec) c.MaxStallSec = sec;
                    events.Add(MonEvent.Make(Level.Warn, _id + "-mstall", "マスター応答なし（" + Label + "）", Text(rec)));
                    MonEvent burst = Burst(LineTime(rec.Time));
                    if (burst != null) events.Add(burst);
                }
            }
            else if (RxVirtual.IsMatch(msg))
            {
                Role = "Slave";
                c.Close++;
                events.Add(MonEvent.Make(Level.Warn, _id + "-virtual", "バーチャル決済（" + Label + "）", Text(rec)));
            }
            return events;
        }

        // Master stalls of the last hour, by line time. Once the count reaches StallPerHour one
        // event is raised, and no other until an hour after it.
        private MonEvent Burst(DateTime at)
        {
            _stalls.Add(at);
            _stalls.RemoveAll(x => x <= at.AddHours(-1));
            if (StallPerHour < 1 || _stalls.Count < StallPerHour || (at - _burstAt).TotalHours < 1) return null;
            _burstAt = at;
            return MonEvent.Make(Level.Warn, _id + "-stallburst", "マスター応答なしが多発（" + Label + "）",
                string.Format("直近 1 時間にマスター応答なしが {0} 回ありました（しきい値 {1} 回）。", _stalls.Count, StallPerHour));
        }

        // The line time ("HH:mm:ss.fff") on today's date; a time more than an hour ahead of the
        // clock was written before midnight. Without a readable time, the clock is used.
        private static DateTime LineTime(string time)
        {
            DateTime now = DateTime.Now;
            TimeSpan ts;
            if (!TimeSpan.TryParse(time ?? "", CultureInfo.InvariantCulture, out ts) || ts < TimeSpan.Zero || ts.TotalDays >= 1)
                return now;
            DateTime at = now.Date + ts;
            if (at > now.AddHours(1)) at = at.AddDays(-1);
            return at;
        }

        private static string Text(LogRecord rec)
        {
            return rec.Time + " " + rec.Source + "\n" + rec.Msg;
        }

        // The first run of letters and digits in the content, at most 20 characters, so that the
        // same problem keeps the same key.
        private static string Tag(string body)
        {
            var sb = new StringBuilder();
            foreach (char ch in body)
            {
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
                else if (sb.Length > 0) break;
                if (sb.Length >= 20) break;
            }
            return sb.Length > 0 ? sb.ToString() : "line";
        }
    }
}
