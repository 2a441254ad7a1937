/*
 * Holds the monitor's user settings as public fields that JavaScriptSerializer writes to and reads
 * from config.json beside the executable, so each field name is also its JSON key. Load finishes a
 * save that was cut off, retries reads that hit an IOException, and for an unreadable file tries
 * to keep a timestamped copy before starting from defaults. Normalize then repairs nulls, trims
 * and de-duplicates lists, and pulls out-of-range numbers back to defaults. Save and Clone both
 * run Normalize first, and Save writes through a temporary file so that an interrupted write
 * leaves the previous file in place.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.IO;
using System.Text;

namespace CopyTradeMonitor
{
    /// <summary>
    /// Mail connection settings kept under the smtp key; Normalize replaces a null object with
    /// these defaults but does not check the strings inside it.
    /// </summary>
    public class SmtpConfig
    {
        public string host = "";
        public int port = 587;
        public string user = "";
        public string password = "";
        public string from = "";
        public string to = "";
    }

    // 設定の保存先は exe と同じフォルダの config.json。
    public class AppConfig
    {
        public bool log_rules_when_status = false;

        public bool notify_info = false;

        // 持ち値（建玉）が変わった事を知らせる通知
        public bool mail_notify_position_change = false;
        public bool slave_warn_out_of_hours = false;
        public double slave_loss_alert = 0;
        public bool start_minimized = false;
        public bool ui_detail_view = false;
        /// <summary>
        /// Normalize trims each entry and drops blank ones, keeping the order; unlike data_dirs and
        /// slave_accounts, duplicates are not removed.
        /// </summary>
        public List<string> accounts = new List<string>();

        // v2.19: マスター口座のシグナルファイルを自動で見つけるか
        // （楽天MT4/5・LINE証券MT5 の Files 直下、AppData 配下を探す）。手動登録したフォルダとは別枠。
        public bool auto_discover_masters = true;

        /// <summary>
        /// NormalizeSlaveEntry reduces each entry to digits or digits_digits; entries it rejects
        /// are dropped and exact duplicates removed.
        /// </summary>
        public List<string> slave_accounts = new List<string>();

        // v2.19: スレーブ側の口座番号も、同じ「シグナルフォルダ名が口座番号」の仕組みで
        // 自動検出する（GMO MT5 が使うファイルフォルダ共有・KTN MT5 が使う filesフォルダ
        // コピー配布・楽天/LINE の外付けフォルダ、の3方式）。手動登録したフォルダとは別枠。
        public bool auto_discover_slaves = true;

        public List<string> terminals = new List<string>();
        /// <summary>
        /// Normalize passes each entry through TerminalDiscovery.NormalizeDir, drops those that
        /// come back empty, and keeps only the first of any case-insensitive duplicates.
        /// </summary>
        public List<string> data_dirs = new List<string>();

        public List<string> slave_status_names = new List<string>();

        public bool read_logs = true;
        /// <summary>
        /// Normalize restores this same two-name default whenever the list comes back null or
        /// empty.
        /// </summary>
        public List<string> process_names = new List<string> { "terminal", "terminal64" };

        public string discord_webhook = "";
        public bool discord_enabled = true;

        public SmtpConfig smtp = new SmtpConfig();

        /// <summary>
        /// Normalize only replaces a null map; keys and sizes are not checked.
        /// </summary>
        public Dictionary<string, double> pip_sizes = new Dictionary<string, double>();

        /// <summary>
        /// Normalize resets values below 0.2 to 2.5 and caps values above 600 at 600.
        /// </summary>
        public double discord_min_interval_seconds = 2.5;

        // 連続したINFO通知を、Discord送信時だけ一つにまとめる
        public bool discord_batch_info = true;

        // --- v2.3 の通知対象を分ける設定 ---
        public bool notify_abnormal = true;
        public bool mail_notify_abnormal = true;
        public bool notify_position_change = true;
        public bool notify_slave_wait = true;
        public bool notify_slave_skip = true;
        public bool notify_slave_hours = true;

        public bool notify_mt_window = true;
        /// <summary>
        /// This minute count and the two auto_minimize ones are clamped by Normalize: below 1 each
        /// returns to its own default, and above 1440 (one day) it becomes 1440.
        /// </summary>
        public int mt_window_notify_minutes = 60;

        public bool auto_minimize_mt = true;
        public int auto_minimize_mt_minutes = 30;

        public bool auto_minimize_self = true;
        public int auto_minimize_self_minutes = 10;

        public bool notify_pc_cpu = true;
        /// <summary>
        /// Percent thresholds outside 50..99 fall back to 90; the minute counts beside them are
        /// held to 1..60, so 0 becomes 5 and 90 becomes 60.
        /// </summary>
        public int pc_cpu_pct = 90;
        public int pc_cpu_minutes = 5;
        public bool notify_pc_mem = true;
        public int pc_mem_pct = 90;
        public int pc_mem_minutes = 5;

        /// <summary>
        /// For these timing and count fields Normalize only enforces a minimum of 1, resetting
        /// smaller values to the defaults shown; there is no upper cap.
        /// </summary>
        public int stale_seconds = 3;
        public int stale_hold_seconds = 5;
        public int missing_hold_seconds = 10;
        public int slave_stale_seconds = 5;
        public int slave_missing_hold_seconds = 10;
        public int slave_behind_seconds = 30;
        public bool slave_warn_behind = true;
        public int stall_per_hour = 5;
        /// <summary>
        /// Unlike pc_cpu_pct and pc_mem_pct, these two percentages are not range-checked by
        /// Normalize.
        /// </summary>
        public int mem_warn_pct = 90;
        public int mem_crit_pct = 95;
        /// <summary>
        /// Normalize only turns null into an empty string; the time text itself is not validated
        /// here.
        /// </summary>
        public string daily_summary_time = "23:55";
        public int repeat_minutes = 10;

        /// <summary>
        /// Normalize turns any value outside these three, null included, back into "off".
        /// </summary>
        public string tray_notify = "off";  // "silent" / "sound" / "off"

        public Dictionary<string, string> nicknames = new Dictionary<string, string>();

        public string ui_window = "";

        /// <summary>
        /// Values below 0.8, above 1.6 or NaN return to 1.0; the NaN test is needed because every
        /// comparison with NaN is false.
        /// </summary>
        public double ui_font_scale = 1.0;
        // --- v2.14: 新しい画面（状態・記録・設定などをひとつにまとめた画面）の設定 ---
        // 上部のタブの、前回選んだタブの番号（0＝状態・1＝記録・2＝設定&修復）
        public int ui_tab = 0;

        public bool ui_intro_dismissed = false;

        /// <summary>
        /// Taken from the app domain base directory rather than the working directory, so starting
        /// the program from another folder does not move the config.
        /// </summary>
        public static string Dir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string Path
        {
            get { return System.IO.Path.Combine(Dir, "config.json"); }
        }

        public static string RecordDir
        {
            get { return System.IO.Path.Combine(Dir, "記録"); }
        }

        /// <summary>
        /// Cleared at the start of each Load and left empty when the file was read normally; it is
        /// set only on recovery or fallback.
        /// </summary>
        public static string LoadNote = "";

        // v2.20: 壊れていると読めなかった時に残した元ファイルと、それをまだ戻していないことの覚え
        private static bool _backupPending = false;

        /// <summary>
        /// Does not throw for a bad file: a missing file yields defaults that are saved at once,
        /// and a broken one yields unsaved defaults plus a LoadNote.
        /// </summary>
        public static AppConfig Load()
        {
            LoadNote = "";
            string tmpPath = Path + ".tmp";
            // The temporary file is promoted only when config.json is absent; if both exist it is
            // ignored, and a failed move falls through to creating fresh defaults below.
            if (!System.IO.File.Exists(Path) && System.IO.File.Exists(tmpPath))
            {
                // 保存の書き出しの途中でPCごと止まった後の残り物から戻す
                try
                {
                    System.IO.File.Move(tmpPath, Path);
                    LoadNote = "前回の保存が途中で止まっていたので、保存しかけの設定（config.json.tmp）を使いました。";
                }
                catch (Exception) { }
            }
            if (!System.IO.File.Exists(Path))
            {
                var fresh = new AppConfig();
                fresh.Save();
                return fresh;
            }
            try
            {
                // ほかのMTが同じファイルをその瞬間に書いていると読めないので少し待って読み直す
                Exception last = null;
                // Only an IOException is retried, up to five attempts with 300 ms pauses (1.5 s at
                // most); a parse error or a null result leaves the loop at once, and the last
                // error is rethrown to the outer handler.
                for (int i = 0; i < 5; i++)
                {
                    try
                    {
                        string json = System.IO.File.ReadAllText(Path);
                        var ser = new JavaScriptSerializer();
                        var cfg = ser.Deserialize<AppConfig>(json);
                        // A null result is treated as broken content, not as a request for
                        // defaults.
                        if (cfg != null)
                        {
                            cfg.Normalize();
                            return cfg;
                        }
                        last = new System.IO.InvalidDataException("中身が空です");
                    }
                    catch (System.IO.IOException ioe)
                    {
                        last = ioe;
                        System.Threading.Thread.Sleep(300);
                        continue;
                    }
                    catch (Exception e)
                    {
                        last = e;
                    }
                    break;
                }
                // last is always set here, because the loop ends only after recording an error.
                throw last;
            }
            catch (Exception e)
            {
                // 読めないなら初期値で動かし、読めなかった理由は画面に出す
                // 元ファイルは取っておく。残せないなら「保存できない」として画面に出す
                // （以前は残せなくても初期値と同じ扱いにしてファイルを上書きしていた）
                string backup = BackupName();
                try
                {
                    // The copy overwrites, so two failures within the same second share one backup
                    // name.
                    System.IO.File.Copy(Path, backup, true);
                }
                catch (Exception)
                {
                    backup = "";
                    // When the copy fails, the first Save makes it instead, so the broken file is
                    // copied before the defaults overwrite it.
                    _backupPending = true;
                }
                LoadNote = "設定ファイルを読めなかったので、初期値で起動しました（" + e.Message + "）。"
                    + (backup.Length > 0
                        ? "元の設定は " + System.IO.Path.GetFileName(backup) + " に残しています。"
                        : "最初に保存するときに、元の設定を config.json.broken-日時 に残します。");
                // The defaults are returned without saving, so config.json stays untouched until
                // something calls Save.
                return new AppConfig();
            }
        }

        /// <summary>
        /// The name has second resolution, in the pattern config.json.broken-yyyyMMdd_HHmmss.
        /// </summary>
        private static string BackupName()
        {
            return Path + ".broken-" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
        }


        /// <summary>
        /// Repairs the object in place after deserializing and before saving or cloning. Keys
        /// missing from the JSON keep their field initializers, but explicit nulls arrive as null,
        /// which is why the reference fields are checked here.
        /// </summary>
        public void Normalize()
        {
            if (accounts == null)
                accounts = new List<string>();
            if (terminals == null)
                terminals = new List<string>();
            if (slave_status_names == null)
                slave_status_names = new List<string>();
            if (process_names == null || process_names.Count == 0)
                process_names = new List<string> { "terminal", "terminal64" };
            if (smtp == null)
                smtp = new SmtpConfig();
            if (pip_sizes == null)
                pip_sizes = new Dictionary<string, double>();
            if (nicknames == null)
                nicknames = new Dictionary<string, string>();
            if (ui_window == null)
                ui_window = "";
            if (tray_notify != "silent" && tray_notify != "sound" && tray_notify != "off")
                tray_notify = "off";
            if (ui_font_scale < 0.8 || ui_font_scale > 1.6 || double.IsNaN(ui_font_scale))
                ui_font_scale = 1.0;
            if (daily_summary_time == null)
                daily_summary_time = "";
            if (discord_webhook == null)
                discord_webhook = "";

            // A new list is built rather than editing in place, so code still holding the old
            // accounts list keeps the unnormalized entries.
            var ac = new List<string>();
            foreach (var v in accounts)
            {
                string t = (v ?? "").Trim();
                if (t.Length > 0)
                    ac.Add(t);
            }
            accounts = ac;

            {
                var dd = new List<string>();
                foreach (var v in (data_dirs ?? new List<string>()))
                {
                    string s = TerminalDiscovery.NormalizeDir(v);
                    if (s.Length > 0 && !dd.Exists(x => string.Equals(x, s, StringComparison.OrdinalIgnoreCase)))
                        dd.Add(s);
                }
                data_dirs = dd;
            }

            // v2.16: 手動登録したスレーブ口座フォルダを、自動で見つける口座フォルダと同じ形
            // （正規化して重複をつまむ）にする
            {
                var sa = new List<string>();
                foreach (var v in (slave_accounts ?? new List<string>()))
                {
                    string t = NormalizeSlaveEntry(v);
                    // Contains compares ordinally, which is enough because accepted entries hold
                    // only digits and at most one underscore.
                    if (t != null && !sa.Contains(t))
                        sa.Add(t);
                }
                slave_accounts = sa;
            }

            if (stale_seconds < 1) stale_seconds = 3;
            if (stale_hold_seconds < 1) stale_hold_seconds = 5;
            if (missing_hold_seconds < 1) missing_hold_seconds = 10;
            if (slave_stale_seconds < 1) slave_stale_seconds = 5;
            if (slave_missing_hold_seconds < 1) slave_missing_hold_seconds = 10;
            if (slave_behind_seconds < 1) slave_behind_seconds = 30;
            // A negative loss alert is taken as its size, so -5000 becomes 5000; zero stays zero.
            if (slave_loss_alert < 0) slave_loss_alert = -slave_loss_alert;
            if (discord_min_interval_seconds < 0.2) discord_min_interval_seconds = 2.5;
            if (discord_min_interval_seconds > 600) discord_min_interval_seconds = 600;
            if (stall_per_hour < 1) stall_per_hour = 5;
            if (repeat_minutes < 1) repeat_minutes = 10;
            if (mt_window_notify_minutes < 1) mt_window_notify_minutes = 60;
            if (mt_window_notify_minutes > 1440) mt_window_notify_minutes = 1440;
            if (auto_minimize_mt_minutes < 1) auto_minimize_mt_minutes = 30;
            if (auto_minimize_mt_minutes > 1440) auto_minimize_mt_minutes = 1440;
            if (auto_minimize_self_minutes < 1) auto_minimize_self_minutes = 10;
            if (auto_minimize_self_minutes > 1440) auto_minimize_self_minutes = 1440;
            if (pc_cpu_pct < 50 || pc_cpu_pct > 99) pc_cpu_pct = 90;
            if (pc_mem_pct < 50 || pc_mem_pct > 99) pc_mem_pct = 90;
            if (pc_cpu_minutes < 1) pc_cpu_minutes = 5;
            if (pc_cpu_minutes > 60) pc_cpu_minutes = 60;
            if (pc_mem_minutes < 1) pc_mem_minutes = 5;
            if (pc_mem_minutes > 60) pc_mem_minutes = 60;
        }

        /// <summary>
        /// Returns the canonical form of one slave account entry, or null. After trimming and a
        /// case-insensitive removal of ShmDiscovery.SlavePrefix, each run of whitespace, slashes,
        /// commas or hyphens (half- or full-width) becomes one underscore. For example, " 12345 /
        /// 678 " becomes "12345_678" and "12345" stays as it is, while "12a45" or three number
        /// groups give null.
        /// </summary>
        public static string NormalizeSlaveEntry(string raw)
        {
            string s = (raw ?? "").Trim();
            if (s.StartsWith(ShmDiscovery.SlavePrefix, StringComparison.OrdinalIgnoreCase))
                s = s.Substring(ShmDiscovery.SlavePrefix.Length);
            s = Regex.Replace(s, @"[\s/,\-＿／，－]+", "_");
            if (!Regex.IsMatch(s, @"^[0-9]{1,20}(_[0-9]{1,20})?$"))
                return null;
            return s;
        }

        /// <summary>
        /// Errors from writing the temporary file, or from the fallback copy, reach the caller.
        /// </summary>
        public void Save()
        {
            Normalize();
            var ser = new JavaScriptSerializer();
            string json = ser.Serialize(this);
            // 途中で止まっても本ファイルの形を守る
            string tmpPath = Path + ".tmp";
            // UTF8Encoding(false) writes no byte-order mark.
            System.IO.File.WriteAllText(tmpPath, json, new UTF8Encoding(false));
            // With no current file there is nothing to replace or back up, so the temporary file
            // is simply renamed.
            if (!System.IO.File.Exists(Path))
            {
                System.IO.File.Move(tmpPath, Path);
                return;
            }
            // 壊れた設定を初期値で取り換える前に、まだ戻していなかった元ファイルを最初に保存する時だけ残す
            if (_backupPending)
            {
                try
                {
                    System.IO.File.Copy(Path, BackupName(), true);
                    _backupPending = false;
                }
                catch (Exception) { }
            }
            try
            {
                // With a null backup path, File.Replace keeps no extra copy. If the replace fails,
                // the fallback copies over the file directly and deletes the temporary file,
                // ignoring a failed delete.
                System.IO.File.Replace(tmpPath, Path, null);
            }
            catch (Exception)
            {
                System.IO.File.Copy(tmpPath, Path, true);
                try { System.IO.File.Delete(tmpPath); } catch (Exception) { }
            }
        }

        /// <summary>
        /// A JSON round trip gives a deep copy whose lists, dictionaries and smtp object are new
        /// instances, so changing the copy leaves this object as it was.
        /// </summary>
        public AppConfig Clone()
        {
            var ser = new JavaScriptSerializer();
            var copy = ser.Deserialize<AppConfig>(ser.Serialize(this));
            copy.Normalize();
            return copy;
        }


        /// <summary>
        /// Declared last but serialized like the other public fields; a file without this key
        /// leaves it at true.
        /// </summary>
        public bool auto_discover_portable = true;
        // v2.19: 手動登録のフォルダ一覧と別枠で、EA を Files フォルダごと移した「/portableモードのMT4/5」も探す
    }
}
