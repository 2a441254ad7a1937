/*
 * Reads terminal journal logs and EA logs from each discovered MT4/MT5 data folder, rebuilds every
 * terminal's trades keyed by ticket, and joins them into rows that pair a master trade with the
 * slave trade copied from it. Load drives the flow. For each folder, ParseJournal fills a ticket
 * map: MT4 open and close lines go in directly, while MT5 request, order-done and deal lines are
 * correlated through a request queue and a pending-deal list. ParseExpert then collects copy links
 * and the slave log's last timestamp. Finish derives price gaps, delays and a state per row, Pairs
 * and ForPair group rows by master account and slave terminal, and ExportCsv writes rows out. Only
 * static readonly regexes and constants are shared, so no state carries between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace CopyTradeMonitor
{
    /// <summary>
    /// 端末別のログからマスターの約定とスレーブの約定を照合する。
    /// スレーブEAのログのコメント「注文：スレーブチケット S <- マスターチケット M」でつなぎ、
    /// 直前の MT_Sync_ に現れたマスター口座IDも添える。
    /// </summary>
    public static class LogCompare
    {
        /// <summary>
        /// Captures hours, minutes, seconds and milliseconds from a tab-delimited time field. The
        /// line holds only the time of day, so the date comes from the file name.
        /// </summary>
        private static readonly Regex RxTime = new Regex(@"\t(\d\d):(\d\d):(\d\d)\.(\d{3})\t", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the slave ticket and group 2 the master ticket. Optional group 3 is the text
        /// in parentheses after them, which becomes the row's symbol.
        /// </summary>
        private static readonly Regex RxLink = new Regex(@"注文：スレーブチケット (\d+) <- マスターチケット (\d+)(?: \(([^)]*)\))?", RegexOptions.Compiled);
        /// <summary>
        /// The digits after MT_Sync_ are taken as the master account. ParseExpert keeps the last
        /// one seen and stamps it on later links.
        /// </summary>
        private static readonly Regex RxSync = new Regex(@"MT_Sync_(\d+)", RegexOptions.Compiled);

        // MT4
        private static readonly Regex Rx4Open = new Regex(@"'(\d+)': order was opened : #(\d+) (buy|sell) ([\d.]+) (\S+) at ([\d.]+)", RegexOptions.Compiled);
        /// <summary>
        /// Group 2 is the ticket looked up in the map and group 7 the close price. The greedy .*
        /// skips whatever lies between the open price and the close text.
        /// </summary>
        private static readonly Regex Rx4Close = new Regex(@"'(\d+)': order #(\d+) (buy|sell) ([\d.]+) (\S+) at ([\d.]+) .*closed at price ([\d.]+)", RegexOptions.Compiled);

        // MT5/MQL5
        private static readonly Regex Rx5Req = new Regex(@"'(\d+)': market (buy|sell) ([\d.]+) ([^,\s]+)(?:, close #(\d+)| sl: ([\d.]+) tp: ([\d.]+))?", RegexOptions.Compiled);
        /// <summary>
        /// Group 2 is the order number and group 5 the execution time in ms. ParseJournal subtracts
        /// that time from the line time to estimate when the request was sent.
        /// </summary>
        private static readonly Regex Rx5Done = new Regex(@"'(\d+)': order #(\d+) (buy|sell) [\d.]+ / [\d.]+ (\S+) at \S+ done in ([\d.]+) ms", RegexOptions.Compiled);
        /// <summary>
        /// The deal's own number is not captured. Group 6, the order it is based on, becomes the
        /// ticket under which an opening deal is stored.
        /// </summary>
        private static readonly Regex Rx5Deal = new Regex(@"'(\d+)': deal #\d+ (buy|sell) ([\d.]+) (\S+) at ([\d.]+) done \(based on order #(\d+)\)", RegexOptions.Compiled);
        /// <summary>
        /// Only the new SL and TP after the arrow are captured (groups 3 and 4); the old values are
        /// matched and discarded.
        /// </summary>
        private static readonly Regex Rx5Modify = new Regex(@"'(\d+)': modify #(\d+) (?:buy|sell) [\d.]+ \S+ sl: [\d.]+, tp: [\d.]+ -> sl: ([\d.]+), tp: ([\d.]+)", RegexOptions.Compiled);
        /// <summary>
        /// Same shape as Rx5Req without SL/TP, so a failed or rejected request can be matched back
        /// to a queued request with the same account, side, symbol and position.
        /// </summary>
        private static readonly Regex Rx5Fail = new Regex(@"'(\d+)': (?:failed|rejected) market (buy|sell) ([\d.]+) ([^,\s]+)(?:, close #(\d+))?", RegexOptions.Compiled);

        /// <summary>
        /// Three-letter codes that SymbolCore and PipSize accept as one half of a currency pair.
        /// </summary>
        private static readonly HashSet<string> Currencies = new HashSet<string> { "USD", "EUR", "JPY", "GBP", "AUD", "NZD", "CAD", "CHF", "SGD", "HKD", "CNH", "MXN", "ZAR", "TRY", "SEK", "NOK", "DKK", "PLN", "HUF", "CZK", "THB" };
        /// <summary>
        /// Searched in this order by SymbolCore, and the first one found in the symbol wins.
        /// </summary>
        private static readonly string[] Metals = { "XAU", "XAG", "GOLD", "SILVER" };

        /// <summary>
        /// Largest gap, in ms, between a request's time and an order's estimated send time for the
        /// two to be paired.
        /// </summary>
        private const double DoneMatchMs = 1000;
        /// <summary>
        /// Seconds a deal may wait in the pending list for its order-done line before
        /// ApplyUnmatched settles it.
        /// </summary>
        private const double DealWaitSec = 2;
        /// <summary>
        /// When a new request line arrives, queued requests older than this many seconds are
        /// dropped.
        /// </summary>
        private const double ReqKeepSec = 60;
        /// <summary>
        /// In ForPair, unmatched master trades opened within this many seconds before the slave
        /// log's last line count as waiting rather than skipped.
        /// </summary>
        private const double LogWaitSec = 30;
        /// <summary>
        /// A slave log whose last line is this many hours old or more is not treated as live, so no
        /// waiting state is applied.
        /// </summary>
        private const double LogStaleHours = 2;

        /// <summary>
        /// One copy record from a slave EA log: the slave terminal and ticket it was made on, and
        /// the master ticket and account it came from.
        /// </summary>
        private class Link
        {
            public string SlaveTerminal;
            public string SlaveTerminalName;
            public string SlaveTicket;
            public string MasterTicket;
            public string MasterAccount;
            public string Symbol;
            /// <summary>
            /// Time of the EA log line, or the file's midnight when the line has no parsable time.
            /// </summary>
            public DateTime At;
        }

        /// <summary>
        /// An MT5 market request waiting for its order-done line. Position is the ticket being
        /// closed, or null for an opening request.
        /// </summary>
        private class Req
        {
            public string Account;
            public string Side;
            public string Symbol;
            public string Position;
            public double SL;
            public double TP;
            public DateTime At;
            /// <summary>
            /// Set once the request is paired with an order; all lookups skip used requests.
            /// </summary>
            public bool Used;
        }

        /// <summary>
        /// An MT5 deal line. Order links it to its request through reqByOrder and becomes the
        /// ticket when the deal opens a trade.
        /// </summary>
        private class Deal
        {
            public string Account;
            public string Side;
            public string Symbol;
            public string Order;
            public double Lots;
            public double Price;
            public DateTime At;
        }

        /// <summary>
        /// Parses with the invariant culture so '.' is the decimal point under any system locale.
        /// Unparsable text gives 0, which ApplyUnmatched treats as no SL/TP level.
        /// </summary>
        private static double D(string s)
        {
            double v;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>自分でファイルを開いて、MT4が書き込んでいる最中でも読めるようにする。</summary>
        private static string[] ReadLines(string path)
        {
            byte[] bytes;
            // FileShare.ReadWrite | Delete lets the read proceed while another process still holds
            // the log open for writing.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // The buffer is sized from the length at open time, so bytes appended after that
                // are not read.
                bytes = new byte[fs.Length];
                int got = 0, n;
                while (got < bytes.Length && (n = fs.Read(bytes, got, bytes.Length - got)) > 0) got += n;
                // If the stream ends early, the buffer is trimmed to the bytes actually read.
                if (got < bytes.Length) Array.Resize(ref bytes, got);
            }
            string text;
            // A leading FF FE marks UTF-16 little-endian. The two mark bytes are skipped and the
            // rest is rounded down to an even count, e.g. 11 bytes decode bytes 2 to 9 (8 bytes, 4
            // chars).
            if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
                text = Encoding.Unicode.GetString(bytes, 2, (bytes.Length - 2) & ~1);
            else
                text = Encoding.Default.GetString(bytes);
            // Splits on LF only, so lines from CRLF files keep a trailing '\r'. ParseJournal trims
            // it; the patterns used in ParseExpert do not depend on the line end.
            return text.Split('\n');
        }

        /// <summary>
        /// Accepts only names exactly 12 characters long whose first 8 characters form a yyyyMMdd
        /// date, such as eight digits plus ".log". On failure it returns false and day is reset.
        /// </summary>
        private static bool FileDate(string path, out DateTime day)
        {
            day = DateTime.MinValue;
            string name = Path.GetFileName(path);
            return name.Length == 12 && DateTime.TryParseExact(name.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day);
        }

        /// <summary>
        /// Adds the captured time of day to the file's date, e.g. 14:03:07.250 gives day + 14 h 3
        /// min 7.25 s. Without a time field it returns false and leaves at equal to day.
        /// </summary>
        private static bool LineTime(string line, DateTime day, out DateTime at)
        {
            at = day;
            Match m = RxTime.Match(line);
            if (!m.Success) return false;
            at = day.AddHours(int.Parse(m.Groups[1].Value)).AddMinutes(int.Parse(m.Groups[2].Value))
                    .AddSeconds(int.Parse(m.Groups[3].Value)).AddMilliseconds(int.Parse(m.Groups[4].Value));
            return true;
        }

        /// <summary>
        /// Lists log files in dir whose names carry a date on or after start, ordered by name. A
        /// missing folder gives an empty list, and errors while listing are swallowed rather than
        /// failing the whole load.
        /// </summary>
        private static List<string> DatedFiles(string dir, DateTime start)
        {
            var list = new List<string>();
            if (!Directory.Exists(dir)) return list;
            try
            {
                // The wildcard can let other names through; FileDate's length and date checks are
                // what actually filter.
                foreach (string f in Directory.GetFiles(dir, "????????.log"))
                {
                    DateTime day;
                    if (FileDate(f, out day) && day >= start) list.Add(f);
                }
            }
            catch (Exception) { }
            // An ordinal sort of the dated names puts the oldest file first. ParseExpert relies on
            // this so the carried master account flows from earlier days to later ones.
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        // ===== 銘柄の照合 =====

        /// <summary>ブローカーの接尾を除いた銘柄。接尾は 1 字・英字にかぎらない(EURUSD.r は r、EURUSD-STD は -STD)。</summary>
        public static string SymbolCore(string symbol)
        {
            // Upper-cases the symbol and keeps only its first run of letters and digits, so
            // "eurusd.r" becomes "EURUSD" and anything after '.', '-' or '_' is dropped.
            string u = (symbol ?? "").ToUpperInvariant();
            Match m = Regex.Match(u, @"[A-Z0-9]+");
            string c = m.Success ? m.Value : "";
            // 通貨2つを連ねた 6 文字を探す
            for (int i = 0; i + 6 <= c.Length; i++)
            {
                if (Currencies.Contains(c.Substring(i, 3)) && Currencies.Contains(c.Substring(i + 3, 3))) return c.Substring(i, 6);
            }
            // 金属: XAU / GOLD など。直後に通貨が続けばそれも含める
            foreach (string m2 in Metals)
            {
                // Tried only when no pair was found. XAUUSDPRO gives XAUUSD because USD follows
                // XAU; GOLDM gives GOLD because no three-letter currency follows.
                int p = c.IndexOf(m2, StringComparison.Ordinal);
                if (p >= 0)
                {
                    int q = p + m2.Length;
                    if (q + 3 <= c.Length && Currencies.Contains(c.Substring(q, 3))) q += 3;
                    return c.Substring(p, q - p);
                }
            }
            // A symbol that is neither a pair nor a metal, e.g. an index name, is returned as the
            // cleaned core.
            return c;
        }

        /// <summary>1 pip の値(価格の刻み)。6字通貨と金属の既定、指定が有れば上書き優先。</summary>
        public static double PipSize(string symbol, Dictionary<string, double> overrides)
        {
            string core = SymbolCore(symbol);
            if (overrides != null)
            {
                // A positive override matches either the raw symbol or its core, ignoring case,
                // and the first such entry in enumeration order wins. Zero or negative overrides
                // are ignored.
                foreach (var kv in overrides)
                    if (kv.Value > 0 && (string.Equals(kv.Key, symbol, StringComparison.OrdinalIgnoreCase) || string.Equals(kv.Key, core, StringComparison.OrdinalIgnoreCase)))
                        return kv.Value;
            }
            // Pairs quoted in JPY, HUF or THB use 0.01 and other pairs 0.0001, e.g. GBPJPY.x has
            // core GBPJPY and gets 0.01.
            if (core.Length == 6 && Currencies.Contains(core.Substring(0, 3)) && Currencies.Contains(core.Substring(3, 3)))
                return (core.EndsWith("JPY") || core.EndsWith("HUF") || core.EndsWith("THB")) ? 0.01 : 0.0001;
            if (core.StartsWith("XAU") || core.StartsWith("GOLD")) return 0.1;
            if (core.StartsWith("XAG") || core.StartsWith("SILVER")) return 0.01;
            // Anything unrecognised falls back to a pip of 1, which leaves pip values in raw price
            // units.
            return 1;
        }

        // ===== 読み込み =====

        /// <summary>指定: days は取る日数（1 以下 = 今日のみ）、extraDirs は既定の場所以外に辿るデータフォルダ</summary>
        public static CompareResult Load(int days)
        {
            // The shorter overloads pass null for pip overrides and extra folders.
            return Load(days, null);
        }
        public static CompareResult Load(int days, Dictionary<string, double> pipOverrides)
        {
            return Load(days, pipOverrides, null);
        }
        public static CompareResult Load(int days, Dictionary<string, double> pipOverrides, IEnumerable<string> extraDirs)
        {
            CompareResult res = new CompareResult();
            // The window starts at midnight. days of 1 or less means today only; days = 3 covers
            // today and the two days before.
            DateTime start = DateTime.Today.AddDays(-(Math.Max(1, days) - 1));

            List<DataFolder> folders = TerminalDiscovery.Folders(extraDirs);
            if (folders.Count == 0)
            {
                res.Notes.Add("MT4/5 のデータフォルダが見つかりません（" + TerminalDiscovery.BaseDir + "）。");
                return res;
            }

            // 端末ID → (チケット → 約定)
            var trades = new Dictionary<string, Dictionary<string, JTrade>>();
            // Copy links gathered from the EA logs of all folders.
            var links = new List<Link>();

            foreach (DataFolder folder in folders)
            {
                string dir = folder.Dir, id = folder.Id, name = folder.Name;
                // A folder counts as a terminal only if at least one of its log files parsed.
                bool any = false;
                // Tickets are unique only within a terminal, so each folder gets its own map,
                // shared across that folder's days.
                var map = new Dictionary<string, JTrade>();
                foreach (string p in DatedFiles(Path.Combine(dir, "logs"), start))
                {
                    try
                    {
                        // Journal files come oldest first, so a close line on a later day finds
                        // the trade opened on an earlier one.
                        ParseJournal(p, id, name, map);
                        res.Files++;
                        any = true;
                    }
                    catch (Exception ex)
                    {
                        res.Notes.Add(name + " の操作ログを読めません（" + Path.GetFileName(p) + "）: " + ex.Message);
                    }
                }
                // Terminals with no trades are left out, so the master search below never visits
                // them.
                if (map.Count > 0) trades[id] = map;

                // Latest timestamp across this terminal's MQL4 and MQL5 EA logs together.
                DateTime logEnd = DateTime.MinValue;
                foreach (string mql in new[] { "MQL4", "MQL5" })
                {
                    // The master account carries across this folder's days in date order but
                    // restarts for each MQL folder. A link gets the last MT_Sync_ account seen
                    // before it, possibly from an earlier file.
                    string masterAccount = "";
                    foreach (string p in DatedFiles(Path.Combine(dir, mql, "Logs"), start))
                    {
                        try
                        {
                            ParseExpert(p, id, name, links, ref masterAccount, ref logEnd);
                            res.Files++;
                            any = true;
                        }
                        catch (Exception ex)
                        {
                            res.Notes.Add(name + " のエキスパートログを読めません（" + Path.GetFileName(p) + "）: " + ex.Message);
                        }
                    }
                }
                // Only terminals whose EA logs had a timed line get an entry; ForPair uses it to
                // decide whether to apply the waiting state.
                if (logEnd > DateTime.MinValue) res.SlaveLogEnd[id] = logEnd;
                if (any) res.Terminals++;
            }
            res.Links = links.Count;

            // Keys are account:ticket, since the same ticket number can exist in different
            // accounts.
            var matchedMasters = new HashSet<string>();
            var masterAccounts = new HashSet<string>();
            foreach (Link lk in links)
            {
                // Symbol starts from the link's parenthesised text; Finish fills it from the
                // trades when that is empty.
                var row = new CompareRow { MasterTicket = lk.MasterTicket, SlaveTicket = lk.SlaveTicket, SlaveTerminal = lk.SlaveTerminalName, SlaveTerminalId = lk.SlaveTerminal, Symbol = lk.Symbol ?? "", MasterAccount = lk.MasterAccount, At = lk.At };
                Dictionary<string, JTrade> slaveMap;
                // The slave trade is looked up only in the terminal that wrote the link, by slave
                // ticket; Slave stays null if that terminal has no such ticket.
                if (trades.TryGetValue(lk.SlaveTerminal, out slaveMap)) slaveMap.TryGetValue(lk.SlaveTicket, out row.Slave);
                // マスターの約定はスレーブ以外の端末から、口座が分かっていれば口座も一致するものを取る
                foreach (var kv in trades)
                {
                    JTrade mt;
                    // The slave's own terminal is skipped. The first other terminal holding the
                    // ticket in enumeration order is used.
                    if (kv.Key == lk.SlaveTerminal || !kv.Value.TryGetValue(lk.MasterTicket, out mt)) continue;
                    // When the link carries a master account, a trade from a different account is
                    // rejected; an empty account accepts any.
                    if (lk.MasterAccount.Length > 0 && mt.Account != lk.MasterAccount) continue;
                    row.Master = mt;
                    break;
                }
                if (row.Master != null)
                {
                    // The found trade's account replaces the link's, so a link logged before any
                    // MT_Sync_ line still gets an account.
                    row.MasterAccount = row.Master.Account;
                    matchedMasters.Add(row.Master.Account + ":" + row.Master.Ticket);
                }
                // Collects accounts known to be masters; their trades without any link are added
                // as rows below.
                if (row.MasterAccount.Length > 0) masterAccounts.Add(row.MasterAccount);
                Finish(row);
                res.Rows.Add(row);
            }

            // マスター口座の約定のうち、コピーの記録が無いもの
            foreach (var kv in trades)
            {
                foreach (JTrade t in kv.Value.Values)
                {
                    // Every trade in a known master account that matched no link becomes a row
                    // with no slave, which Finish marks as a skipped copy. Such trades can come
                    // from any terminal.
                    if (!masterAccounts.Contains(t.Account) || matchedMasters.Contains(t.Account + ":" + t.Ticket)) continue;
                    var row = new CompareRow { Master = t, MasterAccount = t.Account, MasterTicket = t.Ticket };
                    Finish(row);
                    res.Rows.Add(row);
                }
            }

            foreach (CompareRow r in res.Rows)
            {
                // Pip size is set per row from its symbol. PipSizes keeps the first value seen for
                // each core.
                r.Pip = PipSize(r.Symbol, pipOverrides);
                string core = SymbolCore(r.Symbol);
                if (core.Length > 0 && !res.PipSizes.ContainsKey(core)) res.PipSizes[core] = r.Pip;
            }
            // Newest first by At, which Finish took from the master's open time, else the slave's,
            // else the link time.
            res.Rows.Sort(delegate(CompareRow x, CompareRow y) { return y.At.CompareTo(x.At); });

            if (res.Files == 0)
                res.Notes.Add("この期間のログがありません。");
            else if (links.Count == 0)
                res.Notes.Add("この期間のスレーブEAのログに、コピーの記録（「注文：スレーブチケット … <- マスターチケット …」）がありません。");
            return res;
        }

        /// <summary>ペアは【マスター口座 × スレーブ端末】。この組で マスター→スレーブ と スレーブ→マスター に読み分ける。</summary>
        public static List<ComparePair> Pairs(List<CompareRow> rows)
        {
            // Keys are master account + "|" + slave terminal id; rows without a slave terminal are
            // handled in the second pass.
            var map = new Dictionary<string, ComparePair>();
            // For each slave terminal, how many rows show each slave account; used to label the
            // pair with the most frequent one.
            var learned = new Dictionary<string, Dictionary<string, int>>();
            var masters = new HashSet<string>();
            foreach (CompareRow r in rows)
            {
                if (r.SlaveTerminalId.Length == 0) continue;
                // Accounts with at least one slave-side row. Their unlinked trades appear inside
                // those pairs through ForPair instead of in a separate pair.
                masters.Add(r.MasterAccount);
                string key = r.MasterAccount + "|" + r.SlaveTerminalId;
                ComparePair p;
                if (!map.TryGetValue(key, out p)) map[key] = p = new ComparePair { Master = r.MasterAccount, SlaveId = r.SlaveTerminalId, SlaveLabel = r.SlaveTerminal };
                if (r.Slave != null && !string.IsNullOrEmpty(r.Slave.Account))
                {
                    Dictionary<string, int> acs;
                    if (!learned.TryGetValue(r.SlaveTerminalId, out acs)) learned[r.SlaveTerminalId] = acs = new Dictionary<string, int>();
                    int c; acs.TryGetValue(r.Slave.Account, out c); acs[r.Slave.Account] = c + 1;
                }
            }
            // どのスレーブ端末とも組にならなかったマスター口座は、口座ごとに１つに束ねて表に出す
            foreach (CompareRow r in rows)
            {
                // Master-only rows whose account never reached any slave terminal are gathered
                // into one pair per account with an empty SlaveId.
                if (r.SlaveTerminalId.Length != 0 || masters.Contains(r.MasterAccount)) continue;
                string key = r.MasterAccount + "|";
                if (!map.ContainsKey(key)) map[key] = new ComparePair { Master = r.MasterAccount };
            }
            List<ComparePair> list = new List<ComparePair>(map.Values);
            foreach (ComparePair p in list)
            {
                // 端末で最も多く現れたスレーブ口座を表示名に添える
                Dictionary<string, int> acs;
                if (learned.TryGetValue(p.SlaveId, out acs))
                {
                    string best = null; int bc = 0;
                    // Strictly greater keeps the first account to reach the top count, so with A=3
                    // and B=3 whichever enumerates first wins.
                    foreach (var kv in acs) if (kv.Value > bc) { best = kv.Key; bc = kv.Value; }
                    if (best != null) { p.SlaveAccount = best; p.SlaveLabel = best + "（" + p.SlaveLabel + "）"; }
                }
                // Count uses ForPair without log end times, so it includes the unlinked master
                // trades shown as skipped.
                p.Count = ForPair(rows, p).Count;
            }
            // Busiest pairs first, with ties broken by ordinal order of the pair's Key.
            list.Sort(delegate(ComparePair x, ComparePair y) { return y.Count != x.Count ? y.Count.CompareTo(x.Count) : string.CompareOrdinal(x.Key, y.Key); });
            return list;
        }

        public static List<CompareRow> ForPair(List<CompareRow> rows, ComparePair pair)
        {
            return ForPair(rows, pair, null);
        }

        /// <summary>ペアに属する行。スレーブ側は端末IDで選ぶ(名前が口座情報の無い日に取り違えないように)。
        /// 同じマスター口座の約定でこの端末へのコピーが無いものは見送りとして加える。
        /// スレーブのログが新しいうちは、ログの末尾の少し前より後の見送りを「ログ待ち」とする。</summary>
        public static List<CompareRow> ForPair(List<CompareRow> rows, ComparePair pair, Dictionary<string, DateTime> logEnd)
        {
            DateTime end;
            // The slave log counts as live when its last line is under LogStaleHours old. A log
            // ending 30 minutes ago is live, and waitFrom becomes 30 seconds before its last line.
            bool live = logEnd != null && pair.SlaveId.Length > 0 && logEnd.TryGetValue(pair.SlaveId, out end) && (DateTime.Now - end).TotalHours < LogStaleHours;
            // When the log is not live, MaxValue means no open time can exceed it, so the waiting
            // state never applies.
            DateTime waitFrom = live ? logEnd[pair.SlaveId].AddSeconds(-LogWaitSec) : DateTime.MaxValue;

            var list = new List<CompareRow>();
            var masters = new HashSet<string>();
            foreach (CompareRow r in rows)
            {
                // Both the master account and the slave terminal id must match; for a master-only
                // pair both the pair's and the row's SlaveId are empty.
                if (r.MasterAccount != pair.Master || r.SlaveTerminalId != pair.SlaveId) continue;
                // In a master-only pair, rows that carry a slave ticket are dropped.
                if (pair.SlaveId.Length == 0 && r.SlaveTicket.Length != 0)
                    continue; // マスター口座だけ(見送りのみ)の行
                list.Add(r);
                // Master tickets already listed, so each master trade appears at most once in the
                // pair.
                if (r.MasterTicket.Length > 0) masters.Add(r.MasterTicket);
            }
            if (pair.SlaveId.Length > 0)
            {
                foreach (CompareRow r in rows)
                {
                    // Other trades of the same master account, linked to another terminal or to
                    // none, are candidates for a skipped row here.
                    if (r.MasterAccount != pair.Master || r.Master == null || r.SlaveTerminalId == pair.SlaveId) continue;
                    // Add returns false when this master ticket is already listed, either as one
                    // of this pair's rows or as an earlier added copy.
                    if (!masters.Add(r.Master.Ticket)) continue;
                    // A fresh row with no slave, so Finish yields the skipped state rather than
                    // the other terminal's result. Pip is copied because Finish does not set it.
                    var n = new CompareRow { Master = r.Master, MasterAccount = r.MasterAccount, MasterTicket = r.Master.Ticket, Pip = r.Pip };
                    Finish(n);
                    // A skip on a trade opened after waitFrom may be a copy not yet logged, so it
                    // is shown muted as waiting. A last slave line at 10:00:40 makes anything
                    // opened after 10:00:10 wait.
                    if (n.State == "コピー見送り" && r.Master.OpenAt > waitFrom)
                    {
                        n.State = "スレーブのログ待ち";
                        n.StateLevel = "muted";
                    }
                    list.Add(n);
                }
            }
            list.Sort(delegate(CompareRow x, CompareRow y) { return y.At.CompareTo(x.At); });
            return list;
        }

        /// <summary>差・遅れ・状態を埋める。</summary>
        private static void Finish(CompareRow r)
        {
            JTrade m = r.Master;
            JTrade s = r.Slave;
            if (m != null)
            {
                // Row time follows the master's open time when there is a master, else the
                // slave's, else the value already on the row.
                r.At = m.OpenAt;
                if (r.Symbol.Length == 0) r.Symbol = m.Symbol;
            }
            else if (s != null)
            {
                r.At = s.OpenAt;
            }
            // Symbol priority: the link text, then the master's symbol, then the slave's.
            if (r.Symbol.Length == 0 && s != null) r.Symbol = s.Symbol;

            if (m != null && s != null)
            {
                // Price difference signed by the slave's Dir and negated, matching the CSV
                // header's "slave favourable +". With Dir 1, master 1.1000 and slave 1.0998 give
                // +0.0002.
                r.OpenAdv = -(s.OpenPrice - m.OpenPrice) * s.Dir;
                // Positive when the slave opened after the master.
                r.OpenDelayMs = (s.OpenAt - m.OpenAt).TotalMilliseconds;
                if (m.ClosePrice.HasValue && s.ClosePrice.HasValue)
                {
                    // Not negated, unlike the open difference: with Dir 1, master close 1.1050 and
                    // slave close 1.1052 give +0.0002.
                    r.CloseAdv = (s.ClosePrice.Value - m.ClosePrice.Value) * s.Dir;
                    r.CloseDelayMs = (s.CloseAt.Value - m.CloseAt.Value).TotalMilliseconds;
                    // The master's Move is negated when the two Dir values differ, so a reversed
                    // copy is compared on the same footing.
                    r.MoveDiff = s.Move.Value - m.Move.Value * (s.Dir == m.Dir ? 1 : -1);
                }
            }

            // The first matching case wins. No slave and no ticket is a skipped copy; a ticket
            // without a trade means the slave journal lacked it; no master means its log is
            // missing. Otherwise both sides' close status decides, and master closed with slave
            // open is critical.
            if (s == null && r.SlaveTicket.Length == 0)
            {
                r.State = "コピー見送り";
                r.StateLevel = "warn";
            }
            else if (s == null)
            {
                r.State = "スレーブの約定ログなし";
                r.StateLevel = "muted";
            }
            else if (m == null)
            {
                r.State = s.ClosePrice.HasValue ? "決済済み（マスターのログなし）" : "保有中（マスターのログなし）";
                r.StateLevel = "muted";
            }
            else if (m.ClosePrice.HasValue && s.ClosePrice.HasValue)
            {
                r.State = "決済済み";
                r.StateLevel = "muted";
            }
            else if (m.ClosePrice.HasValue)
            {
                r.State = "スレーブ未決済";
                r.StateLevel = "critical";
            }
            else if (s.ClosePrice.HasValue)
            {
                r.State = "スレーブのみ決済";
                r.StateLevel = "warn";
            }
            else
            {
                r.State = "保有中";
                r.StateLevel = "info";
            }
            // More than one close event on the slave trade adds a split-close suffix.
            if (s != null && s.CloseCount > 1) r.State += "（分割決済）";
        }

        /// <summary>端末の操作ログ(logs)から約定を読む。MT5 は依頼・注文・約定の行を組み合わせる。</summary>
        private static void ParseJournal(string path, string terminal, string terminalName, Dictionary<string, JTrade> map)
        {
            DateTime day;
            // Without a dated file name there is no day to anchor line times, so the file is
            // skipped.
            if (!FileDate(path, out day)) return;
            // The request queue, order-to-request map and pending deals live only for this file;
            // nothing left in them carries into the next day.
            var reqs = new List<Req>();
            var reqByOrder = new Dictionary<string, Req>();
            var pending = new List<Deal>();

            foreach (string raw in ReadLines(path))
            {
                // Trade lines carry the quoted account followed by "': "; all other lines are
                // skipped before any regex runs.
                if (raw.IndexOf("': ", StringComparison.Ordinal) < 0) continue;
                string line = raw.TrimEnd('\r');
                DateTime at;

                // 注文と結び付かないまま時間の過ぎた約定は、決済などとして片付ける
                if (pending.Count > 0 && LineTime(line, day, out at))
                {
                    // Runs before the current line is handled, and iterating backwards keeps
                    // indexes valid while removing. A deal at 10:00:01.000 is settled once a line
                    // later than 10:00:03.000 appears.
                    for (int i = pending.Count - 1; i >= 0; i--)
                    {
                        if ((at - pending[i].At).TotalSeconds > DealWaitSec)
                        {
                            ApplyUnmatched(pending[i], reqs, map, terminal, terminalName);
                            pending.RemoveAt(i);
                        }
                    }
                }

                Match m;
                if (line.Contains("order was opened"))
                {
                    // An MT4 open is stored directly under its ticket, replacing any earlier entry
                    // with that ticket.
                    m = Rx4Open.Match(line);
                    if (m.Success && LineTime(line, day, out at))
                    {
                        map[m.Groups[2].Value] = new JTrade
                        {
                            Terminal = terminal, TerminalName = terminalName, Platform = "MT4", Account = m.Groups[1].Value, Ticket = m.Groups[2].Value,
                            Side = m.Groups[3].Value, Lots = D(m.Groups[4].Value), Symbol = m.Groups[5].Value, OpenPrice = D(m.Groups[6].Value), OpenAt = at
                        };
                    }
                }
                else if (line.Contains("closed at price"))
                {
                    JTrade t;
                    m = Rx4Close.Match(line);
                    // A close for a ticket not in the map, such as one opened before the window,
                    // is ignored.
                    if (m.Success && LineTime(line, day, out at) && map.TryGetValue(m.Groups[2].Value, out t))
                    {
                        t.ClosePrice = D(m.Groups[7].Value);
                        t.CloseAt = at;
                        // Each close line increments CloseCount so split closes can be recognised;
                        // the latest price and time remain.
                        t.CloseCount++;
                    }
                }
                else if (line.Contains("': failed market ") || line.Contains("': rejected market "))
                {
                    m = Rx5Fail.Match(line);
                    if (m.Success)
                    {
                        string acc = m.Groups[1].Value;
                        string side = m.Groups[2].Value;
                        string sym = m.Groups[4].Value;
                        string pos = m.Groups[5].Success ? m.Groups[5].Value : null;
                        // Removes the first unused queued request with the same account, side,
                        // symbol and position (null for openings), so it cannot pair with another
                        // order's done line.
                        int idx = reqs.FindIndex(r => !r.Used && r.Account == acc && r.Side == side && r.Symbol == sym && r.Position == pos);
                        if (idx >= 0) reqs.RemoveAt(idx);
                    }
                }
                else if (line.Contains("': market "))
                {
                    // These lines also contain "': market " but are not requests to queue.
                    if (line.Contains("placed for execution")) continue;
                    m = Rx5Req.Match(line);
                    if (m.Success && LineTime(line, day, out at))
                    {
                        // Requests more than ReqKeepSec older than this new one are dropped first,
                        // bounding the queue.
                        reqs.RemoveAll(r => (at - r.At).TotalSeconds > ReqKeepSec);
                        reqs.Add(new Req
                        {
                            Account = m.Groups[1].Value, Side = m.Groups[2].Value, Symbol = m.Groups[4].Value,
                            Position = m.Groups[5].Success ? m.Groups[5].Value : null,
                            SL = m.Groups[6].Success ? D(m.Groups[6].Value) : 0,
                            TP = m.Groups[7].Success ? D(m.Groups[7].Value) : 0,
                            At = at
                        });
                    }
                }
                else if (line.Contains("': modify #"))
                {
                    JTrade t;
                    m = Rx5Modify.Match(line);
                    // Modify lines need no time. The new SL/TP on a known ticket feed the TP/SL
                    // matching in ApplyUnmatched.
                    if (m.Success && map.TryGetValue(m.Groups[2].Value, out t))
                    {
                        t.SL = D(m.Groups[3].Value);
                        t.TP = D(m.Groups[4].Value);
                    }
                }
                else if (line.Contains("': order #") && line.Contains(" done in "))
                {
                    m = Rx5Done.Match(line);
                    if (m.Success && LineTime(line, day, out at))
                    {
                        string acc = m.Groups[1].Value, order = m.Groups[2].Value, side = m.Groups[3].Value, sym = m.Groups[4].Value;
                        // Estimated send time is the line time minus the execution ms; a done line
                        // at 10:00:00.500 with 120 ms gives 10:00:00.380.
                        DateTime sent = at.AddMilliseconds(-D(m.Groups[5].Value));
                        // 送信時刻にいちばん近い、未使用の依頼
                        Req best = null;
                        double bestMs = DoneMatchMs;
                        foreach (Req r in reqs)
                        {
                            if (r.Used || r.Account != acc || r.Side != side || r.Symbol != sym) continue;
                            double ms = Math.Abs((r.At - sent).TotalMilliseconds);
                            // Keeps the request nearest the send time within DoneMatchMs. The
                            // second condition lets a request exactly 1000 ms away be taken when
                            // nothing closer exists, and strict < keeps the earliest one on ties.
                            if (ms < bestMs || (best == null && ms <= bestMs)) { best = r; bestMs = ms; }
                        }
                        if (best != null)
                        {
                            // Marking and removing keeps the request out of later matches.
                            // reqByOrder lets this order's later deal lines find it.
                            best.Used = true;
                            reqs.Remove(best);
                            reqByOrder[order] = best;
                            // A deal for this order that arrived before its done line is applied
                            // now; only the first such deal is taken.
                            for (int i = 0; i < pending.Count; i++)
                            {
                                if (pending[i].Order == order)
                                {
                                    ApplyDeal(pending[i], best, map, terminal, terminalName);
                                    pending.RemoveAt(i);
                                    break;
                                }
                            }
                        }
                    }
                }
                else if (line.Contains("deal #"))
                {
                    m = Rx5Deal.Match(line);
                    if (m.Success && LineTime(line, day, out at))
                    {
                        var deal = new Deal
                        {
                            Account = m.Groups[1].Value, Side = m.Groups[2].Value, Lots = D(m.Groups[3].Value), Symbol = m.Groups[4].Value,
                            Price = D(m.Groups[5].Value), Order = m.Groups[6].Value, At = at
                        };
                        Req req;
                        // A deal whose order is already paired applies at once; otherwise it waits
                        // in pending for its done line or the DealWaitSec timeout.
                        if (reqByOrder.TryGetValue(deal.Order, out req))
                            ApplyDeal(deal, req, map, terminal, terminalName);
                        else
                            pending.Add(deal);
                    }
                }
            }
            // At end of file, remaining pending deals are settled even if younger than
            // DealWaitSec, since the queues end with the file.
            foreach (Deal d in pending) ApplyUnmatched(d, reqs, map, terminal, terminalName);
        }

        /// <summary>依頼が決済(close #)ならそのポジションを閉じ、そうでなければ新しい約定として登録する。</summary>
        private static void ApplyDeal(Deal d, Req r, Dictionary<string, JTrade> map, string terminal, string terminalName)
        {
            // A request with a position closes that ticket at the deal's price and time. If that
            // ticket is unknown, the deal is dropped rather than stored as an opening.
            if (r != null && r.Position != null)
            {
                JTrade t;
                if (map.TryGetValue(r.Position, out t))
                {
                    t.ClosePrice = d.Price;
                    t.CloseAt = d.At;
                    t.CloseCount++;
                }
                return;
            }
            // Otherwise the deal opens a trade keyed by its order number, with SL/TP from the
            // request, or 0 when there is none.
            map[d.Order] = new JTrade
            {
                Terminal = terminal, TerminalName = terminalName, Platform = "MT5", Account = d.Account, Ticket = d.Order, Side = d.Side,
                Lots = d.Lots, Symbol = d.Symbol, OpenPrice = d.Price, OpenAt = d.At,
                SL = r != null ? r.SL : 0, TP = r != null ? r.TP : 0
            };
        }

        /// <summary>注文と結び付かなかった約定: 直前の決済依頼、TP/SL に届いた反対のポジション、最も近い TP/SL、最も古いポジションの順に当てる。</summary>
        private static void ApplyUnmatched(Deal d, List<Req> reqs, Dictionary<string, JTrade> map, string terminal, string terminalName)
        {
            // First choice is an unused close request for the same account, side and symbol made
            // at most 10 seconds before the deal. It is removed and applied as a close.
            int idx = reqs.FindIndex(r => !r.Used && r.Position != null && r.Account == d.Account && r.Side == d.Side && r.Symbol == d.Symbol && r.At <= d.At && (d.At - r.At).TotalSeconds <= 10);
            if (idx >= 0)
            {
                Req req = reqs[idx];
                reqs.RemoveAt(idx);
                ApplyDeal(d, req, map, terminal, terminalName);
                return;
            }

            JTrade hit = null, nearest = null, oldest = null;
            double hitDist = double.MaxValue, nearDist = double.MaxValue;
            // The tolerance scales with price, e.g. 1.1 × 1e-7 ≈ 1.1e-7.
            double eps = d.Price * 1e-7;
            foreach (JTrade t in map.Values)
            {
                // Candidates are still-open trades of the same account and symbol on the opposite
                // side.
                if (t.ClosePrice.HasValue || t.Account != d.Account || t.Symbol != d.Symbol || t.Side == d.Side) continue;
                // Lots must be equal within 1e-9, and the trade must have opened no later than the
                // deal.
                if (Math.Abs(t.Lots - d.Lots) > 1e-9 || t.OpenAt > d.At) continue;
                if (oldest == null || t.OpenAt < oldest.OpenAt) oldest = t;
                bool buy = t.Side == "buy";
                for (int k = 0; k < 2; k++)
                {
                    // k = 0 tests TP and k = 1 tests SL; a level of 0 means none was recorded.
                    double level = k == 0 ? t.TP : t.SL;
                    if (level <= 0) continue;
                    double dist = Math.Abs(level - d.Price);
                    // A buy reaches TP when the deal price is at or above it and SL when at or
                    // below; a sell is the reverse. A buy with TP 1.1050 and a deal at 1.1051
                    // counts as reached.
                    bool reached = k == 0
                        ? (buy ? level <= d.Price + eps : level >= d.Price - eps)
                        : (buy ? level >= d.Price - eps : level <= d.Price + eps);
                    if (reached && dist < hitDist) { hitDist = dist; hit = t; }
                    if (dist < nearDist) { nearDist = dist; nearest = t; }
                }
            }
            // Preference: a trade whose TP/SL was reached (closest level first), then the closest
            // TP/SL whether reached or not, then the oldest candidate.
            JTrade target = hit ?? nearest ?? oldest;
            if (target != null)
            {
                target.ClosePrice = d.Price;
                target.CloseAt = d.At;
                target.CloseCount++;
                return;
            }
            // With no candidate, the deal is stored as an opening without SL/TP.
            ApplyDeal(d, null, map, terminal, terminalName);
        }

        /// <summary>EAのログからコピーの記録を拾い、ログの最後の時刻を覚える。</summary>
        private static void ParseExpert(string path, string terminal, string terminalName, List<Link> links, ref string masterAccount, ref DateTime logEnd)
        {
            DateTime day;
            if (!FileDate(path, out day)) return;
            string[] lines = ReadLines(path);
            // Walks back to the last line with a time and stops there. logEnd only grows, so
            // across files the latest time wins.
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                DateTime t;
                if (!LineTime(lines[i], day, out t)) continue;
                if (t > logEnd) logEnd = t;
                break;
            }
            foreach (string line in lines)
            {
                // Runs in line order, so each link gets the most recent MT_Sync_ account above it,
                // carried from earlier files through the ref parameter.
                if (line.IndexOf("MT_Sync_", StringComparison.Ordinal) >= 0)
                {
                    Match s = RxSync.Match(line);
                    if (s.Success) masterAccount = s.Groups[1].Value;
                }
                if (line.IndexOf("マスターチケット", StringComparison.Ordinal) >= 0)
                {
                    Match m = RxLink.Match(line);
                    if (m.Success)
                    {
                        DateTime at;
                        // If the link line has no time, At stays at the file's midnight.
                        LineTime(line, day, out at);
                        links.Add(new Link
                        {
                            SlaveTerminal = terminal, SlaveTerminalName = terminalName, SlaveTicket = m.Groups[1].Value, MasterTicket = m.Groups[2].Value,
                            Symbol = m.Groups[3].Success ? m.Groups[3].Value : "", MasterAccount = masterAccount, At = at
                        });
                    }
                }
            }
        }

        // ===== CSV =====

        private static string Csv(string s)
        {
            // Null becomes empty. A value containing a comma, quote or line break is quoted with
            // inner quotes doubled, so a"b becomes "a""b".
            s = s ?? "";
            if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        private static string N(double? v, string fmt)
        {
            // Gives an empty cell for a missing value. Invariant culture keeps '.' as the decimal
            // point, so commas stay field separators.
            return v.HasValue ? v.Value.ToString(fmt, CultureInfo.InvariantCulture) : "";
        }

        private static string Tm(DateTime? d)
        {
            // Keeps milliseconds, the same precision as the log times.
            return d.HasValue ? d.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : "";
        }

        public static void ExportCsv(List<CompareRow> rows, string path)
        {
            var sb = new StringBuilder();
            // Header order must match the cells array below, one cell per header entry.
            sb.AppendLine("状態,銘柄,マスター口座,マスターチケット,マスター売買,マスターロット,マスター建て時刻,マスター建値,マスター決済時刻,マスター決済値,マスター値幅,スレーブ口座,スレーブ端末,スレーブチケット,スレーブ売買,スレーブロット,スレーブ建て時刻,スレーブ建値,スレーブ決済時刻,スレーブ決済値,スレーブ値幅,建値差(スレーブ有利+),決済値差(スレーブ有利+),値幅差(スレーブ−マスター),建ての遅れms,決済の遅れms,1pipの大きさ,建値差pips,決済差pips,値幅差pips,マスター値幅pips,スレーブ値幅pips");
            foreach (CompareRow r in rows)
            {
                JTrade m = r.Master;
                JTrade s = r.Slave;
                string[] cells =
                {
                    r.State, r.Symbol, r.MasterAccount, r.MasterTicket,
                    m != null ? m.Side : "",
                    m != null ? N(m.Lots, "0.00") : "",
                    m != null ? Tm(m.OpenAt) : "",
                    m != null ? N(m.OpenPrice, "0.#####") : "",
                    m != null ? Tm(m.CloseAt) : "",
                    m != null ? N(m.ClosePrice, "0.#####") : "",
                    m != null ? N(m.Move, "0.#####") : "",
                    s != null ? s.Account : "",
                    r.SlaveTerminal, r.SlaveTicket,
                    s != null ? s.Side : "",
                    s != null ? N(s.Lots, "0.00") : "",
                    s != null ? Tm(s.OpenAt) : "",
                    s != null ? N(s.OpenPrice, "0.#####") : "",
                    s != null ? Tm(s.CloseAt) : "",
                    s != null ? N(s.ClosePrice, "0.#####") : "",
                    s != null ? N(s.Move, "0.#####") : "",
                    N(r.OpenAdv, "0.#####"), N(r.CloseAdv, "0.#####"), N(r.MoveDiff, "0.#####"),
                    N(r.OpenDelayMs, "0"), N(r.CloseDelayMs, "0"),
                    N(r.Pip, "0.#####"),
                    N(r.OpenPips, "0.##"), N(r.ClosePips, "0.##"), N(r.DiffPips, "0.##"), N(r.MasterPips, "0.##"), N(r.SlavePips, "0.##")
                };
                for (int i = 0; i < cells.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(Csv(cells[i]));
                }
                sb.AppendLine();
            }
            // UTF8Encoding(true) writes a byte-order mark, so readers can detect UTF-8 for the
            // Japanese headers.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }
    }
}
