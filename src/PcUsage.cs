using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CopyTradeMonitor
{
    // 1つのプロセスの使用量。
    public class PcProc
    {
        public string Name = "";      // exe 名（terminal64.exe など）
        public double CpuPct;         // PC 全体に対する CPU 使用率（%）
        public double MemMB;          // ワーキングセット（MB）
    }

    // PC 全体と各プロセスの使用量（1回の読み取り）。
    public class PcSample
    {
        public DateTime At;
        public double CpuPct;
        public double MemPct;
        public Dictionary<int, PcProc> Procs = new Dictionary<int, PcProc>();   // PID → 使用量
    }

    // 画面に出す CPU・メモリの状態。
    public class PcView
    {
        public bool CpuHigh, CpuAcked, MemHigh, MemAcked;
        public double CpuAvg, MemAvg;        // 直近 N 分の平均（%）
        public int CpuMinutes, MemMinutes;
        public double CpuNow, MemNow;        // 最新の読み取り（%）
        public Dictionary<int, PcProc> MtProcs = new Dictionary<int, PcProc>();   // MT4/5 の本体（PID → 使用量）
    }

    // PC の CPU・メモリの使用量を読む（kernel32 と System.Diagnostics.Process）。
    public static class PcUsage
    {
        [DllImport("kernel32.dll", EntryPoint = "GetSystemTimes", SetLastError = true)]
        private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatusEx
        {
            public uint Length;
            public uint MemoryLoad;      // 0-100
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

        // The previous read, for the deltas (only LoopProc reads).
        private static bool _havePrev;
        private static long _prevIdle, _prevKernel, _prevUser;
        private static Dictionary<int, TimeSpan> _prevCpu = new Dictionary<int, TimeSpan>();
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static TimeSpan _prevClock;

        /// <summary>
        /// The PC's CPU % since the previous call (0 on the first) and memory load %, and every
        /// process that could be read, by pid.
        /// </summary>
        public static PcSample Read()
        {
            var smp = new PcSample { At = DateTime.Now };

            long idle, kernel, user;
            if (!GetSystemTimes(out idle, out kernel, out user)) throw new Win32Exception(Marshal.GetLastWin32Error());
            var mem = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
            if (!GlobalMemoryStatusEx(ref mem)) throw new Win32Exception(Marshal.GetLastWin32Error());
            smp.MemPct = mem.MemoryLoad;
            if (_havePrev)
            {
                // Kernel time includes the idle time, so busy = kernel + user - idle.
                long total = (kernel - _prevKernel) + (user - _prevUser);
                long busy = total - (idle - _prevIdle);
                smp.CpuPct = total > 0 ? 100.0 * busy / total : 0;
            }

            var clock = _clock.Elapsed;
            double ms = (clock - _prevClock).TotalMilliseconds;
            var cpu = new Dictionary<int, TimeSpan>();
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    string name = p.ProcessName + ".exe";
                    TimeSpan t = p.TotalProcessorTime;
                    long ws = p.WorkingSet64;
                    cpu[p.Id] = t;
                    double pct = 0;
                    TimeSpan prev;
                    // A process first seen now has no delta yet; a pid reused by a new process
                    // can give a negative one, counted as 0.
                    if (_havePrev && ms > 0 && _prevCpu.TryGetValue(p.Id, out prev))
                        pct = Math.Max(0, (t - prev).TotalMilliseconds / ms / Environment.ProcessorCount * 100.0);
                    smp.Procs[p.Id] = new PcProc { Name = name, CpuPct = pct, MemMB = ws / (1024.0 * 1024.0) };
                }
                catch (Exception)
                {
                    // The process has exited or refuses access (system processes): skipped.
                }
                finally
                {
                    p.Dispose();
                }
            }

            _prevIdle = idle;
            _prevKernel = kernel;
            _prevUser = user;
            _prevCpu = cpu;
            _prevClock = clock;
            _havePrev = true;
            return smp;
        }
    }

    // CPU・メモリの使用率が、設定した分のあいだ平均で設定の % 以上なら知らせる。
    public class PcUsageWatch
    {
        public int CpuPct, CpuMinutes, MemPct, MemMinutes;
        public PcView View;

        private readonly List<PcSample> _samples = new List<PcSample>();   // 古い順
        private HashSet<string> _mtNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _cpuHigh, _memHigh, _cpuAcked, _memAcked;

        /// <summary>
        /// The MT4/5 exe names ("terminal" or "terminal.exe", any case).
        /// </summary>
        public void SetMtNames(List<string> processNames)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in processNames)
            {
                var e = (n ?? "").Trim();
                if (e.Length > 0) names.Add(e.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? e : e + ".exe");
            }
            _mtNames = names;
        }

        /// <summary>
        /// Adds a sample and judges each of CPU and memory over its last N minutes (by the
        /// samples' own times): Warn "pc-…-high" once when the average reaches the percentage,
        /// Ok "pc-…-ok" when it falls back. nameOf(pid, exe) names an MT4/5 in the texts.
        /// </summary>
        public List<MonEvent> Update(PcSample s, Func<int, string, string> nameOf)
        {
            var events = new List<MonEvent>();
            // A clock set back would leave later times behind the new one: start over.
            if (_samples.Count > 0 && s.At < _samples[_samples.Count - 1].At) _samples.Clear();
            _samples.Add(s);
            // One sample at or before the start of the longer window is kept, so that a window
            // counts as covered once the samples reach back N minutes.
            var start = s.At.AddMinutes(-Math.Max(CpuMinutes, MemMinutes));
            while (_samples.Count >= 2 && _samples[1].At <= start) _samples.RemoveAt(0);

            var mt = new Dictionary<int, PcProc>();
            if (s.Procs != null)
                foreach (var kv in s.Procs)
                    if (_mtNames.Contains(kv.Value.Name ?? "")) mt[kv.Key] = kv.Value;

            double cpuAvg, memAvg;
            bool cpuCovered = Average(CpuMinutes, x => x.CpuPct, out cpuAvg);
            bool memCovered = Average(MemMinutes, x => x.MemPct, out memAvg);

            if (cpuCovered)
            {
                bool high = cpuAvg >= CpuPct;
                if (high && !_cpuHigh)
                {
                    _cpuHigh = true;
                    events.Add(MonEvent.Make(Level.Warn, "pc-cpu-high", "PC の CPU 使用率が高い状態が続いています",
                        string.Format("直近 {0} 分の CPU 使用率の平均が {1:0}% です（しきい値 {2}%）。", CpuMinutes, cpuAvg, CpuPct)
                        + TopText(mt, true, nameOf)));
                }
                else if (!high && _cpuHigh)
                {
                    _cpuHigh = false;
                    _cpuAcked = false;
                    events.Add(MonEvent.Make(Level.Ok, "pc-cpu-ok", "PC の CPU 使用率が下がりました",
                        string.Format("直近 {0} 分の CPU 使用率の平均が {1:0}% に下がりました（しきい値 {2}%）。", CpuMinutes, cpuAvg, CpuPct)));
                }
            }
            if (memCovered)
            {
                bool high = memAvg >= MemPct;
                if (high && !_memHigh)
                {
                    _memHigh = true;
                    events.Add(MonEvent.Make(Level.Warn, "pc-mem-high", "PC のメモリ使用率が高い状態が続いています",
                        string.Format("直近 {0} 分のメモリ使用率の平均が {1:0}% です（しきい値 {2}%）。", MemMinutes, memAvg, MemPct)
                        + TopText(mt, false, nameOf)));
                }
                else if (!high && _memHigh)
                {
                    _memHigh = false;
                    _memAcked = false;
                    events.Add(MonEvent.Make(Level.Ok, "pc-mem-ok", "PC のメモリ使用率が下がりました",
                        string.Format("直近 {0} 分のメモリ使用率の平均が {1:0}% に下がりました（しきい値 {2}%）。", MemMinutes, memAvg, MemPct)));
                }
            }

            View = new PcView
            {
                CpuHigh = _cpuHigh, CpuAcked = _cpuAcked, MemHigh = _memHigh, MemAcked = _memAcked,
                CpuAvg = cpuAvg, MemAvg = memAvg,
                CpuMinutes = CpuMinutes, MemMinutes = MemMinutes,
                CpuNow = s.CpuPct, MemNow = s.MemPct,
                MtProcs = mt
            };
            return events;
        }

        /// <summary>
        /// ClearAlerts: a high state running now is acknowledged until it ends.
        /// </summary>
        public void Ack()
        {
            _cpuAcked = _cpuHigh;
            _memAcked = _memHigh;
            // The view already handed to the monitor shows the acknowledgement at once.
            if (View != null)
            {
                View.CpuAcked = _cpuAcked;
                View.MemAcked = _memAcked;
            }
        }

        // 直近 minutes 分の平均。窓の始まりまでさかのぼる読み取りがあるときだけ true
        private bool Average(int minutes, Func<PcSample, double> value, out double avg)
        {
            var newest = _samples[_samples.Count - 1].At;
            var start = newest.AddMinutes(-minutes);
            double sum = 0;
            int n = 0;
            foreach (var x in _samples)
                if (x.At >= start) { sum += value(x); n++; }
            avg = n > 0 ? sum / n : 0;
            return _samples[0].At <= start;
        }

        // CPU（またはメモリ）を多く使っている MT4/5 の上位3つ
        private static string TopText(Dictionary<int, PcProc> mt, bool byCpu, Func<int, string, string> nameOf)
        {
            if (mt.Count == 0) return "動いている MT4/5 はありません。";
            var l = new List<KeyValuePair<int, PcProc>>(mt);
            l.Sort((a, b) => byCpu ? b.Value.CpuPct.CompareTo(a.Value.CpuPct) : b.Value.MemMB.CompareTo(a.Value.MemMB));
            var parts = new List<string>();
            for (int i = 0; i < l.Count && i < 3; i++)
            {
                var p = l[i];
                string name = nameOf != null ? nameOf(p.Key, p.Value.Name) : p.Value.Name;
                parts.Add(name + " " + (byCpu ? p.Value.CpuPct.ToString("0") + "%" : p.Value.MemMB.ToString("#,0") + " MB"));
            }
            return (byCpu ? "CPU" : "メモリ") + " を多く使っている MT4/5: " + string.Join("、", parts.ToArray()) + "。";
        }
    }
}
