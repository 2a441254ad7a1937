using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace CopyTradeMonitor
{
    public partial class MainWindow : Window
    {
        // ---- tray icon (tray_notify "silent" / "sound"; none for "off") ----
        private System.Windows.Forms.NotifyIcon _tray;
        private string _trayLevel;
        private string _trayLastSummary = "";
        private static readonly Dictionary<string, System.Drawing.Icon> TrayIcons = new Dictionary<string, System.Drawing.Icon>();

        // ---- own auto-minimize and session ----
        /// <summary>When the user last used this window (activation, mouse or keys).</summary>
        private DateTime _lastUse = DateTime.Now;
        /// <summary>True while the Windows session is locked or disconnected: no lists are built.</summary>
        private volatile bool _sessionAway;
        /// <summary>The window was put away into the tray (auto-minimize).</summary>
        private bool _inTray;

        /// <summary>
        /// Keeps the tray icon in step with the settings and the overall state: its colour and
        /// tooltip follow the state, and a new problem (warn or critical, with a summary that was
        /// not shown yet) pops up a balloon, with a sound when tray_notify is "sound".
        /// </summary>
        private void UpdateTray(string overall, string summary)
        {
            string mode = _mon.Config.tray_notify;
            if (mode != "silent" && mode != "sound")
            {
                RemoveTray();
                // A window put away in the tray must not stay out of reach once the icon is gone.
                if (_inTray) ShowFromTray();
                return;
            }
            if (_tray == null)
            {
                _tray = new System.Windows.Forms.NotifyIcon();
                _tray.DoubleClick += (s, e) => ShowFromTray();
                var menu = new System.Windows.Forms.ContextMenuStrip();
                menu.Items.Add("画面を開く", null, (s, e) => ShowFromTray());
                menu.Items.Add("終了", null, (s, e) => Close());
                _tray.ContextMenuStrip = menu;
                _trayLevel = null;
                _trayLastSummary = "";
                _tray.Visible = true;
            }

            string level = overall == "ok" || overall == "warn" || overall == "critical" ? overall : "unknown";
            if (level != _trayLevel)
            {
                _tray.Icon = TrayIcon(level);
                _trayLevel = level;
            }
            string tip = "コピートレードEA監視：" + LevelText(overall) + (summary.Length > 0 ? "\n" + summary : "");
            // The tray tooltip takes at most 63 characters.
            _tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;

            bool bad = overall == "warn" || overall == "critical";
            if (bad && summary.Length > 0 && summary != _trayLastSummary)
            {
                _tray.ShowBalloonTip(10000, "コピートレードEA監視：" + LevelText(overall), summary,
                    overall == "critical" ? System.Windows.Forms.ToolTipIcon.Error : System.Windows.Forms.ToolTipIcon.Warning);
                if (mode == "sound") System.Media.SystemSounds.Exclamation.Play();
            }
            _trayLastSummary = bad ? summary : "";
        }

        private void RemoveTray()
        {
            if (_tray == null) return;
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }

        /// <summary>A filled circle in the level's colour, drawn once per level.</summary>
        private static System.Drawing.Icon TrayIcon(string level)
        {
            System.Drawing.Icon icon;
            if (TrayIcons.TryGetValue(level, out icon)) return icon;
            Color c = ((SolidColorBrush)LevelBrush[level]).Color;
            using (var bmp = new System.Drawing.Bitmap(16, 16))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(c.R, c.G, c.B)))
                using (var edge = new System.Drawing.Pen(System.Drawing.Color.FromArgb(80, 0, 0, 0)))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(System.Drawing.Color.Transparent);
                    g.FillEllipse(fill, 1, 1, 13, 13);
                    g.DrawEllipse(edge, 1, 1, 13, 13);
                }
                // The icon is kept for the life of the program, so its handle is not freed.
                icon = System.Drawing.Icon.FromHandle(bmp.GetHicon());
            }
            TrayIcons[level] = icon;
            return icon;
        }

        private void ShowFromTray()
        {
            _inTray = false;
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            _lastUse = DateTime.Now;
        }

        // ---------- auto_minimize_self ----------
        private void WatchUse()
        {
            Activated += (s, e) => _lastUse = DateTime.Now;
            PreviewMouseMove += (s, e) => _lastUse = DateTime.Now;
            PreviewMouseDown += (s, e) => _lastUse = DateTime.Now;
            PreviewMouseWheel += (s, e) => _lastUse = DateTime.Now;
            PreviewKeyDown += (s, e) => _lastUse = DateTime.Now;
        }

        /// <summary>
        /// With auto_minimize_self on, a window not used for auto_minimize_self_minutes is
        /// minimized: into the tray when the tray icon is shown, else to the taskbar.
        /// </summary>
        private void CheckAutoMinimizeSelf()
        {
            AppConfig c = _mon.Config;
            if (!c.auto_minimize_self || !IsVisible || WindowState == WindowState.Minimized) return;
            if ((DateTime.Now - _lastUse).TotalMinutes < c.auto_minimize_self_minutes) return;
            if (_tray != null) { _inTray = true; Hide(); }
            else WindowState = WindowState.Minimized;
        }

        // ---------- session lock ----------
        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
                case SessionSwitchReason.ConsoleDisconnect:
                case SessionSwitchReason.RemoteDisconnect:
                    _sessionAway = true;
                    break;
                case SessionSwitchReason.SessionUnlock:
                case SessionSwitchReason.ConsoleConnect:
                case SessionSwitchReason.RemoteConnect:
                    _sessionAway = false;
                    break;
            }
        }
    }
}
