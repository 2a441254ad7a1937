/*
 * Tests the PC side of the Monitor: how many MT4/5 terminal processes are running, MT4/5 windows
 * left un-minimized, and CPU use that stays high. The Monitor tests swap in delegates for the
 * machine reads (PcRead, MtList, MtIdle, MtMinimize), start the Monitor, poll GetSnapshot through
 * Fx.WaitFor and stop it in finally. Where exact timing matters, ProcessState and MtWindowWatch
 * are driven directly instead. Each Monitor test first calls Fx.Config, which saves a fresh
 * config.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class PcTests
    {
        /// <summary>
        /// Reads pidExeCpu as flat triples of pid, exe name and CPU percent; the casts need exactly
        /// int, string and double in that order, so a bare 0 in place of 0.0 throws
        /// InvalidCastException. For example, 101, "terminal64.exe", 0.0 gives Procs[101] named
        /// terminal64.exe at 0%.
        /// </summary>
        private static PcSample Sample(DateTime at, double cpu, params object[] pidExeCpu)
        {
            var s = new PcSample { At = at, CpuPct = cpu };
            for (int i = 0; i < pidExeCpu.Length; i += 3)
                s.Procs[(int)pidExeCpu[i]] = new PcProc { Name = (string)pidExeCpu[i + 1], CpuPct = (double)pidExeCpu[i + 2] };
            return s;
        }

        /// <summary>
        /// The hwnd number doubles as the pid, its hex form becomes the Key, and the text before
        /// the first space of the title becomes the Login: hwnd 11 gives Key "B", and "700711 -
        /// Server" gives Login "700711".
        /// </summary>
        private static MtWindow Win(int hwnd, string title, bool minimized, bool foreground = false)
        {
            return new MtWindow
            {
                Hwnd = new IntPtr(hwnd), Pid = hwnd, Key = hwnd.ToString("X"), Title = title, Login = title.Split(' ')[0],
                Minimized = minimized, Foreground = foreground
            };
        }

        // Fewer MT4/5 processes than were running is Critical proc-down; "確認しました" rebases.
        [Fact]
        public void FewerTerminalsAlertUntilCleared()
        {
            Fx.Config();
            var mon = new Monitor();
            // Three terminal processes make the baseline 3; chrome.exe is not counted.
            var procs = new object[] { 101, "terminal64.exe", 0.0, 102, "terminal64.exe", 0.0, 103, "terminal.exe", 0.0, 104, "chrome.exe", 0.0 };
            // The lambda captures the variable procs, so assigning a new array to it later changes
            // what the following reads return.
            mon.PcRead = () => Sample(DateTime.Now, 0, procs);
            mon.MtList = () => new List<MtWindow>();
            try
            {
                mon.Start();
                Assert.True(Fx.WaitFor(() => mon.GetSnapshot().ProcBaseline == 3));
                Assert.False(mon.GetSnapshot().ProcAlerted);

                // Dropping pid 102 leaves one of two terminal64.exe, which is 2 of 3 terminals in
                // total, as the title and text check.
                procs = new object[] { 101, "terminal64.exe", 0.0, 103, "terminal.exe", 0.0, 104, "chrome.exe", 0.0 };
                Assert.True(Fx.WaitFor(() => mon.GetSnapshot().ProcAlerted));
                var down = Fx.Event(mon, "proc-down");
                Assert.Equal(Level.Critical, down.Level);
                Assert.Equal("MT4/5 の本体が減りました（2 / 3 個）", down.Title);
                Assert.Contains("terminal64.exe 1 / 2 個", down.Text);
                Assert.Equal(2, mon.GetSnapshot().ProcCount);
                Assert.Equal("critical", mon.GetSnapshot().Overall);

                // ClearAlerts rebases to the current count of 2 and clears the alert, so Overall
                // leaves critical.
                mon.ClearAlerts();
                var snap = mon.GetSnapshot();
                Assert.False(snap.ProcAlerted);
                Assert.Equal(2, snap.ProcBaseline);
                Assert.NotEqual("critical", snap.Overall);
            }
            finally
            {
                mon.Stop();
            }
        }

        [Fact]
        public void ProcessCountRecoversAndRebases()
        {
            // Traced: 2 sets the baseline silently, 1 is proc-down, 1 again repeats nothing, 2 is
            // proc-up, 3 raises the baseline without an event, 1 alerts once, Rebase takes the
            // current 1, and 0 falls below that.
            var p = new ProcessState();
            Func<int, List<MonEvent>> sample = n => p.Sample(new Dictionary<string, int> { { "terminal.exe", n } });
            Assert.Empty(sample(2));
            Assert.Equal("proc-down", Assert.Single(sample(1)).Key);
            Assert.Empty(sample(1));
            Assert.Equal("proc-up", Assert.Single(sample(2)).Key);
            Assert.Empty(sample(3));
            Assert.Equal(3, p.Baseline);
            Assert.Single(sample(1));
            p.Rebase();
            Assert.Equal(1, p.Baseline);
            Assert.False(p.Alerted);
            Assert.Empty(sample(1));
            Assert.Equal("proc-down", Assert.Single(sample(0)).Key);
        }

        // The spell of an un-minimized window is judged by the Monitor's DateTime.Now and
        // the settings allow 1 minute at least, so the watch is driven here with its own `now`.
        [Fact]
        public void UnminimizedWindowsAreNotifiedAndMinimizedOncePerSpell()
        {
            var watch = new MtWindowWatch();
            var t0 = new DateTime(2024, 5, 1, 9, 0, 0);
            var a = Win(1, "700701 - Server: EURUSD,H1", false);
            var b = Win(2, "700702: Server - EURUSD,H1", false, true);
            var c = Win(3, "700703 - Server", true);
            List<MtWindow> notify = null, minimize = null;
            // The asserts show the 2 and the 3 acting as minutes before notifying and before
            // minimizing, and idle as the last argument.
            Action<DateTime, double, MtWindow[]> update = (at, idle, list) =>
                watch.Update(new List<MtWindow>(list), at, true, 2, true, 3, idle, out notify, out minimize);

            // The first look only starts each spell; c is already minimized and is never reported.
            update(t0, 0, new[] { a, b, c });
            Assert.Empty(notify);
            Assert.Empty(minimize);
            update(t0.AddMinutes(2), 0, new[] { a, b, c });
            Assert.Equal(new[] { a, b }, notify);
            Assert.Empty(minimize);
            // The notice is not repeated. At 3 minutes only a is minimized, because b is the
            // foreground window and idle is 0; b follows once idle is 5.
            update(t0.AddMinutes(3), 0, new[] { a, b, c });
            Assert.Empty(notify);
            Assert.Equal(new[] { a }, minimize);
            update(t0.AddMinutes(4), 5, new[] { a, b, c });
            Assert.Equal(new[] { b }, minimize);

            // Minimized, then shown again: a new spell; a window gone and back also starts one.
            update(t0.AddMinutes(5), 0, new[] { Win(1, a.Title, true) });
            update(t0.AddMinutes(6), 0, new[] { a, b });
            Assert.Empty(notify);
            // This is 2 minutes after the spells restarted at +6, so both windows are notified
            // again.
            update(t0.AddMinutes(8), 0, new[] { a, b });
            Assert.Equal(new[] { a, b }, notify);
        }

        // As the Monitor runs it, a window left un-minimized for the set minute is notified once
        // and minimized (the settings allow 1 minute at least, so this waits a minute).
        [Fact]
        public void UnminimizedWindowIsNotifiedAndMinimizedByTheMonitor()
        {
            Fx.Config(c => { c.notify_mt_window = true; c.mt_window_notify_minutes = 1; c.auto_minimize_mt = true; c.auto_minimize_mt_minutes = 1; });
            var mon = new Monitor();
            bool minimized = false;
            mon.PcRead = () => Sample(DateTime.Now, 0, 21, "terminal64.exe", 0.0);
            // The window reports the captured flag, so once MtMinimize is called for hwnd 21 the
            // window shows as minimized and its spell ends.
            mon.MtList = () => new List<MtWindow> { Win(21, "700721 - Server: EURUSD,H1", minimized) };
            mon.MtIdle = () => 0;
            mon.MtMinimize = h => minimized = h == new IntPtr(21);
            try
            {
                mon.Start();
                // With both thresholds at their 1-minute floor the wait is 80 seconds; Fx.Event
                // matches this key by prefix.
                Assert.True(Fx.WaitFor(() => Fx.Event(mon, "mt-automin-15") != null, 80000));
                var notice = Fx.Event(mon, "mt-window");
                Assert.Equal("MT4/5 の画面が最小化されていません（1件）", notice.Title);
                Assert.StartsWith("MT5（口座 700721）。", notice.Text);
                Assert.True(minimized);
                Assert.Equal("MT4/5 の画面を自動で最小化しました（MT5（口座 700721））", Fx.Event(mon, "mt-automin-15").Title);
                // Exactly one notice for the spell, even though the Monitor kept polling until the
                // minimize.
                Assert.Single(mon.GetSnapshot().Events.FindAll(e => e.Key == "mt-window"));
            }
            finally
            {
                mon.Stop();
            }
        }

        // Through the Monitor, "最小化する" minimizes the un-minimized windows of the login.
        [Fact]
        public void MinimizeMtAsksForTheWindowsOfTheLogin()
        {
            Fx.Config();
            var mon = new Monitor();
            var asked = new List<IntPtr>();
            mon.PcRead = () => Sample(DateTime.Now, 0, 11, "terminal64.exe", 0.0);
            // Windows 11 and 13 are un-minimized and 12 is already minimized, so asking for login
            // 700711 touches only 11 (Key "B"), and null covers both logins, giving B and D.
            mon.MtList = () => new List<MtWindow> { Win(11, "700711 - Server", false), Win(12, "700711 - Server", true), Win(13, "700712 - Server", false) };
            mon.MtMinimize = h => { lock (asked) asked.Add(h); return true; };
            try
            {
                mon.Start();
                Assert.True(Fx.WaitFor(() => mon.GetSnapshot().MtWins.Count == 3));
                Assert.Equal(new[] { "B" }, mon.MinimizeMt("700711"));
                Assert.Equal(new[] { new IntPtr(11) }, asked);
                Assert.Equal(new[] { "B", "D" }, mon.MinimizeMt(null));
            }
            finally
            {
                mon.Stop();
            }
        }

        // CPU at or above pc_cpu_pct on average for pc_cpu_minutes (by the samples' times)
        // is Warn pc-cpu-high naming the MT4/5 that use most; back below is pc-cpu-ok.
        [Fact]
        public void HighCpuIsReportedAndItsEnd()
        {
            Fx.Config(c => { c.pc_cpu_pct = 90; c.pc_cpu_minutes = 1; });
            var mon = new Monitor();
            var t0 = DateTime.Now;
            int reads = 0;
            double cpu = 95;
            // reads++ moves each sample's At forward by a minute, so the 1-minute window is judged
            // on sample times, not wall time, and the second read fills it.
            mon.PcRead = () => Sample(t0.AddMinutes(reads++), cpu, 201, "terminal64.exe", 40.0, 202, "terminal.exe", 20.0, 203, "chrome.exe", 30.0);
            mon.MtList = () => new List<MtWindow> { Win(201, "700801 - Server", true) };
            try
            {
                mon.Start();
                Assert.True(Fx.WaitFor(() => Fx.Event(mon, "pc-cpu-high") != null));
                var high = Fx.Event(mon, "pc-cpu-high");
                Assert.Equal(Level.Warn, high.Level);
                // Only MT4/5 processes are named, highest first: 40% then 20%, with chrome.exe at
                // 30% left out; pid 202 has no window, so its account is unknown.
                Assert.Contains("CPU を多く使っている MT4/5: MT5（口座 700801） 40%、MT4（口座不明） 20%。", high.Text);
                Assert.Equal(2, reads);
                Assert.True(mon.GetSnapshot().Pc.CpuHigh);
                Assert.Equal(95, mon.GetSnapshot().Pc.CpuAvg);
                Assert.Equal("warn", mon.GetSnapshot().Overall);
                mon.ClearAlerts();
                Assert.True(mon.GetSnapshot().Pc.CpuAcked);

                cpu = 10;
                Assert.True(Fx.WaitFor(() => Fx.Event(mon, "pc-cpu-ok") != null));
                Assert.Equal(Level.Ok, Fx.Event(mon, "pc-cpu-ok").Level);
                Assert.False(mon.GetSnapshot().Pc.CpuHigh);
                // 52.5 is the mean of the last two samples: (95 + 10) / 2.
                Assert.Equal(52.5, mon.GetSnapshot().Pc.CpuAvg);
            }
            finally
            {
                mon.Stop();
            }
        }
    }
}
