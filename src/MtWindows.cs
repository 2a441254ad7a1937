using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace CopyTradeMonitor
{
    // MT4/5 の本体の画面（トップレベルのメインウィンドウ）1つ。
    public class MtWindow
    {
        public IntPtr Hwnd;
        public int Pid;
        public string Key = "";       // 画面ごとに変わらない識別子（ウィンドウハンドル）
        public string Login = "";     // タイトル先頭の口座番号（無ければ空）
        public string Title = "";
        public bool Minimized;
        public bool Foreground;       // いちばん手前の画面

        /// <summary>
        /// Name used in event texts, e.g. "MT5（口座 12345678・nick）"; the title when it shows no
        /// account. MT4 titles read "12345678: Server - …", MT5 titles "12345678 - Server: …".
        /// </summary>
        public string NameWith(Func<string, string> nickOf)
        {
            if (string.IsNullOrEmpty(Login))
                return Title.Length > 0 ? Title : "MT4/5（PID " + Pid + "）";
            string kind = Title.Length > Login.Length && Title[Login.Length] == ':' ? "MT4" : "MT5";
            string nick = nickOf != null ? (nickOf(Login) ?? "").Trim() : "";
            return kind + "（口座 " + Login + (nick.Length > 0 ? "・" + nick : "") + "）";
        }

        // タイトル先頭の数字が口座番号（MT4「12345678: …」、MT5「12345678 - …」）
        internal static string LoginOf(string title)
        {
            title = title ?? "";
            int n = 0;
            while (n < title.Length && title[n] >= '0' && title[n] <= '9') n++;
            if (n == 0) return "";
            string rest = title.Substring(n);
            return rest.StartsWith(":") || rest.StartsWith(" - ") ? title.Substring(0, n) : "";
        }
    }

    // MT4/5 の画面を Windows（user32）から探す・最小化する。
    public static class MtWindows
    {
        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool IsWindowVisible(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "GetWindow")]
        private static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);

        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        private static extern bool IsIconic(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW")]
        private static extern int GetWindowTextLength(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);

        [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
        private static extern bool ShowWindowAsync(IntPtr hwnd, int cmd);

        [StructLayout(LayoutKind.Sequential)]
        private struct LastInputInfo
        {
            public uint Size;
            public uint Time;   // Environment.TickCount of the last input
        }

        [DllImport("user32.dll", EntryPoint = "GetLastInputInfo", SetLastError = true)]
        private static extern bool GetLastInputInfo(ref LastInputInfo info);

        private const uint GwOwner = 4;
        private const int SwMinimize = 6;

        /// <summary>
        /// The visible top-level main windows (no owner) of the given processes (pid -> exe).
        /// </summary>
        public static List<MtWindow> List(Dictionary<uint, string> pids)
        {
            var hwnds = new List<IntPtr>();
            EnumWindowsProc cb = (h, l) => { hwnds.Add(h); return true; };
            EnumWindows(cb, IntPtr.Zero);
            GC.KeepAlive(cb);

            var fg = GetForegroundWindow();
            var list = new List<MtWindow>();
            foreach (var h in hwnds)
            {
                uint pid;
                GetWindowThreadProcessId(h, out pid);
                if (!pids.ContainsKey(pid)) continue;
                // A main window is visible and has no owner; dialogs and tool windows of the
                // terminal are owned by it.
                if (!IsWindowVisible(h) || GetWindow(h, GwOwner) != IntPtr.Zero) continue;
                var sb = new StringBuilder(GetWindowTextLength(h) + 1);
                GetWindowText(h, sb, sb.Capacity);
                string title = sb.ToString();
                list.Add(new MtWindow
                {
                    Hwnd = h,
                    Pid = (int)pid,
                    Key = h.ToInt64().ToString("X"),
                    Login = MtWindow.LoginOf(title),
                    Title = title,
                    Minimized = IsIconic(h),
                    Foreground = h == fg
                });
            }
            return list;
        }

        /// <summary>
        /// Same, finding the processes by name ("terminal" or "terminal.exe").
        /// </summary>
        public static List<MtWindow> List(List<string> processNames)
        {
            var pids = new Dictionary<uint, string>();
            foreach (var n in processNames)
            {
                var e = (n ?? "").Trim();
                if (e.Length == 0) continue;
                var bare = e.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? e.Substring(0, e.Length - 4) : e;
                foreach (var p in Process.GetProcessesByName(bare))
                {
                    pids[(uint)p.Id] = bare + ".exe";
                    p.Dispose();
                }
            }
            return List(pids);
        }

        /// <summary>
        /// Asks the window to minimize (asynchronously, so a hung terminal cannot block us);
        /// true when the request was made.
        /// </summary>
        public static bool Minimize(IntPtr hwnd)
        {
            return ShowWindowAsync(hwnd, SwMinimize);
        }

        /// <summary>
        /// Minutes since the last keyboard or mouse input in this session.
        /// </summary>
        public static double IdleMinutes()
        {
            var info = new LastInputInfo { Size = (uint)Marshal.SizeOf(typeof(LastInputInfo)) };
            if (!GetLastInputInfo(ref info)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Both are 32-bit tick counts; unsigned subtraction stays right across the wrap
            // after 49.7 days.
            uint ms = unchecked((uint)Environment.TickCount - info.Time);
            return ms / 60000.0;
        }
    }

    // MT4/5 の画面が最小化されないまま続いている時間を追い、通知・自動の最小化の対象を決める。
    public class MtWindowWatch
    {
        private readonly Dictionary<string, DateTime> _since = new Dictionary<string, DateTime>();   // 最小化されていない状態の始まり
        private readonly HashSet<string> _notified = new HashSet<string>();     // この間に通知した
        private readonly HashSet<string> _minimized = new HashSet<string>();    // この間に最小化を試した

        public void Update(List<MtWindow> list, DateTime now, bool notify, int notifyMinutes,
                           bool autoMin, int autoMinMinutes,
                           out List<MtWindow> toNotify, out List<MtWindow> toMinimize)
        {
            Update(list, now, notify, notifyMinutes, autoMin, autoMinMinutes, 0, out toNotify, out toMinimize);
        }

        /// <summary>
        /// A spell starts when a window is first seen un-minimized and ends when it is minimized
        /// or gone. In one spell a window is notified once after notifyMinutes, and tried once for
        /// minimizing after autoMinMinutes (the foreground one only after 5 idle minutes).
        /// </summary>
        public void Update(List<MtWindow> list, DateTime now, bool notify, int notifyMinutes,
                           bool autoMin, int autoMinMinutes, double idleMinutes,
                           out List<MtWindow> toNotify, out List<MtWindow> toMinimize)
        {
            toNotify = new List<MtWindow>();
            toMinimize = new List<MtWindow>();
            var seen = new HashSet<string>();
            foreach (var w in list ?? new List<MtWindow>())
            {
                seen.Add(w.Key);
                if (w.Minimized)
                {
                    EndSpell(w.Key);
                    continue;
                }
                DateTime since;
                if (!_since.TryGetValue(w.Key, out since))
                {
                    since = now;
                    _since[w.Key] = now;
                }
                double minutes = (now - since).TotalMinutes;
                if (notify && minutes >= notifyMinutes && _notified.Add(w.Key))
                    toNotify.Add(w);
                // A window that could not be minimized (e.g. run as administrator) is not tried
                // again every pass; it is tried again in its next spell.
                if (autoMin && minutes >= autoMinMinutes && (!w.Foreground || idleMinutes >= 5)
                    && _minimized.Add(w.Key))
                    toMinimize.Add(w);
            }
            foreach (var k in new List<string>(_since.Keys))
                if (!seen.Contains(k)) EndSpell(k);
        }

        private void EndSpell(string key)
        {
            _since.Remove(key);
            _notified.Remove(key);
            _minimized.Remove(key);
        }
    }
}
