/*
 * Checks that a running Monitor tails the EA log in a terminal data folder and turns appended
 * lines into events, and that the daily summary joins master memory, slave log counts and slave
 * memory. Terminal seeds today's log with an error line before the monitor starts, so an event for
 * that line would mean the tail read old content. TailStarted appends warning lines until one
 * surfaces as an event, which proves the first poll has passed before the lines under test are
 * appended. Event keys are the terminal id plus "/MQL5" or "/MQL4".
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class LogTests
    {
        /// <summary>A terminal data folder under the test base with today's EA log holding one line.</summary>
        private static string Terminal(string id, string kind)
        {
            // If MONITOR_TERMINAL_BASE is unset, GetEnvironmentVariable returns null and
            // Path.Combine throws ArgumentNullException, so these tests need that variable set.
            var dir = Path.Combine(Environment.GetEnvironmentVariable("MONITOR_TERMINAL_BASE"), id, kind, "Logs");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + ".log");
            // Encoding.Unicode makes WriteAllText write UTF-16 little-endian with a byte order
            // mark; this seeded line predates the monitor and must never become an event.
            File.WriteAllText(path, Line("エラー：監視を始める前の行"), Encoding.Unicode);
            return path;
        }

        private static string Line(string msg)
        {
            // Each line is tab separated: two leading fields, the local time with milliseconds,
            // the source with symbol and period, then the message, ended by CRLF.
            return "XX\t0\t" + DateTime.Now.ToString("HH:mm:ss.fff") + "\tCopySlave (EURUSD,H1)\t" + msg + "\r\n";
        }

        private static void Append(string path, params string[] msgs)
        {
            var sb = new StringBuilder();
            foreach (var m in msgs) sb.Append(Line(m));
            // UnicodeEncoding(false, false) is little-endian without a byte order mark, so appends
            // put no second mark in the middle of the file.
            File.AppendAllText(path, sb.ToString(), new UnicodeEncoding(false, false));
        }

        /// <summary>The tail starts at the end of the file on its first poll: a warning is written until one is read.</summary>
        private static void TailStarted(Monitor mon, string path, string key, Func<bool> meanwhile)
        {
            // Each outer attempt appends one more warning before the inner check for the
            // slave-warn event; meanwhile is evaluated with every check, so the daily test can
            // keep its shared memory fresh, and it must return true for the check to pass.
            Assert.True(Fx.WaitFor(() =>
            {
                Append(path, "警告：テスト");
                return Fx.WaitFor(() => meanwhile() && Fx.Event(mon, "slave-warn-" + key) != null, 2500);
            }));
        }

        // Lines that the EA appends to its log become the events of LogRules.
        [Fact]
        public void EaLogLinesBecomeEvents()
        {
            // stall_per_hour = 2 is the setting under which the stall lines below must also raise
            // the stallburst event.
            Fx.Config(c => c.stall_per_hour = 2);
            const string id = "A1234567890123456789012345678901";
            const string key = id + "/MQL5";
            var path = Terminal(id, "MQL5");
            var mon = new Monitor();
            try
            {
                mon.Start();
                TailStarted(mon, path, key, () => true);
                // The error line seeded before Start must not have produced slave-error.
                Assert.Null(Fx.Event(mon, "slave-error-" + key));

                // Nine lines in one append: an order, a skip of master ticket 5102, two master
                // stalls (12.5 and 3.0 seconds), a slave stall, a virtual close, a config error
                // naming Lots, a fatal error naming DLL and, last, an ordinary error.
                Append(path, "注文：スレーブチケット 9101 <- マスターチケット 5101 (EURUSD)", "見送り：マスターチケット 5102 証拠金不足",
                       "マスター応答なし：12.5 秒", "マスター応答なし：3.0 秒", "スレーブ応答なし：4.0 秒",
                       "バーチャル決済：スレーブチケット 9101 利確", "設定エラー：Lots が 0 です", "致命的エラー：DLL を読めません",
                       "エラー：注文に失敗 134");
                // The ordinary error is appended last, so the test waits on its event before
                // checking the events of the earlier lines.
                Assert.True(Fx.WaitFor(() => Fx.Event(mon, "slave-error-" + key) != null));

                // An ordinary error line is Warn, not Critical; its text keeps the raw message and
                // its title shows only the first eight characters of the id with the kind, here
                // "A1234567 (MQL5)".
                Assert.Equal(Level.Warn, Fx.Event(mon, "slave-error-" + key).Level);
                Assert.Contains("エラー：注文に失敗 134", Fx.Event(mon, "slave-error-" + key).Text);
                Assert.Equal("スレーブのエラー（A1234567 (MQL5)）", Fx.Event(mon, "slave-error-" + key).Title);
                Assert.Equal(Level.Info, Fx.Event(mon, "slave-skip-" + key + "-5102").Level);
                Assert.Equal(Level.Warn, Fx.Event(mon, key + "-mstall").Level);
                // Both master stall lines share the key -mstall yet remain two entries in the
                // event list.
                Assert.Equal(2, mon.GetSnapshot().Events.FindAll(e => e.Key == key + "-mstall").Count);
                Assert.Equal(Level.Warn, Fx.Event(mon, key + "-stallburst").Level);
                Assert.Equal(Level.Warn, Fx.Event(mon, key + "-selfstall").Level);
                Assert.Equal(Level.Warn, Fx.Event(mon, key + "-virtual").Level);
                // The config and fatal keys end with the word taken from the message: "Lots" and
                // "DLL".
                Assert.Equal(Level.Critical, Fx.Event(mon, key + "-config-Lots").Level);
                Assert.Equal(Level.Critical, Fx.Event(mon, key + "-crit-DLL").Level);
            }
            finally
            {
                mon.Stop();
            }
        }

        // At the set minute the daily summary reports each master, each slave terminal's
        // log counts, each slave's status and each registered slave that is missing.
        [Fact]
        public void DailySummaryReportsMastersLogsAndSlaves()
        {
            // Slave entries are account and magic joined by "_"; only 800501_31 gets shared memory
            // below, so 800502_32 stays missing and fills the last summary line.
            Fx.Config(c => { c.accounts.Add("700501"); c.slave_accounts.Add("800501_31"); c.slave_accounts.Add("800502_32"); });
            const string id = "B0000000000000000000000000000001";
            const string key = id + "/MQL4";
            var path = Terminal(id, "MQL4");
            var mon = new Monitor();
            var master = new Shm("MT_Sync_700501");
            var slave = new Shm("CopyTradeState_800501_31");
            // write refreshes TIME in both maps and returns true so it can be chained with &&
            // inside the wait conditions.
            Func<bool> write = () =>
            {
                master.Write("TIME," + Fx.Time() + "|ACC,10000,10000,700501,JPY|PLT,MT5|5001,BUY,EURUSD,0.10,1.085,0,0,0,,30|<END>");
                // CNT 3,2,1,0 gives the slave line's コピー 3・決済 2・見送り 1・エラー 0, and PNL 120,-20 gives
                // 本日損益 +100 (120 − 20) with 確定 +120.
                slave.Write("TIME," + Fx.Time() + "|PLT,MT5|SLV,800501,31,6.40,700501,1,0,,0|CNT,3,2,1,0,0,1|PNL,120,-20,0,0|<END>");
                return true;
            };
            try
            {
                write();
                mon.Start();
                TailStarted(mon, path, key, write);
                // These lines make the log line of the summary: two orders are コピー 2, one close
                // plus one virtual close are 決済 2, one skip, one master stall of 12.5 seconds and
                // one error.
                Append(path, "MT_Sync_700501 の読み込み開始", "注文：スレーブチケット 9101 <- マスターチケット 5101 (EURUSD)",
                       "注文：スレーブチケット 9102 <- マスターチケット 5102 (EURUSD)", "決済：スレーブチケット 9101 <- マスターチケット 5101",
                       "バーチャル決済：スレーブチケット 9102 利確", "見送り：マスターチケット 5103 証拠金不足",
                       "マスター応答なし：12.5 秒", "エラー：注文に失敗 134");
                Assert.True(Fx.WaitFor(() => write() && Fx.Event(mon, "slave-error-" + key) != null));
                Assert.True(Fx.WaitFor(() => write() && mon.GetSnapshot().Slaves.Exists(v => v.Name == "800502_32" && v.State == "missing")
                                             && mon.GetSnapshot().Slaves.Exists(v => v.Name == "800501_31" && v.State == "ok")));

                Assert.True(Fx.WaitFor(() =>
                {
                    write();
                    var hhmm = DateTime.Now.ToString("HH:mm");
                    // The summary fires at daily_summary_time, so each pass points it at the
                    // current minute, saving again only when the minute has moved on.
                    if (mon.Config.daily_summary_time != hhmm) mon.SaveUiConfig(c => c.daily_summary_time = hhmm);
                    return Fx.Event(mon, "daily") != null;
                }));
                var lines = Fx.Event(mon, "daily").Text.Split('\n');
                Assert.Equal(4, lines.Length);
                // Only the prefix is compared because the maximum delay depends on timing.
                Assert.StartsWith("口座 700501: 状態 正常／ポジション 1 件／応答なし 0 回／最大遅れ ", lines[0]);
                Assert.Equal("B0000000 (MQL4): コピー 2／決済 2／見送り 1／マスター応答なし 1 回（最長 12.5 秒）／エラー 1", lines[1]);
                Assert.Equal("スレーブ（口座 800501 magic 31・MT5）: 正常／本日損益 +100（確定 +120）／コピー 3・決済 2・見送り 1・エラー 0", lines[2]);
                Assert.Equal("スレーブ（口座 800502 magic 32）: 停止中（共有メモリなし）", lines[3]);
            }
            finally
            {
                mon.Stop();
                master.Dispose();
                slave.Dispose();
            }
        }
    }
}
