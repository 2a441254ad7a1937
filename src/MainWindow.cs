/*
 * Builds the mail-notification settings tab and moves settings between the on-screen controls and
 * the monitor's configuration. Each settings tab is wrapped by WithSaveBar, which adds a save
 * button and message line to shared lists and hooks every input control into dirty tracking.
 * LoadSettings fills the controls from _mon.Config with dirty tracking paused, so filling them
 * does not count as an edit. SaveSettings copies the controls into a clone of the config, saves it
 * through _mon, then reloads so the screen shows the stored values. Account boxes are also
 * refilled from monitor snapshots, but only while the user has not edited them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CopyTradeMonitor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the SMTP fields, the two mail event checkboxes and the folded threshold editor,
        /// then wraps everything in a save bar. The fields are assigned to the window's fields
        /// here, so this must run before LoadSettings or SaveSettings touch them.
        /// </summary>
        private UIElement BuildMailSettingsTab()
        {
            var sp = SettingsPanel();
            sp.Children.Add(SectionTitle("メール通知（SMTP）"));

            var smtp = new StackPanel();
            _smtpHost = Tb(); _smtpPort = Tb(); _smtpTo = Tb(); _smtpUser = Tb(); _smtpFrom = Tb();
            _smtpPass = new PasswordBox { Padding = new Thickness(6, 5, 6, 5), BorderBrush = Br("#D1D5DB") };
            smtp.Children.Add(Cols(Field("SMTPサーバー", _smtpHost), Field("ポート", _smtpPort), Field("宛先メールアドレス", _smtpTo)));
            smtp.Children.Add(Cols(Field("ユーザー名", _smtpUser), Field("パスワード（アプリパスワード）", _smtpPass), Field("送信元アドレス（空ならユーザー名）", _smtpFrom)));
            smtp.Children.Add(Hint("Gmailは2段階認証を有効にしたうえで「アプリパスワード」を発行して使います。通常のパスワードは使えません。ポートは 587（STARTTLS）を使います。"));

            var test = Btn("メールにテスト送信", false);
            // The test send only happens after a successful save, so TestNotify runs with the
            // values just typed. A rejected save shows its own error message instead of the "sent"
            // message.
            test.Click += (s, e) => { if (SaveSettings()) { _mon.TestNotify("smtp"); Toast("メールを送信しました（結果は 記録\\notify_年月.log）"); } };
            smtp.Children.Add(test);
            sp.Children.Add(Group("送り先", smtp));
            var mailEvents = new StackPanel();
            _mailNotifyAbnormal = new CheckBox { Content = "異常", Margin = new Thickness(0, 0, 0, 0) };
            mailEvents.Children.Add(_mailNotifyAbnormal);
            mailEvents.Children.Add(Hint("MT4/5 や EA が止まった・コピーが遅れている・注文エラーなど、異常や注意が起きたときと、元に戻ったときに知らせます。監視ツールの開始・停止も知らせます。"));
            _mailNotifyPos = new CheckBox { Content = "ポジションの取得", Margin = new Thickness(0, 10, 0, 0) };
            mailEvents.Children.Add(_mailNotifyPos);
            mailEvents.Children.Add(Hint("マスターとスレーブのエントリー（新規）と決済を、1件ずつメールで知らせます（取引が多いとメールも多くなります）。"));
            mailEvents.Children.Add(Hint("メールは1件ずつ送ります（Discord のような間隔の調整やまとめ送りはしません）。"));
            sp.Children.Add(Group("通知の内容", mailEvents));
            sp.Children.Add(Fold("異常判定のしきい値（通常変更不要）", BuildThresholds(true)));
            // WithSaveBar is called last because it scans only the controls already in the panel.
            // Controls added afterwards would not mark the settings as unsaved.
            return WithSaveBar(sp);
        }

        /// <summary>
        /// Puts a fixed save bar above a scrolling copy of the panel. The button and message block
        /// go into _saveBtns and _saveMsgs, so MarkDirty and Toast update the bar on every tab that
        /// has one.
        /// </summary>
        private UIElement WithSaveBar(StackPanel sp)
        {
            var save = Btn("設定を保存", true);
            save.Margin = new Thickness(0, 0, 8, 0);
            save.Click += (s, e) => { if (SaveSettings()) Toast("保存しました"); };
            _saveBtns.Add(save);
            // Runs after the panel is fully built, because WatchDirty walks only the logical
            // children that exist at this moment.
            WatchDirty(sp);
            var msg = new TextBlock { Foreground = MutedBrush, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            _saveMsgs.Add(msg);
            var bar = new StackPanel { Orientation = Orientation.Horizontal };
            bar.Children.Add(save);
            bar.Children.Add(msg);

            var barBorder = new Border
            {
                Background = BgBrush,
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(4, 8, 4, 10),
                Child = bar
            };
            // Row 0 sizes to the bar and row 1 takes the remaining height, so the bar stays
            // visible while the settings scroll.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var sv = Scroller(sp);
            Grid.SetRow(barBorder, 0);
            Grid.SetRow(sv, 1);
            root.Children.Add(barBorder);
            root.Children.Add(sv);
            return root;
        }

        private void Toast(string msg)
        {
            // For example, "14:03:07  保存しました". Every tab's message line shows the same text.
            string txt = DateTime.Now.ToString("HH:mm:ss") + "  " + msg;
            foreach (var m in _saveMsgs) m.Text = txt;
        }

        // Track edits on the Settings / Notify screens so the save button reads
        // "未保存の変更あり" while there are unsaved changes.
        private void WatchDirty(DependencyObject root)
        {
            foreach (var obj in LogicalTreeHelper.GetChildren(root))
            {
                var d = obj as DependencyObject;
                if (d == null) continue;
                var tb = d as TextBox;
                var pw = d as PasswordBox;
                var ck = d as System.Windows.Controls.Primitives.ToggleButton;
                // ToggleButton covers both CheckBox and RadioButton. Switching radio buttons fires
                // Checked on one and Unchecked on the other, and each calls MarkDirty(true).
                if (tb != null) tb.TextChanged += (s, e) => MarkDirty(true);
                else if (pw != null) pw.PasswordChanged += (s, e) => MarkDirty(true);
                else if (ck != null) { ck.Checked += (s, e) => MarkDirty(true); ck.Unchecked += (s, e) => MarkDirty(true); }
                // Recurses into every child, including matched controls, so inputs nested inside
                // groups, columns and folds are reached.
                WatchDirty(d);
            }
        }

        private void MarkDirty(bool dirty)
        {
            // Change events raised while LoadSettings fills the controls are ignored, so loading
            // never sets the dirty flag. Clearing the flag (dirty false) is always allowed.
            if (dirty && _loadingSettings) return;
            _settingsDirty = dirty;
            foreach (var b in _saveBtns)
            {
                b.Content = dirty ? "設定を保存（未保存の変更あり）" : "設定を保存";
                b.Background = dirty ? Br("#D97706") : HeaderBrush;
                b.BorderBrush = b.Background;
            }
        }

        // ---- load UI state <-> config ----
        public void LoadSettings()
        {
            // The finally block clears the loading flag and resets every save button even if
            // loading throws, so dirty tracking is never left paused.
            _loadingSettings = true;
            try { LoadSettingsCore(); }
            finally { _loadingSettings = false; MarkDirty(false); }
        }

        private void LoadSettingsCore()
        {
            var c = _mon.Config;
            LoadAccountBoxes();
            _detailView = c.ui_detail_view;
            ApplyDetailView();
            _autoFind.IsChecked = true;
            _autoFindSlaves.IsChecked = true;
            _slaveStale.Text = c.slave_stale_seconds.ToString();
            _slaveMissing.Text = c.slave_missing_hold_seconds.ToString();
            _slaveBehind.Text = c.slave_behind_seconds.ToString();
            // Invariant culture and the "0.##" format give a dot decimal with at most two places
            // (1.256 shows as "1.26"), which ParseAmount reads back with the same culture.
            _slaveLoss.Text = c.slave_loss_alert.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            _slaveWarnBehind.IsChecked = c.slave_warn_behind;
            _slaveWarnHours.IsChecked = c.slave_warn_out_of_hours;
            _discord.Text = c.discord_webhook;
            _discordInterval.Text = c.discord_min_interval_seconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            _discordBatch.IsChecked = c.discord_batch_info;
            _smtpHost.Text = c.smtp.host; _smtpPort.Text = c.smtp.port.ToString();
            _smtpTo.Text = c.smtp.to; _smtpUser.Text = c.smtp.user;
            // A stored null password is shown as an empty box.
            _smtpPass.Password = c.smtp.password ?? "";
            _smtpFrom.Text = c.smtp.from;
            _stale.Text = c.stale_seconds.ToString(); _staleHold.Text = c.stale_hold_seconds.ToString();
            _missingHold.Text = c.missing_hold_seconds.ToString();
            _repeat.Text = c.repeat_minutes.ToString();
            _daily.Text = c.daily_summary_time;
            _notifyPos.IsChecked = c.notify_position_change;
            _notifyInfo.IsChecked = c.notify_info;
            _notifyAbnormal.IsChecked = c.notify_abnormal;
            _mailNotifyPos.IsChecked = c.mail_notify_position_change;
            _mailNotifyAbnormal.IsChecked = c.mail_notify_abnormal;
            // Only "off" and "sound" are matched exactly; any other stored value, including null,
            // selects the silent option. SaveSettings writes back "silent", "sound" or "off".
            _trayOff.IsChecked = (c.tray_notify == "off");
            _traySound.IsChecked = (c.tray_notify == "sound");
            _traySilent.IsChecked = (c.tray_notify != "off" && c.tray_notify != "sound");
            _notifyMtWin.IsChecked = c.notify_mt_window;
            _mtWinMinutes.Text = c.mt_window_notify_minutes.ToString();
            _notifySlaveWait.IsChecked = c.notify_slave_wait;
            _notifySlaveSkip.IsChecked = c.notify_slave_skip;
            _notifySlaveHours.IsChecked = c.notify_slave_hours;
            _autoMinMt.IsChecked = c.auto_minimize_mt;
            _autoMinMtMinutes.Text = c.auto_minimize_mt_minutes.ToString();
            _autoMinSelf.IsChecked = c.auto_minimize_self;
            _autoMinSelfMinutes.Text = c.auto_minimize_self_minutes.ToString();
            _notifyPcCpu.IsChecked = c.notify_pc_cpu;
            _pcCpuPct.Text = c.pc_cpu_pct.ToString();
            _pcCpuMinutes.Text = c.pc_cpu_minutes.ToString();
            _notifyPcMem.IsChecked = c.notify_pc_mem;
            _pcMemPct.Text = c.pc_mem_pct.ToString();
            _pcMemMinutes.Text = c.pc_mem_minutes.ToString();
            // Refreshed here as well, so reloading after a save also updates the Discord toggle.
            ShowDiscordToggle();
        }

        // The toggle button reflects whether Discord notifications are enabled.
        private void ShowDiscordToggle()
        {
            // Does nothing until the toggle has been built. The state comes from the live config,
            // not from any box on screen.
            if (_discordToggle == null) return;
            bool on = _mon.Config.discord_enabled;
            _discordToggleText.Text = on ? "ON" : "OFF";
            _discordTogglePill.Background = on ? LevelBrush["ok"] : Br("#9CA3AF");
            _discordToggle.ToolTip = on
                ? "押すと Discord への通知を止めます。もう一度押すと再開します。"
                : "押すと Discord への通知を再開します。";
            _discordToggleHint.Text = on
                ? "一時的に通知を止めたいときは、ここを押して OFF にします。押すとすぐ効きます（「設定を保存」は要りません）。"
                : "いまは Discord に通知していません。異常やポジションの通知は、この画面の「通知」タブにだけ残ります。もう一度押すと再開します。";
            _discordToggleHint.Foreground = on ? MutedBrush : Br("#B45309");
        }

        /// <summary>
        /// Fills the master and slave boxes and records each set's joined text as the baseline that
        /// SyncBoxes uses to detect user edits.
        /// </summary>
        private void LoadAccountBoxes()
        {
            Fill(_accountBoxes, new List<string>(_mon.Config.accounts));
            _accountsLoaded = Boxed(_accountBoxes);
            Fill(_slaveBoxes, new List<string>(_mon.Config.slave_accounts));
            _slavesLoaded = Boxed(_slaveBoxes);
        }

        private static void Fill(TextBox[] boxes, List<string> values)
        {
            // Boxes beyond the list are cleared; values beyond the number of boxes are dropped.
            for (int i = 0; i < boxes.Length; i++)
                boxes[i].Text = i < values.Count ? values[i] : "";
        }

        /// <summary>
        /// Empty boxes are skipped, so boxes holding "111", "" and "222" give "111,222". A gap
        /// therefore does not count as an edit.
        /// </summary>
        private static string Boxed(TextBox[] boxes)
        {
            var v = new List<string>();
            foreach (var b in boxes)
            {
                string t = b.Text.Trim();
                if (t.Length > 0) v.Add(t);
            }
            return string.Join(",", v.ToArray());
        }

        // Accounts found by the monitor show up on their own. Only boxes the
        // user has not touched are replaced.
        private void SyncAccountBoxes(Snapshot s)
        {
            // Skips syncing until the account text boxes have been created.
            if (_accountBoxes[0] == null || _slaveBoxes[0] == null) return;
            SyncBoxes(_accountBoxes, s.Accounts, ref _accountsLoaded);
            SyncBoxes(_slaveBoxes, s.SlaveAccounts, ref _slavesLoaded);
        }

        private static void SyncBoxes(TextBox[] boxes, List<string> values, ref string loaded)
        {
            // The baseline holds only what fit into the boxes. If a snapshot lists more accounts
            // than there are boxes, the comparison on the next line never matches, and the boxes
            // are refilled on every call.
            if (Boxed(boxes) != loaded) return;   // the user is editing -- leave it be
            // For example, with a baseline of "111,222", untouched boxes and a snapshot of 111,
            // 222 and 333, the boxes are refilled and the baseline becomes "111,222,333" when
            // three boxes exist.
            if (string.Join(",", values.ToArray()) == loaded) return;
            Fill(boxes, values);
            loaded = Boxed(boxes);
        }

        /// <summary>
        /// Values that are blank, not a number, zero or negative fall back to def. For example, "
        /// 45 " gives 45, while "0" or "abc" gives def.
        /// </summary>
        private static int ParseInt(string s, int def) { int v; return int.TryParse((s ?? "").Trim(), out v) && v > 0 ? v : def; }
        private static double ParseAmount(string s)
        {
            // Never negative. Tolerate a leading minus or thousands separators
            // so a paste like "-1,500" still reads as 1500.
            double v;
            // Removes ASCII and full-width commas and any leading ASCII, Unicode or full-width
            // minus signs before parsing. Unparsable text or zero gives 0.
            string t = (s ?? "").Trim().Replace(",", "").Replace("，", "").TrimStart('-', '−', '－');
            return double.TryParse(t, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0 ? v : 0;
        }

        /// <summary>
        /// Returns true only if the config was saved. Every change is made on a clone, so an
        /// invalid slave entry or an exception leaves _mon.Config unchanged.
        /// </summary>
        private bool SaveSettings()
        {
            try
            {
                var c = _mon.Config.Clone();
                c.auto_discover_masters = _autoFind.IsChecked == true;
                c.accounts = new List<string>();
                foreach (var b in _accountBoxes)
                {
                    string t = b.Text.Trim();
                    // Master accounts are trimmed and de-duplicated in box order; empty boxes are
                    // skipped.
                    if (t.Length > 0 && !c.accounts.Contains(t)) c.accounts.Add(t);
                }
                c.auto_discover_slaves = _autoFindSlaves.IsChecked == true;
                c.slave_accounts = new List<string>();
                foreach (var b in _slaveBoxes)
                {
                    string t = b.Text.Trim();
                    if (t.Length == 0) continue;
                    // A null result rejects the whole save and reports the entry. Duplicates are
                    // checked after normalizing, so two spellings that normalize to the same text
                    // are stored once.
                    string n = AppConfig.NormalizeSlaveEntry(t);
                    if (n == null)
                    {
                        Toast("保存できません：スレーブ口座「" + t + "」は「口座番号」か「口座番号_マジック番号」（数字）で入力してください");
                        return false;
                    }
                    if (!c.slave_accounts.Contains(n)) c.slave_accounts.Add(n);
                }
                c.slave_stale_seconds = ParseInt(_stale.Text, 3);
                c.slave_missing_hold_seconds = ParseInt(_missingHold.Text, 10);
                c.slave_behind_seconds = ParseInt(_slaveBehind.Text, 30);
                c.slave_loss_alert = 0;   // loss alert is not used: clear any stored threshold
                c.slave_warn_behind = _slaveWarnBehind.IsChecked == true;
                c.slave_warn_out_of_hours = _slaveWarnHours.IsChecked == true;
                c.discord_webhook = _discord.Text.Trim();
                c.discord_min_interval_seconds = ParseAmount(_discordInterval.Text);
                c.discord_batch_info = _discordBatch.IsChecked == true;
                c.smtp.host = _smtpHost.Text.Trim();
                // A blank or invalid port falls back to 587.
                c.smtp.port = ParseInt(_smtpPort.Text, 587);
                c.smtp.to = _smtpTo.Text.Trim(); c.smtp.user = _smtpUser.Text.Trim();
                c.smtp.password = _smtpPass.Password;
                c.smtp.from = _smtpFrom.Text.Trim();
                c.stale_seconds = ParseInt(_stale.Text, 3); c.stale_hold_seconds = ParseInt(_staleHold.Text, 5);
                c.missing_hold_seconds = ParseInt(_missingHold.Text, 10); c.repeat_minutes = ParseInt(_repeat.Text, 10);
                c.daily_summary_time = _daily.Text.Trim();
                c.notify_position_change = _notifyPos.IsChecked == true;
                c.notify_info = _notifyInfo.IsChecked == true;
                c.notify_abnormal = _notifyAbnormal.IsChecked == true;
                c.mail_notify_position_change = _mailNotifyPos.IsChecked == true;
                c.mail_notify_abnormal = _mailNotifyAbnormal.IsChecked == true;
                // The silent option is checked first, then sound; when neither is checked the
                // value saved is "off".
                c.tray_notify = _traySilent.IsChecked == true ? "silent"
                              : (_traySound.IsChecked == true ? "sound" : "off");
                c.notify_mt_window = _notifyMtWin.IsChecked == true;
                c.mt_window_notify_minutes = ParseInt(_mtWinMinutes.Text, 60);
                c.notify_slave_wait = _notifySlaveWait.IsChecked == true;
                c.notify_slave_skip = _notifySlaveSkip.IsChecked == true;
                c.notify_slave_hours = _notifySlaveHours.IsChecked == true;
                c.auto_minimize_mt = _autoMinMt.IsChecked == true;
                c.auto_minimize_mt_minutes = ParseInt(_autoMinMtMinutes.Text, 30);
                c.auto_minimize_self = _autoMinSelf.IsChecked == true;
                c.auto_minimize_self_minutes = ParseInt(_autoMinSelfMinutes.Text, 10);
                c.notify_pc_cpu = _notifyPcCpu.IsChecked == true;
                c.pc_cpu_pct = ParseInt(_pcCpuPct.Text, 90);
                c.pc_cpu_minutes = ParseInt(_pcCpuMinutes.Text, 5);
                c.notify_pc_mem = _notifyPcMem.IsChecked == true;
                c.pc_mem_pct = ParseInt(_pcMemPct.Text, 90);
                c.pc_mem_minutes = ParseInt(_pcMemMinutes.Text, 5);
                _mon.SaveConfig(c);
                // Reloading shows the cleaned-up values, such as defaults and removed duplicates,
                // and its MarkDirty(false) call returns the save buttons to their normal look.
                LoadSettings();   // pull back the saved values
                return true;
            }
            catch (Exception ex) { Toast("保存に失敗: " + ex.Message); return false; }
        }
    }
}
