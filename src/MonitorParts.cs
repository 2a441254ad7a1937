/*
 * Finds MetaTrader 4/5 data folders, follows their terminal logs, and turns master shared-memory
 * samples into monitor events with advice text. TerminalDiscovery.Folders merges the standard
 * folders under BaseDir with extra portable paths, which can come from RunningPortableDirs reading
 * running processes' image paths. Discover then turns each folder's MQL4 or MQL5 Logs directory
 * into a TerminalInfo. Each TerminalInfo feeds a LogTail, whose Poll returns newly written
 * complete lines for Parse to split into LogRecord fields. ShmState keeps master health across
 * Sample/SampleDead calls and emits MonEvent transitions and open/close events; MonEvent.Advice
 * looks up Advice.ForKey by the event Key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace CopyTradeMonitor
{
    // MT4/5 のデータフォルダ（標準の Terminal 配下とポータブル）を見つける。
    public static class TerminalDiscovery
    {
        /// <summary>
        /// Used only by ImagePath to read another process's executable path without needing full
        /// access to that process.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageName", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr h, uint flags, StringBuilder buf, ref uint size);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// The Windows PROCESS_QUERY_LIMITED_INFORMATION access right, which is enough for
        /// QueryFullProcessImageName.
        /// </summary>
        private const uint ProcessQueryLimitedInformation = 0x1000;

        /// <summary>
        /// True whenever MONITOR_TERMINAL_BASE is set and non-empty; BaseDir then uses it, and both
        /// RunningPortableDirs overloads return an empty list without touching processes.
        /// </summary>
        public static bool TestBase
        {
            get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONITOR_TERMINAL_BASE")); }
        }

        public static string BaseDir
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("MONITOR_TERMINAL_BASE");
                // Without the override, the standard location is the roaming AppData folder plus
                // MetaQuotes\Terminal.
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MetaQuotes", "Terminal");
                return dir;
            }
        }

        /// <summary>
        /// Standard folders come first, then extra folders in the order given. The seen set holds
        /// normalized paths, so an extra path naming a standard folder, or repeating an earlier
        /// extra path, is dropped.
        /// </summary>
        public static List<DataFolder> Folders(IEnumerable<string> extraDirs)
        {
            var list = new List<DataFolder>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string baseDir = BaseDir;
            if (Directory.Exists(baseDir))
            {
                string[] dirs;
                try { dirs = Directory.GetDirectories(baseDir); }
                catch (Exception) { dirs = new string[0]; }
                // Ordinal sorting keeps the list order stable between calls whatever order the
                // file system returns.
                Array.Sort(dirs, StringComparer.Ordinal);
                foreach (string dir in dirs)
                {
                    string id = Path.GetFileName(dir);
                    // Only subfolders whose name is exactly 32 characters count as terminal
                    // folders; a name of any other length is skipped.
                    if (id.Length != 32) continue;
                    // A standard folder is marked as seen even if origin.txt is missing, so the
                    // same path passed as an extra folder is not listed twice.
                    seen.Add(NormalizeDir(dir));
                    list.Add(new DataFolder
                    {
                        Id = id,
                        Name = ReadOrigin(Path.Combine(dir, "origin.txt")) ?? id.Substring(0, 8),
                        Dir = dir
                    });
                }
            }
            if (extraDirs != null)
            {
                foreach (string raw in extraDirs)
                {
                    string dir = NormalizeDir(raw);
                    // seen.Add runs before the existence test, so a path that doesn't exist still
                    // blocks later duplicates of itself. Empty results from NormalizeDir (blank or
                    // invalid input) are skipped.
                    if (dir.Length == 0 || !seen.Add(dir) || !Directory.Exists(dir)) continue;
                    string leaf = Path.GetFileName(dir);
                    list.Add(new DataFolder
                    {
                        Id = PortableId(dir),
                        Name = (string.IsNullOrEmpty(leaf) ? dir : leaf) + "［ポータブル］",
                        Dir = dir,
                        Portable = true
                    });
                }
            }
            return list;
        }

        public static List<TerminalInfo> Discover()
        {
            return Discover(null);
        }

        /// <summary>
        /// Gives one TerminalInfo per existing Logs directory. A folder that has both MQL4\Logs and
        /// MQL5\Logs yields two entries with the same Id and Name but different Kind.
        /// </summary>
        public static List<TerminalInfo> Discover(IEnumerable<string> extraDirs)
        {
            var list = new List<TerminalInfo>();
            foreach (DataFolder folder in Folders(extraDirs))
            {
                foreach (string kind in new[] { "MQL4", "MQL5" })
                {
                    string logs = Path.Combine(folder.Dir, kind, "Logs");
                    if (Directory.Exists(logs))
                        list.Add(new TerminalInfo { Id = folder.Id, Name = folder.Name, Kind = kind, LogsDir = logs });
                }
            }
            return list;
        }

        /// <summary>
        /// Trims whitespace, then surrounding quotes, then whitespace again, and makes the path
        /// absolute. Trailing separators are removed except on paths of three characters or fewer,
        /// so "C:\" keeps its backslash. Example: "  \"C:\MT4\\\"  " becomes "C:\MT4". An invalid
        /// path gives "" instead of an exception.
        /// </summary>
        public static string NormalizeDir(string raw)
        {
            string dir = (raw ?? "").Trim().Trim('"').Trim();
            if (dir.Length == 0) return "";
            try { dir = Path.GetFullPath(dir); }
            catch (Exception) { return ""; }
            if (dir.Length <= 3) return dir;
            return dir.TrimEnd('\\', '/');
        }

        // フォルダの識別子（秘密ではない）
        public static string PortableId(string dir)
        {
            // MD5 here only builds a stable id. Lowercasing first makes paths that differ only in
            // case get the same id. The 16 hash bytes become 32 uppercase hex characters.
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(NormalizeDir(dir).ToLowerInvariant()));
                var sb = new StringBuilder();
                foreach (byte b in hash) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Accepts a folder that has MQL4\Logs or MQL5\Logs, or a logs folder holding at least one
        /// file matching the eight-character .log pattern. Any I/O error counts as not a data
        /// folder.
        /// </summary>
        public static bool LooksLikeDataDir(string dir)
        {
            try
            {
                if (Directory.Exists(Path.Combine(dir, "MQL4", "Logs")) || Directory.Exists(Path.Combine(dir, "MQL5", "Logs")))
                    return true;
                string logs = Path.Combine(dir, "logs");
                return Directory.Exists(logs) && Directory.GetFiles(logs, "????????.log").Length > 0;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// GetProcessesByName expects the name without ".exe", so that suffix is stripped in any
        /// letter case. Each Process object is disposed once its id is taken, and only the ids are
        /// passed on. A name whose lookup throws is skipped.
        /// </summary>
        public static List<string> RunningPortableDirs(IEnumerable<string> processNames)
        {
            var pids = new List<int>();
            if (TestBase) return new List<string>();
            foreach (string name in processNames)
            {
                string bare = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
                Process[] procs;
                try { procs = Process.GetProcessesByName(bare); }
                catch (Exception) { continue; }
                foreach (Process p in procs)
                {
                    pids.Add(p.Id);
                    p.Dispose();
                }
            }
            return RunningPortableDirs(pids);
        }

        /// <summary>
        /// For each pid, the process image's directory is kept only if it is non-empty, not already
        /// listed, does not begin with the BaseDir string, and LooksLikeDataDir accepts it. Errors
        /// are caught per pid, so one process that can't be opened or read does not stop the scan.
        /// </summary>
        public static List<string> RunningPortableDirs(IEnumerable<int> pids)
        {
            var list = new List<string>();
            if (TestBase) return list;
            string baseDir = NormalizeDir(BaseDir);
            foreach (int pid in pids)
            {
                try
                {
                    string image = ImagePath(pid);
                    if (image == null) continue;
                    string dir = NormalizeDir(Path.GetDirectoryName(image));
                    if (dir.Length == 0 || list.Contains(dir)) continue;
                    if (dir.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) continue;
                    if (LooksLikeDataDir(dir)) list.Add(dir);
                }
                catch (Exception) { }
            }
            return list;
        }

        /// <summary>
        /// Returns null when the process can't be opened (for example it has exited or access is
        /// denied) or when the query fails. The handle is released in the finally block on every
        /// path after a successful open.
        /// </summary>
        public static string ImagePath(int pid)
        {
            IntPtr h = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                // size goes in as the buffer capacity and comes back as the number of characters
                // written, so ToString(0, size) returns exactly the path.
                uint size = (uint)sb.Capacity;
                return QueryFullProcessImageName(h, 0u, sb, ref size) ? sb.ToString(0, (int)size) : null;
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Returns the last segment of the path stored in origin.txt, used as the display name. A
        /// leading FF FE byte pair marks UTF-16LE; anything else is decoded as UTF-8.
        /// </summary>
        private static string ReadOrigin(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                byte[] bytes = File.ReadAllBytes(path);
                string text;
                if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
                    text = Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
                else
                    text = Encoding.UTF8.GetString(bytes);
                // Strips whitespace, NUL padding and trailing separators. Example: "C:\Program
                // Files\Some Terminal\" gives "Some Terminal". If the text has no separator, it is
                // returned whole.
                text = text.Trim().Trim('\0').TrimEnd('\\', '/');
                // A missing, empty or unreadable file returns null, and Folders then falls back to
                // the first eight characters of the id.
                if (text.Length == 0) return null;
                string leaf = Path.GetFileName(text);
                return string.IsNullOrEmpty(leaf) ? text : leaf;
            }
            catch (Exception) { return null; }
        }
    }

    // ターミナルのログ（UTF-16LE）を末尾から追いかける。
    public class LogTail
    {
        /// <summary>
        /// Limits one ReadFrom call to 1 MiB. A larger backlog is read over several polls because
        /// _offset only moves forward by what was read.
        /// </summary>
        public const int MaxRead = 1048576;
        public const double NameCheckSeconds = 30d;
        /// <summary>
        /// After DormantMinutes without growth, Poll does its work at most every DormantPollSeconds
        /// and returns nothing in between.
        /// </summary>
        public const double DormantMinutes = 10d;
        public const double DormantPollSeconds = 10d;

        public readonly TerminalInfo Terminal;
        public string CurrentPath;
        /// <summary>
        /// _offset is the byte position already consumed in CurrentPath. _carry holds the bytes of
        /// an unfinished last line, plus any odd byte, and is put in front of the next read.
        /// </summary>
        private long _offset;
        private bool _started;
        private byte[] _carry = new byte[0];
        private DateTime _nextNameCheck = DateTime.MinValue;
        private DateTime _lastGrowth = DateTime.MinValue;
        private DateTime _nextPoll = DateTime.MinValue;

        /// <summary>
        /// Shared by every LogTail and replaceable, so the timers can be driven from outside. It
        /// returns UTC, while MonEvent.Make stamps local time.
        /// </summary>
        public static Func<DateTime> Clock = () => DateTime.UtcNow;

        public LogTail(TerminalInfo t)
        {
            Terminal = t;
        }

        /// <summary>
        /// Only names of eight digits followed by ".log" count. The greatest name by ordinal
        /// comparison wins; for equal-length digit names that is also the greatest number, so
        /// 00000002.log beats 00000001.log. Returns null if nothing matches or the folder can't be
        /// listed.
        /// </summary>
        private string NewestPath()
        {
            string newest = null;
            try
            {
                foreach (string path in Directory.GetFiles(Terminal.LogsDir, "????????.log"))
                {
                    string name = Path.GetFileName(path);
                    long dummy;
                    if (name.Length == 12 && long.TryParse(name.Substring(0, 8), out dummy))
                    {
                        if (newest == null || string.CompareOrdinal(name, Path.GetFileName(newest)) > 0)
                            newest = path;
                    }
                }
            }
            catch (Exception) { }
            return newest;
        }

        /// <summary>
        /// Starts at the current end of the newest log, so lines written before monitoring began
        /// are never returned. If no log exists yet, CurrentPath stays null until a later name
        /// check finds one.
        /// </summary>
        public void Start()
        {
            string path = NewestPath();
            if (path != null)
            {
                CurrentPath = path;
                try { _offset = new FileInfo(path).Length; }
                catch (Exception) { _offset = 0L; }
            }
            _started = true;
            DateTime now = Clock();
            _nextNameCheck = now.AddSeconds(NameCheckSeconds);
            _lastGrowth = now;
            _nextPoll = DateTime.MinValue;
        }

        /// <summary>
        /// Calls Start itself on first use. Returns only complete, non-blank lines added since the
        /// previous call, across file switches as well.
        /// </summary>
        public List<string> Poll()
        {
            if (!_started) Start();
            var lines = new List<string>();
            DateTime now = Clock();
            // While dormant this returns early without any file access, including the name check.
            if (now < _nextPoll) return lines;
            if (now >= _nextNameCheck)
            {
                _nextNameCheck = now.AddSeconds(NameCheckSeconds);
                string newest = NewestPath();
                // When a newer file appears, the rest of the old file is read first so its last
                // lines aren't lost. The new file is then read from offset 0 with an empty carry,
                // because it was created after monitoring began.
                if (newest != null && newest != CurrentPath)
                {
                    if (CurrentPath != null) lines.AddRange(ReadFrom(CurrentPath));
                    CurrentPath = newest;
                    _offset = 0L;
                    _carry = new byte[0];
                    _lastGrowth = now;
                }
            }
            if (CurrentPath != null) lines.AddRange(ReadFrom(CurrentPath));
            // _lastGrowth is updated by ReadFrom whenever the file grew. Example: if the log last
            // grew 605 seconds ago, that is 10.08 minutes, so the next real poll is 10 seconds
            // later; any growth resets _nextPoll to MinValue, and every call reads again.
            _nextPoll = (now - _lastGrowth).TotalMinutes >= DormantMinutes ? now.AddSeconds(DormantPollSeconds) : DateTime.MinValue;
            return lines;
        }

        private List<string> ReadFrom(string path)
        {
            var lines = new List<string>();
            long length;
            try { length = new FileInfo(path).Length; }
            catch (Exception) { return lines; }
            // A file shorter than the consumed offset was truncated or replaced, so reading
            // restarts at the beginning and the partial line is dropped.
            if (length < _offset)
            {
                _offset = 0L;
                _carry = new byte[0];
            }
            if (length == _offset) return lines;
            // The growth time is recorded before the read, so it counts as activity even if the
            // read below fails.
            _lastGrowth = Clock();

            byte[] chunk;
            try
            {
                // The sharing flags let the terminal keep writing to, renaming or deleting the
                // file while it is open here.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    fs.Seek(_offset, SeekOrigin.Begin);
                    int want = (int)Math.Min(MaxRead, length - _offset);
                    chunk = new byte[want];
                    int got = fs.Read(chunk, 0, want);
                    // On a short read the chunk is shrunk, so _offset advances only by bytes
                    // actually received.
                    if (got < want) Array.Resize(ref chunk, got);
                }
            }
            catch (Exception) { return lines; }

            // Checked before _offset moves, so it is true only for the first bytes of a file. This
            // is why the FF FE byte-order mark is skipped once and not in later chunks.
            bool atStart = _offset == 0L && _carry.Length == 0;
            _offset += chunk.Length;
            byte[] buf = new byte[_carry.Length + chunk.Length];
            Buffer.BlockCopy(_carry, 0, buf, 0, _carry.Length);
            Buffer.BlockCopy(chunk, 0, buf, _carry.Length, chunk.Length);

            int start = 0;
            if (atStart && buf.Length >= 2 && buf[0] == 0xFF && buf[1] == 0xFE) start = 2;
            int count = buf.Length - start;
            byte[] odd = new byte[0];
            // UTF-16 uses two bytes per code unit, so an odd trailing byte is held back. Example:
            // 7 new bytes with no carry and no mark give 6 bytes (3 characters) decoded and 1 byte
            // kept.
            if (count % 2 == 1)
            {
                odd = new byte[] { buf[buf.Length - 1] };
                count--;
            }

            string text = Encoding.Unicode.GetString(buf, start, count);
            string[] parts = text.Split('\n');
            string rest = null;
            // When the text ends in LF, the last split element is an empty string; it is left out
            // because the loop stops at parts.Length - 1.
            if (!text.EndsWith("\n")) rest = parts[parts.Length - 1];
            int complete = parts.Length - 1;
            for (int i = 0; i < complete; i++)
            {
                string line = parts[i].TrimEnd('\r');
                // A CR before the LF is removed, and whitespace-only lines are dropped.
                if (line.Trim().Length > 0) lines.Add(line);
            }

            if (rest != null)
            {
                // The unfinished line is re-encoded and the odd byte is appended, so the next
                // call's decoding continues where this one stopped. Example: decoded "a\nbc"
                // returns "a" and carries "bc" as 4 bytes. These bytes were already counted in
                // _offset, so they are not read twice.
                byte[] restBytes = Encoding.Unicode.GetBytes(rest);
                _carry = new byte[restBytes.Length + odd.Length];
                Buffer.BlockCopy(restBytes, 0, _carry, 0, restBytes.Length);
                Buffer.BlockCopy(odd, 0, _carry, restBytes.Length, odd.Length);
            }
            else
            {
                _carry = odd;
            }
            return lines;
        }

        /// <summary>
        /// Needs at least five tab-separated columns, otherwise null. Columns 0 and 1 are ignored.
        /// Column 2 is the time and column 3 the source, and the message is everything from column
        /// 4 rejoined with tabs, so tabs inside it survive before the final trim.
        /// </summary>
        public static LogRecord Parse(string line)
        {
            string[] cols = line.Split('\t');
            if (cols.Length < 5) return null;
            return new LogRecord
            {
                Time = cols[2],
                Source = cols[3],
                Msg = string.Join("\t", cols, 4, cols.Length - 4).Trim()
            };
        }
    }

    public class MonEvent
    {
        /// <summary>
        /// Key names the event kind and its subject (for example "shm-stale-" plus the account).
        /// Advice prefix matching depends on it.
        /// </summary>
        public string DiscordBody;

        public Level Level { get; set; }
        public string Key { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public DateTime At { get; set; }
        public string Channel { get; set; }
        public bool Silent { get; set; }
        public PosInfo Pos { get; set; }

        /// <summary>
        /// Adds a non-blank nickname after the role with a space on each side: Role("X", " bob ")
        /// gives "X bob ". A blank or null nickname returns the role unchanged.
        /// </summary>
        public static string Role(string role, string nick)
        {
            nick = (nick ?? "").Trim();
            if (nick.Length != 0) return role + " " + nick + " ";
            return role;
        }

        /// <summary>
        /// Stamps the event with local time, not the UTC value from LogTail.Clock.
        /// </summary>
        public static MonEvent Make(Level lv, string key, string title, string text)
        {
            return new MonEvent { Level = lv, Key = key, Title = title, Text = text, At = DateTime.Now };
        }

        public string LevelJp
        {
            get
            {
                switch (Level)
                {
                    case Level.Critical: return "異常";
                    case Level.Warn: return "注意";
                    case Level.Ok: return "回復";
                    // Any level not listed, including Info, gets the information label.
                    default: return "情報";
                }
            }
        }

        public string AtText
        {
            // Month, day and 24-hour time with no year.
            get { return At.ToString("MM/dd HH:mm:ss"); }
        }

        public string Advice
        {
            get
            {
                // Only Warn and Critical events carry advice; other levels give an empty string.
                if (Level != Level.Warn && Level != Level.Critical) return "";
                return CopyTradeMonitor.Advice.ForKey(Key);
            }
        }

        public NotifyRecord Notify { get; set; }

        public string NotifyText
        {
            get
            {
                NotifyRecord n = Notify;
                // Gives an empty string both when no notification record exists and when it has no
                // result.
                if (n == null) return "";
                return n.Result ?? "";
            }
        }
    }

    /// <summary>
    /// Trade details attached to MonEvent.Pos. For master events, Side copies ShmPosition.Type or
    /// ShmClose.Side, and Money holds the short profit text from ShmClose.MoneyShort.
    /// </summary>
    public class PosInfo
    {
        public bool Close;
        public bool Partial;
        public bool IsMaster;
        public double Lots;
        public double Price;
        public double ClosePrice;
        public string Who = "";
        public string Side = "";
        public string Symbol = "";
        public string Money = "";
        public string Compare = "";
    }

    public static class Advice
    {
        /// <summary>
        /// Tests run in a fixed order and the first match wins, so order matters when a key fits
        /// several tests. For example, "slave-error-x-crit-y" gets the slave-error text, not the
        /// "-crit-" text. A null key is treated as empty, and unmatched keys give "".
        /// </summary>
        public static string ForKey(string key)
        {
            string k = key ?? "";
            if (k.StartsWith("shm-dead-"))
                return "マスターの MT4/5 で EA がチャートから外れています。意図しない場合は、マスターEA をチャートに乗せ直してください。";
            if (k.StartsWith("shm-missing-"))
                return "マスターの MT4/5 が起動しているか、EA がチャートに乗って自動売買がオンかを確認してください。使わなくなった口座なら、「状態」タブの表の下の「止まっている口座を監視から外す」を押してください。";
            if (k.StartsWith("shm-stale-"))
                return "マスターの MT4/5 が固まっていないか、VPS の CPU・メモリを確認してください。数秒で戻れば問題ありません。";
            if (k.StartsWith("slave-missing-"))
                return "そのスレーブの MT4/5 が起動しているか、EA がチャートに乗っているかを確認してください。使わなくなった口座なら、「状態」タブの表の下の「止まっている口座を監視から外す」を押してください。";
            if (k.StartsWith("slave-deinit-"))
                return "EA がチャートから外れました。意図しない場合は、スレーブEA をチャートに乗せ直してください（MT4/5 を閉じたときも出ます）。";
            if (k.StartsWith("slave-stale-"))
                return "そのスレーブの MT4/5 が固まっていないか、VPS の負荷（CPU・メモリ）を確認してください。戻らなければ MT4/5 を再起動してください。";
            if (k.StartsWith("slave-error-"))
                return "そのスレーブの MT4/5 の「エキスパート」タブでエラーの内容を確認してください。証拠金不足・銘柄の取引停止・ロットの下限が多い原因です。";
            if (k.StartsWith("slave-behind-"))
                return "スレーブ側で手動決済した・ロスカットされたときもこの表示になります（詳細に「スレーブ側で先に決済」と出ます）。そうでなければ、そのスレーブの証拠金・注文エラー・銘柄の対応を確認してください。見送り・有利価格待ち・スレーブの SL/TP やバーチャル決済での決済・監視を始める前からのものは数えていません。";
            if (k.StartsWith("slave-selfstall-") || k.EndsWith("-selfstall"))
                return "スレーブの MT4/5 が一時的に止まりました。VPS の負荷（CPU・メモリ）を確認してください。続くようなら MT4/5 の本数を減らしてください。";
            if (k.StartsWith("slave-virtual-") || k.EndsWith("-virtual"))
                return "EA が自分で決済する機能（バーチャル決済）が動きました。設定どおりなら対処は要りません。";
            if (k.StartsWith("slave-warn-"))
                return "そのスレーブの MT4/5 の「エキスパート」タブで警告の内容を確認してください。";
            if (k.StartsWith("slave-loss-"))
                return "本日の損益がしきい値を下回りました。取引を続けるか判断してください。";
            if (k.StartsWith("slave-mapread-"))
                return ForMapRead();
            if (k.StartsWith("slave-state-"))
            {
                int code;
                // Uses the number after the last hyphen: "slave-state-123-3" gives 3 and the
                // code-3 text. A tail that is not a number gives "".
                string tail = k.Substring(k.LastIndexOf('-') + 1);
                if (int.TryParse(tail, out code)) return ForStateCode(code);
                return "";
            }
            if (k.EndsWith("-stallburst"))
                return "マスターの応答なしが繰り返し起きています。マスターの MT4/5 と VPS の負荷を確認してください。";
            if (k.EndsWith("-mstall"))
                return "マスターからの送信が止まっています。マスターの MT4/5 と EA を確認してください。";
            if (k.Contains("-config-"))
                return "EA のパラメータが正しくありません。設定を直して EA を再読み込みしてください。";
            if (k.Contains("-crit-"))
                return "そのスレーブの MT4/5 の「エキスパート」タブで内容を確認してください。";
            if (k.StartsWith("pc-cpu-"))
                return "コピーが遅れるおそれがあります。表示中の MT4/5 を最小化する、使っていないチャートや MT4/5 を閉じるなどを試してください。続くときは VPS のプラン（CPU の数）を見直してください。";
            if (k.StartsWith("pc-mem-"))
                return "メモリが足りないと MT4/5 の動きが遅くなります。使っていない MT4/5・チャート・ブラウザなどを閉じてください。続くときは VPS のメモリを増やしてください。";
            if (k == "proc-down")
                return "意図して MT4/5 を閉じたなら「確認しました」を押してください。そうでなければ MT4/5 を起動し直してください。";
            if (k == "config-load")
                return "監視ツールの config.json が読めませんでした。設定を入れ直して「設定を保存」してください。";
            return "";
        }

        public static string ForStateCode(int code)
        {
            // Only codes 1 through 8 have advice; any other code returns an empty string.
            switch (code)
            {
                case 1:
                    return "マスターEA が起動しているか、スレーブのパラメータ「マスター口座番号」が合っているかを確認してください。";
                case 2:
                    return "マスターの MT4/5 が固まっていないか確認してください。戻ればコピーは自動で再開します。";
                case 3:
                    return "スレーブの MT4/5 で「自動売買」ボタンをオンにし、EA プロパティの「自動売買を許可」にチェックを入れてください。";
                case 4:
                    return "本日の許容損失に達したので、明日の日付が変わるまでコピーしません。続けたい場合は EA のパラメータで許容損失を見直してください。";
                case 5:
                    return "本日の目標利益に達したので、明日の日付が変わるまでコピーしません。続けたい場合は EA のパラメータで目標利益を見直してください。";
                case 6:
                    return "EA のパラメータが正しくありません。「エキスパート」タブの内容に沿って設定を直し、EA を再読み込みしてください。";
                case 7:
                    return "EA のパラメータ「注文のフィルポリシー」を「自動」にするか、口座に合うものへ変えて EA を再読み込みしてください。";
                case 8:
                    return "タイムフィルターの稼働時間外です。設定どおりなら対処は要りません。";
                default:
                    return "";
            }
        }

        public static string ForMapRead()
        {
            return "ウイルス対策・バックアップ・同期などのソフトが、スレーブの MT4/5 のデータフォルダの Files にある SlaveMapping_…dat を開いていないか確かめてください。開けるようになれば EA が自動で読み直します。直らないときは、そのスレーブの MT4/5 の「エキスパート」タブの ERROR に書かれた手順に従ってください。";
        }

        /// <summary>
        /// Null info gives "". An unreadable mapping file takes priority over the state code.
        /// </summary>
        public static string ForSlave(SlaveInfo i)
        {
            if (i == null) return "";
            if (!i.MapUnreadable) return ForStateCode(i.Code);
            return ForMapRead();
        }
    }

    /// <summary>
    /// Holds the position list, close list and time of one shared-memory read as read-only fields.
    /// </summary>
    public class ShmRead
    {
        public readonly List<ShmPosition> PosList;
        public readonly List<ShmClose> Closes;
        public readonly DateTime At;

        public ShmRead(List<ShmPosition> posList, List<ShmClose> closes, DateTime at)
        {
            PosList = posList;
            Closes = closes;
            At = at;
        }
    }

    // マスター口座の共有メモリの鮮度と状態を追う。
    public class ShmState
    {
        /// <summary>
        /// A master position older than this many seconds is not announced as a new open, even if
        /// it hasn't been seen before.
        /// </summary>
        public const int FreshSeconds = 120;

        public readonly string Account;
        public int StaleSeconds;
        public int StaleHold;
        public int MissingHold;
        /// <summary>
        /// Holds the state ("missing", "stale" or "dead") whose alert has been raised, or null. It
        /// keeps each alert to once per episode and picks the wording of the recovery message.
        /// </summary>
        public string Alerted;
        /// <summary>
        /// Start times of the current missing and stale episodes; the hold periods are measured
        /// from these.
        /// </summary>
        private DateTime? _missSince;
        private DateTime? _staleSince;
        public DateTime? LastOk;
        public DateTime? LastText;
        public int Positions;
        public ShmRead Last;
        public bool PosPrimed;
        public double? Balance;
        public int LastError;
        public int StaleCount;
        public long MaxLag;
        private string _ackState;

        public string State = "unknown";
        public string Platform = "";
        public long Lag = -1L;
        public List<ShmPosition> PosList = new List<ShmPosition>();
        public List<ShmClose> LastCloses = new List<ShmClose>();
        public string Currency = "";
        /// <summary>
        /// KnownPos holds the open tickets from the previous TradeEvents call. SeenClose maps close
        /// event keys to when they were first seen and is passed to Monitor.PruneSeen after each
        /// call.
        /// </summary>
        public HashSet<string> KnownPos = new HashSet<string>();
        public Dictionary<string, DateTime> SeenClose = new Dictionary<string, DateTime>();

        public ShmState(string account, int stale, int hold, int missing)
        {
            Account = account;
            StaleSeconds = stale;
            StaleHold = hold;
            MissingHold = missing;
        }

        public List<MonEvent> TradeEvents(string text, bool notify)
        {
            return TradeEvents(text, notify, "");
        }

        /// <summary>
        /// Expects PosList to be updated before the call. The first call only records the open
        /// tickets, so positions already open when monitoring starts produce no events. Later calls
        /// announce each fresh, non-pending ticket not in KnownPos. KnownPos is then replaced by
        /// the current open set, so a ticket that disappears and comes back is announced again if
        /// it is still fresh.
        /// </summary>
        public List<MonEvent> TradeEvents(string text, bool notify, string nick)
        {
            var events = new List<MonEvent>();
            var open = new HashSet<string>();
            foreach (ShmPosition p in PosList)
                if (!p.IsPending) open.Add(p.Ticket);

            // Without a nickname, the account number identifies the master in PosInfo.Who.
            string who = string.IsNullOrEmpty(nick) ? Account : nick;
            if (!PosPrimed)
            {
                PosPrimed = true;
                KnownPos = open;
            }
            else
            {
                foreach (ShmPosition p in PosList)
                {
                    if (p.IsPending || KnownPos.Contains(p.Ticket) || p.AgeSeconds > FreshSeconds) continue;
                    MonEvent ev = MonEvent.Make(Level.Info, "mopen-" + Account + "-" + p.Ticket,
                        MonEvent.Role("マスター", nick) + p.SideJp + " " + p.Symbol + " " + ShmReader.Px(p.Price) + " ロット" + p.Volume.ToString("0.##"),
                        "口座 " + Account + "／チケット " + p.Ticket);
                    ev.Pos = new PosInfo { IsMaster = true, Who = who, Side = p.Type, Symbol = p.Symbol, Lots = p.Volume, Price = p.Price };
                    ev.Silent = !notify;
                    events.Add(ev);
                }
                KnownPos = open;
            }

            foreach (ShmClose c in ShmReader.ParseCloses(text, "CLS"))
            {
                // Each close event key is reported once while it stays in SeenClose, however many
                // reads still include it.
                if (SeenClose.ContainsKey(c.EventKey)) continue;
                SeenClose[c.EventKey] = DateTime.Now;
                // A close whose ticket is still open is a partial close: if ticket 42 closes half
                // its lots and 42 remains in PosList, the title says partial close.
                bool partial = open.Contains(c.Ticket);
                MonEvent ev = MonEvent.Make(Level.Info, "mclose-" + Account + "-" + c.EventKey,
                    MonEvent.Role("マスター", nick) + c.SideJp + (partial ? "一部決済 " : "決済 ") + c.Symbol + " " + ShmReader.Px(c.OpenPrice) + "→" + ShmReader.Px(c.ClosePrice) + " ロット" + c.Lots.ToString("0.##") + c.MoneyText(Currency),
                    "口座 " + Account + "／チケット " + c.Ticket);
                ev.Pos = new PosInfo
                {
                    Close = true,
                    Partial = partial,
                    IsMaster = true,
                    Who = who,
                    Side = c.Side,
                    Symbol = c.Symbol,
                    Lots = c.Lots,
                    Price = c.OpenPrice,
                    ClosePrice = c.ClosePrice,
                    Money = c.MoneyShort(Currency)
                };
                ev.Silent = !notify;
                events.Add(ev);
            }
            Monitor.PruneSeen(SeenClose);
            return events;
        }

        private int StaleLimit
        {
            // MT4 gets one extra second. With StaleSeconds 5 the limit is 6 on MT4 and 5
            // elsewhere, so a lag of 5 counts as stale only on other platforms.
            get { return StaleSeconds + (Platform == "MT4" ? 1 : 0); }
        }

        public void Ack()
        {
            // Records the current state only if it is an alert state; otherwise it clears the
            // acknowledgement. Acked is true whenever State equals the recorded state.
            _ackState = State == "stale" || State == "missing" || State == "dead" ? State : null;
        }

        public bool Acked
        {
            get { return _ackState != null && _ackState == State; }
        }

        /// <summary>
        /// Clears both episode timers, sets Lag to -1 and Positions to 0. It raises one Critical
        /// event per dead episode, and repeated calls return an empty list until a fresh Sample
        /// clears Alerted.
        /// </summary>
        public List<MonEvent> SampleDead()
        {
            var events = new List<MonEvent>();
            _missSince = null;
            _staleSince = null;
            Lag = -1L;
            Positions = 0;
            if (Alerted != "dead")
            {
                State = "dead";
                Alerted = "dead";
                events.Add(MonEvent.Make(Level.Critical, "shm-dead-" + Account, "マスターEAが停止（口座 " + Account + "）",
                    "マスターEAが終了信号を書いて止まりました。EAがチャートから外されたか、ターミナルが正常終了しています。スレーブは待機モードに入っています。"));
            }
            return events;
        }

        /// <summary>
        /// A failed open starts or continues the missing episode. The Critical alert fires once the
        /// episode reaches MissingHold seconds: with MissingHold 30, failures at 0 s and 31 s alert
        /// on the second. Before that, State only changes if it was "unknown", so a short gap
        /// leaves an "ok" master showing ok.
        /// </summary>
        public List<MonEvent> Sample(bool opened, int err, long lag, int positions, double? balance = null)
        {
            DateTime now = DateTime.Now;
            var events = new List<MonEvent>();
            if (!opened)
            {
                LastError = err;
                Lag = -1L;
                if (!_missSince.HasValue) _missSince = now;
                _staleSince = null;
                TimeSpan missing = now - _missSince.Value;
                if (missing.TotalSeconds >= MissingHold && Alerted != "missing")
                {
                    State = "missing";
                    Alerted = "missing";
                    events.Add(MonEvent.Make(Level.Critical, "shm-missing-" + Account, "マスター停止（口座 " + Account + "）",
                        string.Format("口座 {0} が {1} 秒以上見つかりません。マスターEAが起動していないか、マスター側ターミナルが終了しています。", Account, MissingHold)));
                }
                else if (State == "unknown")
                {
                    State = "missing";
                }
                return events;
            }

            _missSince = null;
            Lag = lag;
            Positions = positions;
            // Balance changes only when a value is passed, so calls without it keep the last known
            // balance.
            if (balance.HasValue) Balance = balance;
            if (lag > MaxLag) MaxLag = lag;

            // A negative lag also counts as stale. The Warn alert needs the stale condition to
            // last StaleHold seconds, and StaleCount counts these alerts, not stale samples.
            bool stale = lag < 0L || lag >= StaleLimit;
            if (stale)
            {
                if (!_staleSince.HasValue) _staleSince = now;
                if ((now - _staleSince.Value).TotalSeconds >= StaleHold && Alerted != "stale")
                {
                    State = "stale";
                    Alerted = "stale";
                    StaleCount++;
                    events.Add(MonEvent.Make(Level.Warn, "shm-stale-" + Account, "マスター応答なし（口座 " + Account + "）",
                        string.Format("マスターの更新が {0} 秒止まっています。マスターの MT4/5 が混んでいるか、一時的に止まっている可能性があります。この間、スレーブは安全のためコピーを止めて待っています。", lag)));
                }
                else if (State == "unknown")
                {
                    State = "stale";
                }
            }
            else
            {
                // A fresh sample ends any stale episode. If an alert was outstanding, one Ok event
                // is emitted with wording picked from Alerted, which is then cleared before State
                // becomes "ok".
                _staleSince = null;
                LastOk = now;
                if (Alerted != null)
                {
                    string what = Alerted == "missing" ? "マスター停止" : Alerted == "dead" ? "マスターEA停止" : "応答なし";
                    events.Add(MonEvent.Make(Level.Ok, "shm-recover-" + Account, "回復（口座 " + Account + "）",
                        what + " から回復しました。マスターEAの更新が再開しています。"));
                    Alerted = null;
                }
                State = "ok";
            }
            return events;
        }
    }

    /// <summary>
    /// Counter fields only, with no behaviour of their own.
    /// </summary>
    public class DailyCounts
    {
        public int Open;
        public int Close;
        public int Skip;
        public int Stall;
        public int Error;
        public int MasterStall;
        public double MaxStallSec;
    }
}
