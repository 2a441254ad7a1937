/*
 * Keeps an in-memory list of trade records, each pairing a master position with one slave's copy
 * of it, and stores them as JSON lines in one file per calendar month. Update runs under a lock on
 * each batch of master and slave snapshots. It keeps per-account position tracking, closes a
 * record once its position has stayed missing for GoneHoldSec, and attaches profit either from
 * close details or from the change in the slave's realized balance. It also creates records for
 * master positions that no slave copied within UncopiedSec. Every changed record is appended again
 * as a full line, so the last line per Id wins; files are deduplicated on a day change or after
 * heavy appending, and moved aside when too large. Load must run first to rebuild records and
 * indexes; GetIfChanged, LoadOlder and ExportCsv serve readers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace CopyTradeMonitor
{
    /// <summary>
    /// コピーした取引の記録。
    /// マスターとスレーブのポジションを突き合わせ、1件を1行にする
    /// （コピーできなかった分も隠さない）。
    /// </summary>
    public class TradeHistory
    {
        /// <summary>
        /// Upper bound on closed records read at startup, and the size NewRecord trims back to;
        /// open records are not counted against it when loading and are never removed by trimming.
        /// </summary>
        public const int MaxRecords = 5000;
        // 起動時に読む月数。今月と先月と先々月の3か月。
        private const int LoadMonths = 3;
        /// <summary>
        /// All days of a month map to the same file name built from year and month, so "today's
        /// file" elsewhere is really the current month's file, e.g. trades_yyyyMM.jsonl.
        /// </summary>
        private string FileFor(DateTime month)
        {
            return Path.Combine(_dir, "trades_" + month.ToString("yyyyMM") + ".jsonl");
        }
        // 保存待ちの上限（文字数）。超えた行は書かない
        private const int UnsavedMaxChars = 8 * 1024 * 1024;
        private readonly string _dir;
        private readonly Action<string> _log;
        private int _seq;
        /// <summary>
        /// Bytes appended since the last compaction or split; MaybeCompact compares it with
        /// _compactedSize to decide when to deduplicate or split.
        /// </summary>
        private long _appended;        // 最後に詰め直してから書き足したバイト数
        /// <summary>
        /// Size of the current month's file right after the last load, compaction or split, used as
        /// the baseline that appended bytes are added to.
        /// </summary>
        private long _compactedSize;   // 最後に詰め直したときの今日のファイルの大きさ
        /// <summary>
        /// Number of lines waiting in _unsaved, reported only in the catch-up log after a failed
        /// write.
        /// </summary>
        private int _unsavedLines;
        // 見えなくなったポジションを決済済みとするまで待つ時間
        public static double GoneHoldSec = 2;
        // 確定損益の差から損益を付けるまで待つ時間
        public static double SettleSec = 3;
        /// <summary>
        /// A live master position must have been seen this long before DetectUncopied will record
        /// it as uncopied or as having no slave.
        /// </summary>
        public static double UncopiedSec = 10;   // 未コピーと判定するまでの時間
        /// <summary>
        /// Counted from _trackingSince, which ResetTracking restarts, so uncopied detection also
        /// pauses after a reset.
        /// </summary>
        public static double WarmupSec = 15;     // 起動直後は不在の判定をしない時間
        /// <summary>
        /// How long a "stale" snapshot may stand in for the last good one before the account is
        /// treated as lost and re-examined from scratch.
        /// </summary>
        public static double StaleKeepSec = 60;  // 届かなくなってから持ち続ける時間
        /// <summary>
        /// Compaction also requires the appended bytes to reach the last compacted size, so a file
        /// has to roughly double before it is rewritten.
        /// </summary>
        public static long CompactMinBytes = 16 * 1024 * 1024; // これより小さいうちは詰め直さない
        // 今日のファイルがこの大きさを超えたら、ここまでを別のファイルに移す
        public static long SplitAtBytes = 24L * 1024 * 1024;
        /// <summary>
        /// Guards the record list, indexes and tracking state; public entry points take it, and the
        /// private helpers assume the caller already holds it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Kept oldest first: LoadCore reverses its newest-first read and NewRecord appends at the
        /// end.
        /// </summary>
        private readonly List<TradeRecord> _records = new List<TradeRecord>();
        /// <summary>
        /// Key is "login_magic:slaveTicket"; when two records share a key the one indexed last
        /// wins.
        /// </summary>
        private readonly Dictionary<string, TradeRecord> _bySlave = new Dictionary<string, TradeRecord>();
        /// <summary>
        /// Key is "masterAccount:masterTicket"; holds every record made from that master position,
        /// one per slave plus any master-only record.
        /// </summary>
        private readonly Dictionary<string, List<TradeRecord>> _byMaster = new Dictionary<string, List<TradeRecord>>();
        /// <summary>
        /// Key is "masterAccount:masterTicket|login_magic", or with nothing after the bar for
        /// records that have no slave login; the first record indexed for a key is kept.
        /// </summary>
        private readonly Dictionary<string, TradeRecord> _byPair = new Dictionary<string, TradeRecord>();
        /// <summary>
        /// Per master account: the positions seen so far and whether the next good snapshot starts
        /// fresh.
        /// </summary>
        private readonly Dictionary<string, MTrack> _masters = new Dictionary<string, MTrack>();
        /// <summary>
        /// Per slave key (login_magic): open positions, disappearance timers and the
        /// realized-balance baseline used to attribute profit.
        /// </summary>
        private readonly Dictionary<string, STrack> _slaves = new Dictionary<string, STrack>();
        // 見送り理由は「マスター口座:コピー元チケット|スレーブの識別（口座_magic）」で引く。
        // 1つのマスターに複数のスレーブがつくとき、コピー元を見送った相手はそれぞれ違うため
        private readonly Dictionary<string, KeyValuePair<string, DateTime>> _skipWhy =
            new Dictionary<string, KeyValuePair<string, DateTime>>();
        /// <summary>
        /// Slave name to master account, filled by TakeSkipReasons; DetectUncopied uses it only to
        /// tell whether any slave has ever reported for a master.
        /// </summary>
        private readonly Dictionary<string, string> _slaveMasterOf = new Dictionary<string, string>();
        // 処理済みの決済明細（同じ明細を二重に数えないため）
        private readonly Dictionary<string, DateTime> _seenMoney = new Dictionary<string, DateTime>();
        // マスターの決済明細の保管分（キー：マスター口座 + ":" + ticket）
        private readonly Dictionary<string, MClose> _mMoney = new Dictionary<string, MClose>();
        /// <summary>
        /// Limits PruneMoney to one pass every five minutes.
        /// </summary>
        private DateTime _lastMoneyPrune = DateTime.MinValue;
        /// <summary>
        /// Replaced as a whole on each Update, so a warning disappears as soon as its cause no
        /// longer occurs.
        /// </summary>
        private List<string> _warnings = new List<string>();
        /// <summary>
        /// Start of the warm-up window checked by DetectUncopied.
        /// </summary>
        private DateTime _trackingSince = DateTime.Now;
        /// <summary>
        /// Bumped on every Save, load and split; GetIfChanged compares it with the caller's copy to
        /// skip unchanged snapshots.
        /// </summary>
        private int _version = 1;
        /// <summary>
        /// MinValue means the last write succeeded; any other value is the time of the last logged
        /// failure and throttles failure logs to one per ten minutes.
        /// </summary>
        private DateTime _lastSaveError = DateTime.MinValue;
        /// <summary>
        /// Earliest time from which the in-memory records are complete; it only moves forward, as
        /// records are skipped, trimmed or moved to a split file.
        /// </summary>
        private DateTime _coveredFrom = DateTime.MinValue; // 読んだ分が、記録のどこから始まっているか
        /// <summary>
        /// Day of the last compaction; a different value for today makes MaybeCompact deduplicate
        /// regardless of size.
        /// </summary>
        private DateTime _compactDay = DateTime.Today;  // 詰め直した日（日付が変わったら詰め直す）
        // ファイルへの保存待ち（書けなかった分は次に書き足す）
        private readonly StringBuilder _unsaved = new StringBuilder();

        /// <summary>
        /// Touches no files; Load has to be called before records exist in memory.
        /// </summary>
        public TradeHistory(string dir, Action<string> log) { _dir = dir; _log = log; }

        // ------------------- 読み込み・保存 -------------------

        // 行から取り出す。行を組み立てる側と同じ形のものだけを取り出す
        private static string Field(string line, string name)
        {
            // Matches only string-valued fields in the compact form the serializer writes
            // ("name":"value" with no spaces). For a line containing "Id":"abc-1" this returns
            // abc-1.
            var key = "\"" + name + "\":\"";
            var start = line.IndexOf(key, StringComparison.Ordinal);
            if (start < 0) return "";
            start += key.Length;
            // The value ends at the next quote, so any escaped quote inside a value cuts it short;
            // a missing key or missing closing quote gives "".
            var end = line.IndexOf('\"', start);
            return end < 0 ? "" : line.Substring(start, end - start);
        }

        // 行の時刻。開いたままの行には時刻が無い
        private static DateTime? LineTime(string line)
        {
            // Open lines carry no time, so callers include them regardless of cut-off times or the
            // record cap.
            if (line.IndexOf("\"IsOpen\":true", StringComparison.Ordinal) >= 0) return null;
            // A line with a slave ticket is dated by the slave's close time, otherwise by the
            // master's; each falls back to the open time and finally to MinValue.
            var isS = Field(line, "STicket").Length > 0;
            return TradeRecord.P(Field(line, isS ? "SCloseAt" : "MCloseAt"))
                   ?? TradeRecord.P(Field(line, isS ? "SOpenAt" : "MOpenAt"))
                   ?? DateTime.MinValue;
        }

        // 記録の時刻（開いたままの記録には無い）
        private static DateTime? RecordTime(TradeRecord r)
        {
            // Same rule as LineTime but on a parsed record: null for open records, otherwise close
            // time, then open time, then MinValue.
            return !r.IsOpen ? (r.CloseTime ?? r.OpenTime ?? DateTime.MinValue) : (DateTime?)null;
        }

        // 行を読み直す：同じ記録（Id）の行が重複して残っているときは、いちばん新しい行だけにする。
        // 同じファイルの行は順番で後の行が優先。
        // rewrite のときは、溜まった重複を書き直して減らす。
        // 書けなかったときは、読んだ結果だけ返して元のファイルにはさわらない
        private List<string> ReadLatest(string path, bool rewrite)
        {
            // order keeps each Id at the position where it first appears while best keeps its last
            // line, so lines A1, B1, A2 come out as A2, B1.
            var order = new List<string>();
            var best = new Dictionary<string, string>();
            var total = 0;
            // Sharing ReadWrite and Delete lets the file be read while it is being appended to or
            // moved elsewhere.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(fs, new UTF8Encoding(false)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Blank or stray lines, and lines without an Id, are ignored and do not count
                    // towards total.
                    if (line.Length < 2) continue;
                    var id = Field(line, "Id");
                    if (id.Length == 0) continue;
                    total++;
                    if (!best.ContainsKey(id)) order.Add(id);
                    best[id] = line;
                }
            }
            var lines = new List<string>(order.Count);
            foreach (var id in order) lines.Add(best[id]);
            // Rewrites only when some Id occurred more than once; a file without duplicates is
            // left untouched.
            if (rewrite && total > lines.Count)
            {
                // 取り出した分を一時ファイルに置いてから差し替える（途中で止まっても元のファイルは残る）
                var tmp = path + ".tmp";
                try
                {
                    // Every line, including the last, ends with CRLF so later appends start on a
                    // fresh line.
                    File.WriteAllText(tmp, string.Join("\r\n", lines.ToArray())
                        + (lines.Count > 0 ? "\r\n" : ""), new UTF8Encoding(false));
                    // Overwrites the original only after the complete temporary file exists; on
                    // any failure the temporary file is removed, the original stays as it was and
                    // the deduplicated lines are still returned.
                    File.Copy(tmp, path, true);
                    File.Delete(tmp);
                    _log("コピー履歴を詰め直しました " + Path.GetFileName(path) + "（" + total + " 行 → " + lines.Count + " 行）");
                }
                catch (Exception ex) { try { File.Delete(tmp); } catch (Exception) { } _log("コピー履歴の詰め直しに失敗 " + Path.GetFileName(path) + ": " + ex.Message); }
            }
            return lines;
        }

        /// <summary>
        /// 起動時。3か月ぶんのファイルを読む。
        /// </summary>
        public void Load() { LoadCore(); if (MaybeSplit(FileFor(DateTime.Today))) UpdateCoverageAfterSplit(); GC.Collect(); }
        private void LoadCore()
        {
            lock (_lock)
            {
                // Lifts the serializer's default length limit so long lines still parse.
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var order = new List<string>();
                var lines = new Dictionary<string, string>();
                // start is the first day of the current month; the loop reads it and the two
                // months before.
                var today = DateTime.Today; var start = new DateTime(today.Year, today.Month, 1);

                // Reads the oldest month first so that, for an Id written in more than one month,
                // the newest month's line overrides the earlier ones.
                for (int back = LoadMonths - 1; back >= 0; back--)
                {
                    var path = FileFor(start.AddMonths(-back));
                    if (!File.Exists(path)) continue;
                    try
                    {
                        foreach (var line in ReadLatest(path, true))
                        {
                            var id = Field(line, "Id");
                            if (!lines.ContainsKey(id)) order.Add(id);
                            lines[id] = line;
                        }
                    }
                    catch (Exception ex) { _log("履歴の読み込みに失敗 " + Path.GetFileName(path) + ": " + ex.Message); }
                }
                // 読んだ月より古いファイルがあれば、記録は読んだ最初の月の初めから
                foreach (var p in Directory.Exists(_dir) ? Directory.GetFiles(_dir, "trades_*.jsonl") : new string[0])
                {
                    // Any file whose name sorts before the oldest loaded month's file means
                    // history exists that was not read, so coverage begins at the first day of
                    // that month.
                    if (string.CompareOrdinal(Path.GetFileName(p), Path.GetFileName(FileFor(start.AddMonths(-2)))) < 0)
                    { _coveredFrom = start.AddMonths(-2); break; }
                }
                var records = new List<TradeRecord>();
                var kept = 0;
                // 新しい行から。上限に達したら、それより古い行は読まない
                for (int i = order.Count - 1; i >= 0; i--)
                {
                    var line = lines[order[i]];
                    var t = LineTime(line);
                    if (t.HasValue && kept >= MaxRecords)
                    {
                        // Coverage moves to the latest skipped time, so it starts after the newest
                        // record that was left on disk.
                        if (t.Value > _coveredFrom) _coveredFrom = t.Value;
                        continue;
                    }
                    TradeRecord r = null;
                    // A line that fails to parse is dropped silently, as is one whose parsed Id is
                    // empty.
                    try { r = ser.Deserialize<TradeRecord>(line); } catch (Exception) { continue; }
                    if (r != null && !string.IsNullOrEmpty(r.Id))
                    {
                        r.Normalize();
                        records.Add(r);
                        kept++;
                    }
                }
                records.Reverse(); // 古い順に戻す
                _records.AddRange(records);
                // ファイルが分割されていたら、読んだ分は最も古い記録の時刻から
                var cut = false;
                // A split file's name keeps a dot before .jsonl (trades_yyyyMM.N), so finding one
                // means part of the history was moved aside and coverage is raised to the oldest
                // closed record read.
                foreach (var p in Directory.Exists(_dir) ? Directory.GetFiles(_dir, "trades_*.jsonl") : new string[0])
                    if (Path.GetFileNameWithoutExtension(p).IndexOf('.') >= 0) { cut = true; break; }
                if (cut)
                {
                    // With no closed record at all, coverage becomes the current time.
                    var from = DateTime.Now;
                    foreach (var r in records) { var t = RecordTime(r); if (t.HasValue && t.Value < from) from = t.Value; }
                    if (from > _coveredFrom) _coveredFrom = from;
                }
                // Indexes are rebuilt from scratch after the bulk load, because records were added
                // without Index.
                Reindex();
                var todayPath = FileFor(DateTime.Today);
                // The file size right after ReadLatest's rewrite becomes the compaction baseline.
                _compactedSize = File.Exists(todayPath) ? new FileInfo(todayPath).Length : 0;
                _appended = 0;
                _compactDay = DateTime.Today;
                // Makes the next GetIfChanged return the loaded records.
                _version++;
            }
        }

        // 日付が変わったとき、または書き足した分が大きくなったときに詰め直す。
        // 今日のファイルが大きくなったら、先に別のファイルへの移し替えを試す
        private void MaybeCompact()
        {
            // Runs at the end of every Update, under the lock; a day change forces deduplication
            // even when little was written.
            var newDay = DateTime.Today != _compactDay;
            // Checks the estimated size first; a successful split already leaves a small file, so
            // deduplication is skipped for this round.
            if (!newDay && _compactedSize + _appended >= SplitAtBytes)
            {
                try
                {
                    if (MaybeSplit(FileFor(DateTime.Today)))
                    {
                        _appended = 0;
                        UpdateCoverageAfterSplit();
                        return;
                    }
                }
                catch (Exception ex) { _log("コピー履歴の移し替えに失敗: " + ex.Message); }
            }
            // Without a day change, compaction needs at least CompactMinBytes appended and at
            // least the last compacted size. With a 5 MiB baseline it triggers at 16 MiB appended,
            // since 5 + 16 stays below the 24 MiB split size.
            if (!newDay && !(_appended >= CompactMinBytes && _appended >= _compactedSize)) return;
            try
            {
                // When the month has changed, the previous month's file receives no more appends,
                // so it is deduplicated once here.
                if (newDay && _compactDay.Month != DateTime.Today.Month && File.Exists(FileFor(_compactDay)))
                    ReadLatest(FileFor(_compactDay), true);
                var path = FileFor(DateTime.Today);
                if (File.Exists(path))
                {
                    ReadLatest(path, true);
                    // The compacted size becomes the new baseline, whether or not anything was
                    // rewritten.
                    _compactedSize = new FileInfo(path).Length;
                }
                else _compactedSize = 0;
                // Splits after compaction if deduplication did not bring the file under
                // SplitAtBytes.
                MaybeSplit(path);
            }
            catch (Exception ex) { _log("コピー履歴の詰め直しに失敗: " + ex.Message); }
            // Reset even when compaction failed, so a failing file is retried only after more
            // appends or another day change.
            _appended = 0;
            _compactDay = DateTime.Today;
            GC.Collect();
        }

        // 移し先のファイル名（trades_yyyyMM.1.jsonl, .2, ...）。空きが無ければ null
        private string NextSplitName(string cur)
        {
            // Tries suffixes 1 to 999 in order and takes the first unused name; if all exist,
            // MaybeSplit does not split.
            var name = Path.GetFileNameWithoutExtension(cur);
            for (var i = 1; i < 1000; i++)
            {
                var path = Path.Combine(_dir, name + "." + i + ".jsonl");
                if (!File.Exists(path)) return path;
            }
            return null;
        }

        // ファイルが大きくなったら別の名前に移し、保有中の記録だけを新しいファイルに引き継ぐ
        private bool MaybeSplit(string cur)
        {
            long size;
            try
            {
                // Any error while checking existence or size counts as no split.
                if (!File.Exists(cur)) return false;
                size = new FileInfo(cur).Length;
            }
            catch (Exception) { return false; }
            if (size < SplitAtBytes) return false;
            var moved = NextSplitName(cur);
            if (moved == null) return false;
            try
            {
                // Pending lines are written to the current file first, so they end up in the moved
                // file instead of being lost between the move and the rewrite.
                FlushUnsaved();
                // The whole file is renamed; only open records are written back under the original
                // name below.
                File.Move(cur, moved);
                var ser = new JavaScriptSerializer();
                var sb = new StringBuilder();
                var open = 0;
                // Open lines carry no time and are always read at load, so carrying them over
                // keeps them visible; closed records now live only in the moved file.
                lock (_lock)
                {
                    foreach (var r in _records)
                        if (r.IsOpen) { sb.Append(ser.Serialize(r)).Append("\r\n"); open++; }
                }
                var text = sb.ToString();
                File.WriteAllText(cur, text, new UTF8Encoding(false));
                // The caller resets _appended, so the new baseline is exactly what was written
                // here.
                _compactedSize = Encoding.UTF8.GetByteCount(text);
                // The size is reported in whole MiB, rounded down by integer division.
                _log("コピー履歴が大きくなったので、ここまでを " + Path.GetFileName(moved) + " に移しました（" + size / (1024 * 1024) + "MB。保有中 " + open + " 件は引き継ぎ）");
                return true;
            }
            catch (Exception ex)
            {
                _log("コピー履歴の移し替えに失敗: " + ex.Message);
                return false;
            }
        }

        // 移し替えた後は、メモリにある最も古い記録の時刻から記録していることにする
        private void UpdateCoverageAfterSplit()
        {
            // After a split the in-memory closed records are the only ones outside the moved file,
            // so coverage moves to the oldest of their times; it never moves back.
            lock (_lock)
            {
                var from = DateTime.Now;
                foreach (var r in _records) { var t = RecordTime(r); if (t.HasValue && t.Value < from) from = t.Value; }
                if (from > _coveredFrom) _coveredFrom = from;
                _version++;
            }
        }

        /// <summary>
        /// Readers compare this with the time range they need and call LoadOlder for anything
        /// earlier.
        /// </summary>
        public DateTime CoveredFrom { get { lock (_lock) { return _coveredFrom; } } }

        // メモリに無い記録を、すべてのファイルから from 以降の分だけ読む
        public List<TradeRecord> LoadOlder(DateTime from)
        {
            var have = new HashSet<string>();
            // Only the set of known Ids is taken under the lock; the file reading that follows
            // runs without it and does not rewrite any file.
            lock (_lock) { foreach (var r in _records) have.Add(r.Id); }
            var files = new List<string>(Directory.Exists(_dir) ? Directory.GetFiles(_dir, "trades_*.jsonl") : new string[0]);
            // Ordinal order puts months in time order, and a month's split files (trades_yyyyMM.N)
            // before its main file, because digits sort before 'j'; later files therefore override
            // earlier lines for the same Id.
            files.Sort(StringComparer.Ordinal); // 古い順
            var order = new List<string>();
            var lines = new Dictionary<string, string>();
            foreach (var path in files)
            {
                var name = Path.GetFileNameWithoutExtension(path); // trades_202606 のような形
                // Characters 7 to 12 are the year and month after the seven-character "trades_"
                // prefix; names too short for that give "" and are always read.
                var month = name.Length >= 13 ? name.Substring(7, 6) : "";
                // Skips a file whose whole month ends on or before from. For a from on the tenth
                // of a month, the previous month's file is skipped and that month's own file is
                // read; a from of MinValue reads every file.
                if (from > DateTime.MinValue &&
                    DateTime.TryParseExact(month, "yyyyMM", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var mo) && mo.AddMonths(1) <= from) continue;
                try
                {
                    foreach (var line in ReadLatest(path, false))
                    {
                        var id = Field(line, "Id");
                        if (!lines.ContainsKey(id)) order.Add(id);
                        lines[id] = line;
                    }
                }
                catch (Exception ex) { _log("履歴の読み込みに失敗 " + Path.GetFileName(path) + ": " + ex.Message); }
            }
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var added = new List<TradeRecord>();
            // 新しい行から
            for (int i = order.Count - 1; i >= 0; i--)
            {
                // Records already in memory are not returned again.
                if (have.Contains(order[i])) continue;
                var line = lines[order[i]];
                var t = LineTime(line);
                // Open lines have no time and are always returned; closed ones before from are
                // dropped.
                if (t.HasValue && t.Value < from) continue;
                TradeRecord r = null;
                try { r = ser.Deserialize<TradeRecord>(line); } catch (Exception) { continue; }
                if (r != null && !string.IsNullOrEmpty(r.Id)) { r.Normalize(); added.Add(r); }
            }
            // The result is returned in reverse first-seen order and is not added to _records or
            // the indexes.
            return added;
        }

        // ================== 突き合わせの索引 ==================
        private void Reindex()
        {
            // Needed after any removal from _records, since Index only adds entries.
            _bySlave.Clear(); _byMaster.Clear(); _byPair.Clear();
            foreach (var r in _records) Index(r);
        }
        private void Index(TradeRecord r)
        {
            // 同じログインでも識別子（magic）が違うスレーブは別のスレーブなので、キーは識別子を含める
            if (r.HasSlave) _bySlave[r.SlaveKey + ":" + r.STicket] = r;
            if (r.MTicket.Length > 0)
            {
                var key = r.MAccount + ":" + r.MTicket;
                List<TradeRecord> list;
                if (!_byMaster.TryGetValue(key, out list)) { list = new List<TradeRecord>(); _byMaster[key] = list; }
                // Index runs again for records that are already listed, for example after Reindex,
                // so duplicates are filtered out.
                if (!list.Contains(r)) list.Add(r); // 同じ記録を2回並べない
                // Records without a slave login (master-only) are keyed with an empty part after
                // the bar, which OpenSlaveRecord looks up when a copy appears.
                var pairKey = key + "|" + (r.SLogin.Length > 0 ? r.SlaveKey : "");
                // The first record for a pair is kept, so a later record with the same pair does
                // not replace it.
                if (!_byPair.ContainsKey(pairKey)) _byPair[pairKey] = r;
            }
        }
        // 変わった記録を1行にして保存待ちに積み、すぐに書き出す
        private void Save(TradeRecord r)
        {
            // The version is bumped even when the line is dropped, so viewers still see the
            // in-memory change.
            _version++;
            var line = new JavaScriptSerializer().Serialize(r) + "\r\n";
            // If the buffer would exceed its limit the line is lost, and the log for it is
            // throttled to once per ten minutes.
            if (_unsaved.Length + line.Length <= UnsavedMaxChars)
            {
                _unsaved.Append(line);
                _unsavedLines++;
            }
            else if ((DateTime.Now - _lastSaveError).TotalMinutes >= 10)
            {
                _lastSaveError = DateTime.Now;
                _log("履歴の保存待ちが多すぎるため、この行は書けませんでした");
            }
            // Every Save tries to write at once; when writing fails the lines stay queued and the
            // next call retries them in order.
            FlushUnsaved();
        }

        private void FlushUnsaved()
        {
            if (_unsaved.Length == 0) return;
            try
            {
                // Creates the folder on the first write.
                Directory.CreateDirectory(_dir);
                var text = _unsaved.ToString();
                File.AppendAllText(FileFor(DateTime.Today), text, new UTF8Encoding(false));
                // Counts UTF-8 bytes, which is what the size thresholds are measured in.
                _appended += Encoding.UTF8.GetByteCount(text);
                // The catch-up message appears only when an earlier failure was recorded and more
                // than one line was waiting.
                if (_unsavedLines > 1 && _lastSaveError != DateTime.MinValue)
                    _log("書けていなかったコピー履歴 " + _unsavedLines + " 行を書き足しました");
                // The buffer is cleared only after a successful append, so a failure keeps every
                // line for the next attempt.
                _unsaved.Length = 0;
                _unsavedLines = 0;
                _lastSaveError = DateTime.MinValue;
            }
            catch (Exception ex)
            {
                // On failure nothing is cleared; only the log is throttled.
                if ((DateTime.Now - _lastSaveError).TotalMinutes >= 10)
                {
                    _lastSaveError = DateTime.Now;
                    _log("履歴の保存に失敗（あとで書き足します）: " + ex.Message);
                }
            }
        }

        // ================== 記録の生成 ==================
        private TradeRecord NewRecord()
        {
            // Id is the current tick count in hex plus a running counter, so records created
            // within the same tick still differ.
            var r = new TradeRecord { Id = DateTime.Now.Ticks.ToString("x") + "-" + (++_seq), IsOpen = true };
            _records.Add(r);
            // 上限の2割増しを超えたら、決済済みの古い記録から上限まで減らす
            if (_records.Count > MaxRecords * 6 / 5)
            {
                var drop = _records.Count - MaxRecords;
                for (var i = 0; i < _records.Count && drop > 0;)
                {
                    if (!_records[i].IsOpen)
                    {
                        var t = RecordTime(_records[i]);
                        // Coverage moves to the newest dropped time, because memory no longer
                        // holds that period completely.
                        if (t.HasValue && t.Value > _coveredFrom) _coveredFrom = t.Value;
                        _records.RemoveAt(i);
                        drop--;
                    }
                    else i++;
                }
                // Removed records may still be in the indexes, so they are rebuilt.
                Reindex();
            }
            return r;
        }

        private static void AddNote(TradeRecord r, string note)
        {
            // A note that already occurs anywhere in the text is not added again; notes are joined
            // with a full-width slash.
            if (r.Note.Contains(note)) return;
            r.Note = r.Note.Length > 0 ? r.Note + "／" + note : note;
        }

        public List<TradeRecord> GetIfChanged(ref int version)
        {
            lock (_lock)
            {
                // Returns null when nothing changed since the caller's version; otherwise updates
                // the caller's version and returns the records newest first, each taken through
                // Clone.
                if (version == _version) return null;
                version = _version;
                var list = new List<TradeRecord>(_records.Count);
                for (var i = _records.Count - 1; i >= 0; i--) list.Add(_records[i].Clone());
                return list;
            }
        }

        public List<string> Warnings { get { lock (_lock) { return new List<string>(_warnings); } } }

        /// <summary>
        /// 追跡している状態を捨てて、初めから見直す
        /// </summary>
        public void ResetTracking()
        {
            // Records are kept; only tracking is dropped, so every account is re-examined as fresh
            // and uncopied detection waits for a new warm-up.
            lock (_lock) { _masters.Clear(); _slaves.Clear(); _trackingSince = DateTime.Now; }
        }

        /// <summary>
        /// マスターとスレーブの最新の状態を受け取り、記録を更新する
        /// </summary>
        public void Update(List<MasterSample> masters, List<SlaveSample> slaves, DateTime now)
        {
            lock (_lock)
            {
                // Retries lines left unwritten by earlier failures before anything new is queued.
                FlushUnsaved();
                var warnings = new List<string>();
                var seenM = new HashSet<string>();
                var seenS = new HashSet<string>();

                // Masters are processed before slaves so that FillMaster on new slave records sees
                // this round's master positions.
                foreach (var m in masters) { seenM.Add(m.Account); UpdateMaster(m, now); }

                foreach (var slave in slaves) seenS.Add(UpdateSlave(slave, now, warnings));

                // 届かなくなったマスターは、次に届いたときに初めから見直す
                foreach (var kv in _masters)
                    if (!seenM.Contains(kv.Key))
                    {
                        kv.Value.Fresh = true;
                        foreach (var p in kv.Value.Open.Values) p.GoneSince = null;
                    }
                foreach (var kv in _slaves)
                    if (!seenS.Contains(kv.Key))
                    {
                        // A slave absent from this batch loses its pending profit state the same
                        // way as one reporting a bad state.
                        ResetSlaveTrack(kv.Value);
                    }

                // Skip reasons are taken before uncopied detection so that records created in this
                // round can carry them.
                TakeSkipReasons(slaves, now);
                DetectUncopied(masters, slaves, now);
                PruneMoney(now);
                _warnings = warnings;
                // Compaction runs last, after this round's lines have been queued and flushed.
                MaybeCompact();
            }
        }

        private void UpdateMaster(MasterSample m, DateTime now)
        {
            MTrack tr;
            if (!_masters.TryGetValue(m.Account, out tr)) { tr = new MTrack(); _masters[m.Account] = tr; }
            if (!string.IsNullOrEmpty(m.Currency)) tr.Currency = m.Currency;
            // Close details are applied whatever the snapshot state, so profits still arrive while
            // positions cannot be read.
            ApplyMasterMoney(m, tr, now);
            // 一時的に届かないだけなら、しばらくはそれまでの状態を持ち続ける
            if (m.State == "stale" && m.PosList != null && !tr.Fresh && KeepThroughStale(ref tr.StaleSince, now)) return;
            if (m.State != "stale") tr.StaleSince = null;
            // A state other than ok, or a missing list, marks the account fresh so its next good
            // snapshot is checked from scratch.
            if (m.State != "ok" || m.PosList == null)
            {
                tr.Fresh = true;
                foreach (var p in tr.Open.Values) p.GoneSince = null;
                return;
            }
            var live = new Dictionary<string, ShmPosition>();
            // Pending orders and entries without a ticket are not positions and are ignored.
            foreach (var p in m.PosList)
                if (!p.IsPending && p.Ticket.Length > 0) live[p.Ticket] = p;
            // The snapshot's own time is used unless it is missing or later than now.
            var seenAt = m.At.HasValue && m.At.Value <= now ? m.At.Value : now;
            // 見直し直後は、届いていないポジションの記録を時刻不明で決済済みにする
            if (tr.Fresh)
                foreach (var r in _records)
                    if (r.MAccount == m.Account && r.MTicket.Length > 0 && !r.MasterClosed && !live.ContainsKey(r.MTicket))
                        CloseMaster(r, null);
            foreach (var kv in live)
            {
                MPos mp;
                if (!tr.Open.TryGetValue(kv.Key, out mp))
                {
                    // Open time is estimated as the snapshot time minus the reported age; an age
                    // of 30 gives 30 seconds before seenAt.
                    mp = new MPos { FirstSeen = seenAt, OpenAt = seenAt.AddSeconds(-kv.Value.AgeSeconds) };
                    tr.Open[kv.Key] = mp;
                    // A ticket that shows up again reopens records closed earlier, such as those
                    // closed with unknown time on a fresh start.
                    ReopenMaster(m.Account + ":" + kv.Key);
                }
                mp.Pos = kv.Value;
                mp.GoneSince = null;
            }
            // Keys are copied because entries are removed inside the loop.
            foreach (var ticket in new List<string>(tr.Open.Keys))
            {
                if (live.ContainsKey(ticket)) continue;
                var mp = tr.Open[ticket];
                // The first miss only starts the timer at the snapshot time; a missing position is
                // closed after GoneHoldSec, with the time of that first miss as its close time.
                if (!mp.GoneSince.HasValue) mp.GoneSince = seenAt;
                else if ((now - mp.GoneSince.Value).TotalSeconds >= GoneHoldSec)
                {
                    tr.Open.Remove(ticket);
                    List<TradeRecord> list;
                    if (_byMaster.TryGetValue(m.Account + ":" + ticket, out list))
                        foreach (var r in list)
                            if (!r.MasterClosed) CloseMaster(r, mp.GoneSince);
                }
            }
            // Cleared only after a complete good snapshot.
            tr.Fresh = false;
        }

        private void ApplyMasterMoney(MasterSample m, MTrack tr, DateTime now)
        {
            if (m.Closes == null) return;
            foreach (var c in m.Closes)
            {
                if (c.Ticket.Length == 0) continue;
                // A close event is taken once per master account and EventKey; PruneMoney forgets
                // seen keys after 15 minutes.
                var seenKey = "M" + m.Account + ":" + c.EventKey;
                if (_seenMoney.ContainsKey(seenKey)) continue;
                _seenMoney[seenKey] = now;
                var key = m.Account + ":" + c.Ticket;
                MClose mc;
                // Partial closes of one ticket accumulate in one entry: money is summed, and the
                // close price kept as lots-weighted.
                if (!_mMoney.TryGetValue(key, out mc)) { mc = new MClose(); _mMoney[key] = mc; }
                mc.At = now;
                if (c.HasMoney) { mc.HasMoney = true; mc.Money = Math.Round(mc.Money + c.Net, 2); }
                // Example: 0.1 lots at 1.2000 and 0.3 lots at 1.2040 give PxLots 0.4812 over 0.4
                // lots, a close price of 1.2030.
                if (c.ClosePrice > 0 && c.Lots > 0) { mc.PxLots += c.ClosePrice * c.Lots; mc.Lots += c.Lots; }
                List<TradeRecord> list;
                // Every record copied from this master ticket is updated and saved; records
                // created later receive the values through FillMaster.
                if (_byMaster.TryGetValue(key, out list)) foreach (var r in list)
                    { PutMasterClose(r, mc, tr.Currency); Save(r); }
            }
        }
        private static void PutMasterClose(TradeRecord r, MClose c, string currency)
        {
            if (c.HasMoney)
            {
                r.MProfit = c.Money;
                if (!string.IsNullOrEmpty(currency)) r.MCurrency = currency;
            }
            // Close price and lots are taken only when some lots were reported.
            if (c.Lots > 0) { r.MClosePrice = c.PxLots / c.Lots; r.MCloseLots = c.Lots; }
        }

        // スレーブの決済明細から損益と決済価格を付ける
        private void ApplySlaveMoney(string key, SlaveInfo info, STrack tr, DateTime now)
        {
            foreach (var c in info.Closes)
            {
                if (c.Ticket.Length == 0) continue;
                // A close event is taken once per slave key and EventKey, whether or not a
                // matching record exists.
                var seenKey = "S" + key + ":" + c.EventKey;
                if (_seenMoney.ContainsKey(seenKey)) continue;
                _seenMoney[seenKey] = now;
                // Exact amounts are collected even without a record, because they are already in
                // the realized balance and Settle subtracts them to avoid counting them twice.
                if (c.HasMoney) tr.ExactAcc += c.Net;
                TradeRecord r;
                if (!_bySlave.TryGetValue(key + ":" + c.Ticket, out r)) continue;
                if (c.HasMoney)
                {
                    // The first exact amount replaces any estimate from a balance difference;
                    // later ones for the same ticket add to it. Group markers are cleared because
                    // the amount is now the record's own.
                    r.Profit = Math.Round((r.ProfitExact ? (r.Profit ?? 0) : 0) + c.Net, 2);
                    r.ProfitExact = true;
                    r.ProfitGroup = 0;
                    r.ProfitInGroup = false;
                    if (info.Currency.Length > 0) r.Currency = info.Currency;
                }
                if (c.ClosePrice > 0 && c.Lots > 0)
                {
                    // Weighted average of all partial closes: 0.2 lots at 1.1000 then 0.2 at
                    // 1.1010 give 1.1005 over 0.4 lots.
                    r.SClosePrice = (r.SClosePrice * r.SCloseLots + c.ClosePrice * c.Lots) / (r.SCloseLots + c.Lots);
                    r.SCloseLots += c.Lots;
                }
                Save(r);
            }
        }

        private void PruneMoney(DateTime now)
        {
            // Runs at most once every five minutes.
            if ((now - _lastMoneyPrune).TotalMinutes < 5) return;
            _lastMoneyPrune = now;
            foreach (var k in new List<string>(_seenMoney.Keys))
                if ((now - _seenMoney[k]).TotalMinutes > 15) _seenMoney.Remove(k);
            foreach (var k in new List<string>(_mMoney.Keys))
                if ((now - _mMoney[k].At).TotalHours > 24) _mMoney.Remove(k);
        }

        private void CloseMaster(TradeRecord r, DateTime? at)
        {
            // A record with a slave stays open until the slave side closes it; only master-only
            // records close here.
            r.MasterClosed = true;
            // With no time given, the close time is left empty and, for master-only records, the
            // close is marked as unknown.
            r.MCloseAt = at.HasValue ? TradeRecord.T(at.Value) : "";
            if (!r.HasSlave) { r.IsOpen = false; r.CloseUnknown = !at.HasValue; }
            Save(r);
        }

        // 決済済みにしたマスターのポジションが再び見えたら、開いた状態に戻す
        private void ReopenMaster(string masterKey)
        {
            List<TradeRecord> list;
            if (!_byMaster.TryGetValue(masterKey, out list)) return;
            foreach (var r in list)
            {
                if (r.MasterClosed)
                {
                    r.MasterClosed = false;
                    r.MCloseAt = "";
                    // Only master-only records change their open state; records with a slave are
                    // driven by the slave side.
                    if (!r.HasSlave) { r.IsOpen = true; r.CloseUnknown = false; }
                    Save(r);
                }
            }
        }

        private static bool KeepThroughStale(ref DateTime? since, DateTime now)
        {
            // The stale start is stamped on the first stale call and cleared by the caller only
            // when a non-stale snapshot arrives, so the window does not restart on every stale
            // sample.
            if (!since.HasValue) since = now;
            return (now - since.Value).TotalSeconds < StaleKeepSec;
        }

        private static void ResetSlaveTrack(STrack tr)
        {
            // Open positions are kept so their records continue if the slave returns; pending
            // profit state is dropped and HasRealized false makes the next realized value a new
            // baseline instead of a difference to attribute.
            tr.Fresh = true;
            tr.Pending.Clear();
            tr.BaseHeld = false;
            tr.HasRealized = false;
            tr.ExactAcc = 0;
            foreach (var p in tr.Open.Values)
            {
                p.GoneSince = null;
                p.GoneUnknown = false;
            }
        }

        // スレーブ1つ分を更新し、そのスレーブのキー（口座_magic）を返す
        private string UpdateSlave(SlaveSample s, DateTime now, List<string> warn)
        {
            var info = s.Info;
            // Key is login_magic when the slave reports a login, otherwise its name without
            // SlavePrefix.
            var key = info != null && info.Login.Length > 0
                ? info.Login + "_" + info.Magic
                : s.Name.StartsWith(ShmDiscovery.SlavePrefix, StringComparison.Ordinal)
                    ? s.Name.Substring(ShmDiscovery.SlavePrefix.Length) : s.Name;
            STrack tr;
            // A new track starts with the slave's open records so positions closed while it was
            // untracked are still detected and closed.
            if (!_slaves.TryGetValue(key, out tr))
            {
                tr = new STrack();
                _slaves[key] = tr;
                foreach (var r in _records)
                    if (r.IsOpen && r.HasSlave && r.SlaveKey == key) tr.Open[r.STicket] = new SPos { Rec = r };
            }
            // Stale data is held only for an active, non-fresh slave, and only for StaleKeepSec.
            if (s.State == "stale" && info != null && !info.Deinit && !tr.Fresh && KeepThroughStale(ref tr.StaleSince, now)) return key;
            if (s.State != "stale") tr.StaleSince = null;
            var ok = s.State == "ok" && info != null && !info.Deinit;
            // Without a complete position list, missing tickets cannot be told from unreported
            // ones, so the slave is treated as unavailable and a warning is added on every update.
            if (ok && !info.PositionsComplete)
            {
                ok = false;
                warn.Add("スレーブ " + info.Login + "/" + info.Magic + (info.Positions.Count == 0
                    ? " はポジションの明細を送らない版のEAのため、履歴を記録できません（v6.39 以降に更新すると記録されます）。"
                    : " はポジションが " + info.Positions.Count + " 件を超えているため、超えている間は履歴を記録できません（明細は " + info.Positions.Count + " 件まで）。"));
            }
            if (!ok) { ResetSlaveTrack(tr); return key; }
            // Close details are applied before positions so records already carry exact profit
            // when they are closed below.
            ApplySlaveMoney(key, info, tr, now);
            // Uses the slave's read time unless it is missing or later than now.
            var seenAt = info.ReadAt > DateTime.MinValue && info.ReadAt <= now ? info.ReadAt : now;
            var live = new Dictionary<string, ShmPosition>();
            foreach (var p in info.Positions)
                if (p.Ticket.Length > 0) live[p.Ticket] = p;
            foreach (var kv in live)
            {
                var pos = kv.Value;
                SPos sp;
                if (!tr.Open.TryGetValue(kv.Key, out sp))
                {
                    sp = new SPos { Rec = OpenSlaveRecord(info, pos, seenAt) };
                    tr.Open[kv.Key] = sp;
                }
                sp.GoneSince = null;
                sp.GoneUnknown = false;
                var r = sp.Rec;
                // A drop in volume beyond a small float tolerance is a partial close; once a
                // baseline exists the record is queued so the balance increase is attributed to
                // it.
                if (pos.Volume < r.SLots - 1e-9)
                {
                    r.SLots = pos.Volume;
                    AddNote(r, "一部決済あり");
                    if (!tr.Fresh && tr.HasRealized)
                    {
                        HoldBase(tr);
                        tr.Pending.Add(r);
                        tr.PendingAt = now;
                    }
                    Save(r);
                }
                else if (pos.Volume > r.SLots + 1e-9)
                {
                    r.SLots = pos.Volume;
                    Save(r);
                }
                // A copy created before its master was visible gets retried on every update until
                // master details are found.
                if (r.Kind == "copy" && r.MSymbol.Length == 0 && FillMaster(r)) Save(r);
            }
            // Set while any disappearance is still inside GoneHoldSec, which holds settlement
            // back.
            var waiting = false;
            foreach (var ticket in new List<string>(tr.Open.Keys))
            {
                if (live.ContainsKey(ticket)) continue;
                var sp = tr.Open[ticket];
                // The first miss stamps the time; GoneUnknown records that the slave had just
                // started fresh, so the true close time was not observed.
                if (!sp.GoneSince.HasValue)
                {
                    sp.GoneSince = seenAt;
                    sp.GoneUnknown = tr.Fresh;
                    if (!tr.Fresh && tr.HasRealized) HoldBase(tr);
                    waiting = true;
                }
                else if ((now - sp.GoneSince.Value).TotalSeconds < GoneHoldSec)
                {
                    waiting = true;
                }
                else
                {
                    // After GoneHoldSec the position is dropped from tracking and its record
                    // closed.
                    tr.Open.Remove(ticket);
                    var rec = sp.Rec;
                    rec.IsOpen = false;
                    if (sp.GoneUnknown)
                    {
                        rec.CloseUnknown = true;
                        rec.SCloseAt = "";
                    }
                    else
                    {
                        rec.SCloseAt = TradeRecord.T(sp.GoneSince.Value);
                        // Only closes after a baseline was held join the settlement; unknown-time
                        // closes never do.
                        if (tr.BaseHeld)
                        {
                            tr.Pending.Add(rec);
                            // PendingAt tracks the latest event, so SettleSec is counted from the
                            // last close.
                            if (sp.GoneSince.Value > tr.PendingAt) tr.PendingAt = sp.GoneSince.Value;
                        }
                    }
                    Save(rec);
                }
            }
            // Settles once nothing is still disappearing and SettleSec has passed since the last
            // pending event, giving the realized balance time to catch up.
            if (tr.Pending.Count > 0 && !waiting && (now - tr.PendingAt).TotalSeconds >= SettleSec)
                Settle(tr, info.Realized);
            // The baseline is released only when nothing is pending or waiting.
            if (tr.Pending.Count == 0 && !waiting) tr.BaseHeld = false;
            // Without a held baseline the latest realized balance becomes the next baseline, and
            // exact amounts seen so far are discarded since they are already in it.
            if (!tr.BaseHeld)
            {
                tr.LastRealized = info.Realized;
                tr.HasRealized = true;
                tr.ExactAcc = 0;
            }
            tr.Fresh = false;
            return key;
        }

        // 決済が始まる前の確定損益を基準として残す
        private static void HoldBase(STrack tr)
        {
            // Only the first call freezes the baseline, so it stays at the balance from before the
            // first close of the burst.
            if (tr.BaseHeld) return;
            tr.PendingBase = tr.LastRealized;
            tr.BaseHeld = true;
        }

        // 確定損益の差（明細で付けた分を除く）を、待っていた決済の先頭の記録に付ける。
        // 同時に決済した残りの記録は、その合計に含まれる印を付ける
        private void Settle(STrack tr, double realizedNow)
        {
            // Example: base 1000.00, realized now 1025.50 and 10.00 already given by close details
            // leave 15.50 for this group.
            var diff = Math.Round(realizedNow - tr.PendingBase - tr.ExactAcc, 2);
            tr.ExactAcc = 0;
            var group = new List<TradeRecord>();
            foreach (var r in tr.Pending)
                if (!group.Contains(r) && !r.ProfitExact) group.Add(r);
            // With nothing to attribute the difference is discarded.
            if (group.Count == 0) { tr.Pending.Clear(); return; }
            var first = group[0];
            // The amount is added to any existing profit, so repeated partial closes of one record
            // accumulate.
            first.Profit = Math.Round((first.Profit ?? 0) + diff, 2);
            // The first record carries the whole sum; ProfitGroup tells how many closes it covers,
            // and the others are only marked as included.
            if (group.Count > 1) first.ProfitGroup = group.Count;
            Save(first);
            for (var i = 1; i < group.Count; i++)
            {
                group[i].ProfitInGroup = true;
                Save(group[i]);
            }
            tr.Pending.Clear();
        }

        // スレーブの新しいポジションの記録。同じチケットの記録や、コピー元の未コピー・スレーブなしの記録があればそれを使う
        private TradeRecord OpenSlaveRecord(SlaveInfo info, ShmPosition pos, DateTime now)
        {
            var slaveKey = info.Login + "_" + info.Magic;
            TradeRecord r;
            // A known ticket of this slave reuses its record and reopens it, for example one
            // closed while the slave was reset.
            if (_bySlave.TryGetValue(slaveKey + ":" + pos.Ticket, out r))
            {
                r.IsOpen = true;
                r.SCloseAt = "";
                r.CloseUnknown = false;
                Save(r);
                return r;
            }
            var masterTicket = pos.MasterTicket ?? "";
            // A master ticket of "0" or empty means no master link; the two cases get different
            // notes below.
            var linked = masterTicket.Length > 0 && masterTicket != "0";
            if (linked)
            {
                var masterKey = info.MasterAccount + ":" + masterTicket;
                TradeRecord found;
                // An uncopied record for this master ticket and slave turns into the copy, keeping
                // its master details.
                if (_byPair.TryGetValue(masterKey + "|" + slaveKey, out found) && found.Kind == "uncopied")
                {
                    r = found;
                    AddNote(r, "未コピーと判定した後にコピーされた");
                }
                else if (_byPair.TryGetValue(masterKey + "|", out found) && found.Kind == "master")
                {
                    r = found;
                    _byPair.Remove(masterKey + "|");
                }
            }
            // Any other case, including a linked ticket with no prior record, gets a new record.
            if (r == null) r = NewRecord();
            r.Kind = linked ? "copy" : "slave";
            r.IsOpen = true;
            r.CloseUnknown = false;
            r.MAccount = info.MasterAccount;
            if (linked) r.MTicket = masterTicket;
            r.SLogin = info.Login;
            r.SMagic = info.Magic;
            r.STicket = pos.Ticket;
            r.SSymbol = pos.Symbol;
            r.SSide = pos.Type;
            r.SLots = pos.Volume;
            r.SPrice = pos.Price;
            // now here is the slave's read time, so the open time is that time minus the reported
            // age.
            r.SOpenAt = TradeRecord.T(now.AddSeconds(-pos.AgeSeconds));
            if (info.Currency.Length > 0) r.Currency = info.Currency;
            if (!linked)
                AddNote(r, masterTicket == "0" ? "EAの対応表にないポジション（手動発注など）" : "コピー元不明（対応を送らない版のEA）");
            // Index and Save come after FillMaster so the saved line and the pair key include the
            // slave fields.
            FillMaster(r);
            Index(r);
            Save(r);
            return r;
        }

        // マスター側の欄を、見えているマスターのポジションか同じコピー元の別の記録から埋める
        private bool FillMaster(TradeRecord r)
        {
            // Returns true only when master symbol and details were set, which stops UpdateSlave
            // retrying.
            if (r.MTicket.Length == 0) return false;
            MTrack tr;
            var currency = _masters.TryGetValue(r.MAccount, out tr) ? tr.Currency : "";
            if (currency.Length > 0) r.MCurrency = currency;
            MClose mc;
            // Master close details stored earlier are applied even when the master position is
            // gone.
            if (_mMoney.TryGetValue(r.MAccount + ":" + r.MTicket, out mc)) PutMasterClose(r, mc, currency);
            MPos mp;
            // A live master position is preferred, since it holds current lots and price.
            if (_masters.TryGetValue(r.MAccount, out tr) && tr.Open.TryGetValue(r.MTicket, out mp) && mp.Pos != null)
            {
                r.MSymbol = mp.Pos.Symbol;
                r.MSide = mp.Pos.Type;
                r.MLots = mp.Pos.Volume;
                r.MPrice = mp.Pos.Price;
                r.MOpenAt = TradeRecord.T(mp.OpenAt);
                return true;
            }
            // Otherwise details come from the first other record of the same master ticket that
            // has them; close price and master profit are copied only when this record lacks them.
            List<TradeRecord> list;
            if (_byMaster.TryGetValue(r.MAccount + ":" + r.MTicket, out list))
            {
                foreach (var other in list)
                {
                    if (ReferenceEquals(other, r) || other.MSymbol.Length == 0) continue;
                    r.MSymbol = other.MSymbol;
                    r.MSide = other.MSide;
                    r.MLots = other.MLots;
                    r.MPrice = other.MPrice;
                    r.MOpenAt = other.MOpenAt;
                    r.MasterClosed = other.MasterClosed;
                    r.MCloseAt = other.MCloseAt;
                    if (r.MClosePrice == 0 && other.MClosePrice > 0)
                    {
                        r.MClosePrice = other.MClosePrice;
                        r.MCloseLots = other.MCloseLots;
                    }
                    if (!r.MProfit.HasValue && other.MProfit.HasValue)
                    {
                        r.MProfit = other.MProfit;
                        r.MCurrency = other.MCurrency;
                    }
                    return true;
                }
            }
            return false;
        }

        // スレーブが送ってくる見送り理由を覚え、未コピーの記録に書き添える（1時間で忘れる）
        private void TakeSkipReasons(List<SlaveSample> slaves, DateTime now)
        {
            foreach (var s in slaves)
            {
                var info = s.Info;
                // Slaves without a master account, or shutting down, are skipped and their mapping
                // is not updated.
                if (info == null || info.Deinit || string.IsNullOrEmpty(info.MasterAccount)) continue;
                _slaveMasterOf[s.Name] = info.MasterAccount;
                if (info.Skips == null) continue;
                var slaveKey = info.Login + "_" + info.Magic;
                foreach (var kv in info.Skips)
                {
                    // Same shape as the _byPair key, so an uncopied record for this pair can be
                    // found directly.
                    var key = info.MasterAccount + ":" + kv.Key + "|" + slaveKey;
                    // The first reason for a key is kept until it is forgotten after an hour;
                    // later reasons for it are ignored.
                    if (_skipWhy.ContainsKey(key)) continue;
                    _skipWhy[key] = new KeyValuePair<string, DateTime>(kv.Value, now);
                    TradeRecord r;
                    // Only an uncopied record without any skip reason note gets one;
                    // DetectUncopied adds the note to records created later.
                    if (_byPair.TryGetValue(key, out r) && r.Kind == "uncopied" && !r.Note.Contains("見送り："))
                    {
                        AddNote(r, "見送り：" + kv.Value);
                        Save(r);
                    }
                }
            }
            // Entries are collected first and removed after the loop, since the dictionary cannot
            // change while being enumerated.
            var old = new List<string>();
            foreach (var kv in _skipWhy)
                if ((now - kv.Value.Value).TotalHours >= 1) old.Add(kv.Key);
            foreach (var k in old) _skipWhy.Remove(k);
        }

        // しばらく経ってもコピーされないマスターのポジションを、未コピー（スレーブが無ければスレーブなし）として記録する
        private void DetectUncopied(List<MasterSample> masters, List<SlaveSample> slaves, DateTime now)
        {
            // Nothing is detected during the warm-up after startup or a reset.
            if ((now - _trackingSince).TotalSeconds < WarmupSec) return;
            foreach (var m in masters)
            {
                MTrack tr;
                // Only masters with a good snapshot that are past their first look.
                if (m.State != "ok" || !_masters.TryGetValue(m.Account, out tr) || tr.Fresh) continue;
                var anySlave = false;
                var linkable = new List<SlaveInfo>();
                foreach (var s in slaves)
                {
                    var info = s.Info;
                    // anySlave counts every working slave following this master, even those whose
                    // positions cannot be trusted for comparison.
                    if (s.State != "ok" || info == null || info.Deinit || info.MasterAccount != m.Account) continue;
                    anySlave = true;
                    STrack st;
                    // Only slaves with complete, linkable positions and settled tracking can prove
                    // a position was not copied.
                    if (info.PositionsComplete && info.Linkable
                        && _slaves.TryGetValue(info.Login + "_" + info.Magic, out st) && !st.Fresh)
                        linkable.Add(info);
                }
                foreach (var kv in tr.Open)
                {
                    var mp = kv.Value;
                    if (mp.GoneSince.HasValue || mp.Pos == null) continue;
                    // Example: a position first seen at t is considered at t + UncopiedSec or
                    // later, giving the copy time to appear.
                    if ((now - mp.FirstSeen).TotalSeconds < UncopiedSec) continue;
                    var key = m.Account + ":" + kv.Key;
                    if (!anySlave)
                    {
                        // A master-only record is made once per master ticket, or not at all if
                        // any record already exists for it.
                        if (_byMaster.ContainsKey(key)) continue;
                        var rec = NewRecord();
                        rec.Kind = "master";
                        SetMaster(rec, m.Account, kv.Key, mp);
                        var known = false;
                        // known means some slave has reported this master at some time, which
                        // selects which note is written.
                        foreach (var sm in _slaveMasterOf)
                            if (sm.Value == m.Account) { known = true; break; }
                        AddNote(rec, known ? "スレーブ停止中（稼働状況が届いていない）" : "稼働状況を送るスレーブが見つからない（v6.36以前か、別のWindowsセッション）");
                        Index(rec);
                        Save(rec);
                    }
                    else
                    {
                        foreach (var info in linkable)
                        {
                            var slaveKey = info.Login + "_" + info.Magic;
                            // Skips the slave if a record for this pair already exists, whether a
                            // copy or an earlier uncopied record.
                            if (_byPair.ContainsKey(key + "|" + slaveKey)) continue;
                            var copied = false;
                            // A slave position pointing at this ticket means it was copied even if
                            // its record has not been made yet.
                            foreach (var p in info.Positions)
                                if (p.MasterTicket == kv.Key) { copied = true; break; }
                            if (copied) continue;
                            var rec = NewRecord();
                            rec.Kind = "uncopied";
                            SetMaster(rec, m.Account, kv.Key, mp);
                            rec.SLogin = info.Login;
                            rec.SMagic = info.Magic;
                            KeyValuePair<string, DateTime> why;
                            if (_skipWhy.TryGetValue(key + "|" + slaveKey, out why)) AddNote(rec, "見送り：" + why.Key);
                            Index(rec);
                            Save(rec);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expects p.Pos to be set; both callers check it before getting here.
        /// </summary>
        private static void SetMaster(TradeRecord r, string account, string ticket, MPos p)
        {
            r.MAccount = account;
            r.MTicket = ticket;
            r.MSymbol = p.Pos.Symbol;
            r.MSide = p.Pos.Type;
            r.MLots = p.Pos.Volume;
            r.MPrice = p.Pos.Price;
            r.MOpenAt = TradeRecord.T(p.OpenAt);
        }

        // ================== CSV ==================
        private static string Csv(string s)
        {
            s = s ?? "";
            // Quotes only fields containing a comma, quote or line break, doubling inner quotes:
            // a"b becomes "a""b".
            if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        private static string Num(double v, string fmt)
        {
            // Invariant culture keeps the decimal point a dot, so numbers never collide with the
            // comma separator.
            return v.ToString(fmt, CultureInfo.InvariantCulture);
        }

        public static void ExportCsv(List<TradeRecord> rows, string path, Dictionary<string, double> pipOverrides)
        {
            var sb = new StringBuilder();
            // 35 columns; the cells array below must stay in the same order and count.
            sb.AppendLine("種別,状態,エントリー,決済,保有（秒）,マスター銘柄,スレーブ銘柄,マスター売買,スレーブ売買,マスター口座,マスターチケット,スレーブ口座,magic,スレーブチケット,マスターロット,スレーブロット,マスターエントリー価格,スレーブエントリー価格,マスター決済価格,スレーブ決済価格,建値差(スレーブ有利+),決済差(スレーブ有利+),1pipの大きさ,建値差pips,決済差pips,マスター損益,マスター通貨,スレーブ損益,スレーブ通貨,損益の出し方,同時決済の件数,損益は合計に含む,マスターのエントリー時刻,マスターの決済時刻,備考");
            // One cache for the whole export, so each symbol's pip size is looked up once.
            var pips = new PipCache(pipOverrides);
            foreach (var r in rows)
            {
                var openDiff = PriceDiff.RecordOpen(r);
                var closeDiff = PriceDiff.RecordClose(r);
                double pip = 0;
                // The pip size is looked up only when a price difference exists, using the slave
                // symbol and falling back to the master's.
                if (openDiff.HasValue || closeDiff.HasValue)
                {
                    bool found;
                    pip = pips.Get(r.SSymbol.Length > 0 ? r.SSymbol : r.MSymbol, out found);
                }
                // Any kind other than copy, uncopied or master is exported as unmatched.
                var kind = r.Kind == "copy" ? "コピー"
                    : r.Kind == "uncopied" ? "未コピー"
                    : r.Kind == "master" ? "スレーブなし" : "対応なし";
                var hasMaster = r.MSymbol.Length > 0;
                var openAt = r.OpenTime;
                var closeAt = r.CloseTime;
                // Holding time is left blank for open records, missing times or a close before the
                // open.
                var held = r.IsOpen || !openAt.HasValue || !closeAt.HasValue || closeAt.Value < openAt.Value
                    ? ""
                    : ((long)(closeAt.Value - openAt.Value).TotalSeconds).ToString();
                var cells = new[]
                {
                    kind,
                    r.IsOpen ? "保有中" : r.CloseUnknown ? "決済済み（時刻不明）" : "決済済み",
                    r.HasSlave ? r.SOpenAt : r.MOpenAt,
                    r.HasSlave ? r.SCloseAt : r.MCloseAt,
                    held,
                    r.MSymbol,
                    r.SSymbol,
                    r.MSide,
                    r.SSide,
                    r.MAccount,
                    r.MTicket,
                    r.SLogin,
                    r.SMagic,
                    r.STicket,
                    hasMaster ? Num(r.MLots, "0.00") : "",
                    r.HasSlave ? Num(r.SLots, "0.00") : "",
                    hasMaster ? Num(r.MPrice, "0.#####") : "",
                    r.HasSlave ? Num(r.SPrice, "0.#####") : "",
                    r.MClosePrice > 0 ? Num(r.MClosePrice, "0.#####") : "",
                    r.SClosePrice > 0 ? Num(r.SClosePrice, "0.#####") : "",
                    openDiff.HasValue ? Num(openDiff.Value, "0.#####") : "",
                    closeDiff.HasValue ? Num(closeDiff.Value, "0.#####") : "",
                    pip > 0 ? Num(pip, "0.#####") : "",
                    openDiff.HasValue ? Num(openDiff.Value / pip, "0.##") : "",
                    closeDiff.HasValue ? Num(closeDiff.Value / pip, "0.##") : "",
                    r.MProfit.HasValue ? Num(r.MProfit.Value, "0.##") : "",
                    r.MProfit.HasValue ? r.MCurrency : "",
                    r.Profit.HasValue ? Num(r.Profit.Value, "0.##") : "",
                    r.Profit.HasValue ? r.Currency : "",
                    r.Profit.HasValue ? (r.ProfitExact ? "決済明細" : "確定損益の差") : "",
                    r.ProfitGroup > 1 ? r.ProfitGroup.ToString() : "",
                    r.ProfitInGroup ? "はい" : "",
                    r.MOpenAt,
                    r.MCloseAt,
                    r.Note
                };
                for (var i = 0; i < cells.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(Csv(cells[i]));
                }
                sb.AppendLine();
            }
            // Written with a byte-order mark, unlike the history files, which are written without
            // one.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        // ================== 追跡の状態 ==================
        private class MPos
        {
            /// <summary>
            /// Latest live position; SetMaster expects it to be set.
            /// </summary>
            public ShmPosition Pos;
            /// <summary>
            /// Start of the UncopiedSec wait.
            /// </summary>
            public DateTime FirstSeen;
            /// <summary>
            /// Estimated from snapshot time minus age when the ticket was first seen.
            /// </summary>
            public DateTime OpenAt;
            /// <summary>
            /// Set on the first miss; cleared if the ticket reappears or the account is lost.
            /// </summary>
            public DateTime? GoneSince;
        }

        private class MTrack
        {
            /// <summary>
            /// Start of the current stale run, kept across stale samples.
            /// </summary>
            public DateTime? StaleSince;
            /// <summary>
            /// Starts true so the first good snapshot closes records whose positions are gone.
            /// </summary>
            public bool Fresh = true;
            public Dictionary<string, MPos> Open = new Dictionary<string, MPos>();
            /// <summary>
            /// Last reported account currency, used for master profits.
            /// </summary>
            public string Currency = "";
        }

        private class SPos
        {
            /// <summary>
            /// The record this slave position updates.
            /// </summary>
            public TradeRecord Rec;
            public DateTime? GoneSince;
            /// <summary>
            /// True when the position vanished on a fresh start, so its close time is recorded as
            /// unknown.
            /// </summary>
            public bool GoneUnknown;
        }

        private class STrack
        {
            public DateTime? StaleSince;
            /// <summary>
            /// False until a realized balance is seen after creation or reset; no partial close is
            /// queued without it.
            /// </summary>
            public bool HasRealized;
            /// <summary>
            /// Latest realized balance while no baseline is held.
            /// </summary>
            public double LastRealized;
            /// <summary>
            /// True while a burst of closes waits for settlement.
            /// </summary>
            public bool BaseHeld;
            /// <summary>
            /// Realized balance from before the burst; Settle measures the difference from it.
            /// </summary>
            public double PendingBase;
            /// <summary>
            /// Time of the latest pending close; SettleSec counts from here.
            /// </summary>
            public DateTime PendingAt;
            /// <summary>
            /// Exact close amounts received while a baseline is held, subtracted in Settle.
            /// </summary>
            public double ExactAcc;
            public bool Fresh = true;
            public Dictionary<string, SPos> Open = new Dictionary<string, SPos>();
            /// <summary>
            /// Records waiting for settlement; may hold duplicates, which Settle filters.
            /// </summary>
            public List<TradeRecord> Pending = new List<TradeRecord>();
        }

        private class MClose
        {
            /// <summary>
            /// Whether any close event carried money; without it Money is not applied to records.
            /// </summary>
            public bool HasMoney;
            /// <summary>
            /// Sum of net amounts of all events for one ticket, rounded to cents after each add.
            /// </summary>
            public double Money;
            /// <summary>
            /// Sum of close price times lots; divided by Lots it gives the average close price.
            /// </summary>
            public double PxLots;
            public double Lots;
            /// <summary>
            /// Time of the last event for this ticket; PruneMoney drops the entry 24 hours after
            /// it.
            /// </summary>
            public DateTime At;
        }
    }
}
