/*
 * Builds the Discord-notification tab and the other-settings tab out of labelled groups of boxes
 * and checks, each wrapped in a save bar. Some controls act at once through the monitor instead of
 * waiting for a save: the ON/OFF toggle, the test send (which saves first) and the three clear
 * buttons, which then refill the account boxes. The threshold boxes are created only when
 * BuildThresholds runs with mirror false, inside BuildOtherSettingsTab. BuildDiscordSettingsTab
 * shows two-way bound copies of them, so the other-settings tab must be built first. BoxGrid
 * places new TextBoxes into the arrays passed in, which must already have their length.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace CopyTradeMonitor
{
    public partial class MainWindow : Window
    {
        // ---------- Discord通知設定 ----------
        private UIElement BuildDiscordSettingsTab()
        {
            var sp = SettingsPanel();
            sp.Children.Add(SectionTitle("Discord通知"));

            // ON/OFF works at once through the monitor (no save needed), so it is a button, not a
            // check that would mark the screen as edited.
            _discordToggleText = new TextBlock { Text = "ON", Foreground = Brushes.White, FontWeight = FontWeights.Bold };
            _discordTogglePill = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(10, 1, 10, 1), Margin = new Thickness(8, 0, 0, 0), Child = _discordToggleText };
            var tp = new StackPanel { Orientation = Orientation.Horizontal };
            tp.Children.Add(new TextBlock { Text = "Discord への通知", VerticalAlignment = VerticalAlignment.Center });
            tp.Children.Add(_discordTogglePill);
            _discordToggle = new Button
            {
                Content = tp, Padding = new Thickness(12, 5, 12, 5), HorizontalAlignment = HorizontalAlignment.Left,
                Background = Brushes.White, BorderBrush = Br("#D1D5DB"), Cursor = Cursors.Hand
            };
            _discordToggle.Click += (s, e) =>
            {
                // Flips the flag that is currently in the config through the monitor, then redraws
                // the pill and the rest of the window.
                _mon.SetDiscordEnabled(!_mon.Config.discord_enabled);
                ShowDiscordToggle();
                Refresh();
            };
            _discordToggleHint = Hint("");
            var toggle = new StackPanel();
            toggle.Children.Add(_discordToggle);
            toggle.Children.Add(_discordToggleHint);
            sp.Children.Add(Group("通知の ON / OFF", toggle));

            var dest = new StackPanel();
            _discord = Tb();
            dest.Children.Add(Field("Webhook URL", _discord));
            dest.Children.Add(Hint("Discord のチャンネルの設定 →「連携サービス」→「ウェブフック」で作った URL を貼り付けます。"));
            var test = Btn("Discord にテスト送信", false);
            // The settings are saved first so the test uses the URL on screen. If the save
            // fails, no test is sent. The result shows at the top of the window.
            test.Click += (s, e) => { if (SaveSettings()) { _lastTest = _mon.TestNotify("discord"); ShowTestResult(); Toast("テスト送信しました（結果は画面の上に出ます）"); } };
            dest.Children.Add(test);
            sp.Children.Add(Group("送り先", dest));

            var how = new StackPanel();
            _discordInterval = Tb();
            // The two empty Grids fill the remaining columns, so the single field keeps the width
            // of one column.
            how.Children.Add(Cols(Field("送る間隔（秒）", _discordInterval), new Grid(), new Grid()));
            how.Children.Add(Hint("続けて送るときに、この秒数をあけます（0.2〜600）。Discord に送りすぎて断られるのを防ぎます。"));
            _discordBatch = Check("続けて起きた情報の通知は、1つにまとめて送る");
            how.Children.Add(_discordBatch);
            how.Children.Add(Hint("異常の通知はまとめずに、すぐ送ります。"));
            sp.Children.Add(Group("送り方", how));

            var what = new StackPanel();
            _notifyAbnormal = new CheckBox { Content = "異常" };
            what.Children.Add(_notifyAbnormal);
            what.Children.Add(Hint("MT4/5 や EA が止まった・コピーが遅れている・注文エラーなど、異常や注意が起きたときと、元に戻ったときに知らせます。監視ツールの開始・停止も知らせます。"));
            _notifyPos = Check("ポジションの取得");
            what.Children.Add(_notifyPos);
            what.Children.Add(Hint("マスターとスレーブのエントリー（新規）と決済を知らせます。"));
            _notifySlaveWait = Check("スレーブの有利価格待ち");
            what.Children.Add(_notifySlaveWait);
            _notifySlaveSkip = Check("スレーブの見送り（フィルター・証拠金・銘柄なしなど）");
            what.Children.Add(_notifySlaveSkip);
            _notifySlaveHours = Check("スレーブの稼働時間外（タイムフィルター）");
            what.Children.Add(_notifySlaveHours);
            _notifyInfo = Check("情報");
            what.Children.Add(_notifyInfo);
            what.Children.Add(Hint("MT4/5 の画面・PC の負荷の通知は「その他の設定」タブで選びます。"));
            sp.Children.Add(Group("通知の内容", what));

            sp.Children.Add(Group("監視する口座", BuildAccountBoxes()));
            // With mirror true, these boxes are bound copies of those on the other-settings tab,
            // so a value typed on either tab is the one that gets saved.
            sp.Children.Add(Fold("異常判定のしきい値（通常変更不要）", BuildThresholds(true)));
            return WithSaveBar(sp);
        }

        // The master and slave account boxes, the auto-find checks and the clear buttons.
        private UIElement BuildAccountBoxes()
        {
            var sp = new StackPanel();
            _autoFind = new CheckBox { Content = "動いているマスターEAを自動で見つけて追加する" };
            sp.Children.Add(_autoFind);
            sp.Children.Add(Field("マスター口座（口座番号）", BoxGrid(_accountBoxes)));
            var clearMasters = Btn("マスター口座の登録をクリア", false);
            // The registration is cleared through the monitor right away, and the boxes are
            // refilled to show what is left registered.
            clearMasters.Click += (s, e) => { _mon.ClearRegistered(true); ReloadAccountBoxes(); };

            _autoFindSlaves = Check("動いているスレーブEAを自動で見つけて追加する");
            var slaves = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            slaves.Children.Add(_autoFindSlaves);
            slaves.Children.Add(Field("スレーブ口座（「口座番号」か「口座番号_マジック番号」）", BoxGrid(_slaveBoxes)));
            var clearSlaves = Btn("スレーブ口座の登録をクリア", false);
            clearSlaves.Click += (s, e) => { _mon.ClearRegistered(false); ReloadAccountBoxes(); };
            var clearAll = Btn("すべての口座の登録をクリア", false);
            clearAll.Click += (s, e) => { _mon.ClearRegisteredAll(); ReloadAccountBoxes(); };

            var buttons = new WrapPanel();
            buttons.Children.Add(clearMasters);
            buttons.Children.Add(clearSlaves);
            buttons.Children.Add(clearAll);
            sp.Children.Add(slaves);
            sp.Children.Add(buttons);
            sp.Children.Add(Hint("クリアしても、動いているマスター・スレーブは数秒で自動的に見つけて登録し直します。止まっている口座だけが登録から外れます。クリアはすぐ効きます（「設定を保存」は要りません）。"));
            return sp;
        }

        private static UIElement BoxGrid(TextBox[] boxes)
        {
            // Five boxes a line.
            var g = new UniformGrid { Columns = 5 };
            // A fresh TextBox is created for each slot of the array, replacing what was there, so
            // the array length sets the number of boxes. For example, 10 boxes fill two rows of
            // five.
            for (int i = 0; i < boxes.Length; i++)
            {
                boxes[i] = Tb();
                boxes[i].Margin = new Thickness(0, 0, 6, 6);
                g.Children.Add(boxes[i]);
            }
            return g;
        }

        // After a clear, the boxes show the registered accounts again. Only the boxes are
        // refilled; the rest of an unsaved edit stays as it is.
        private void ReloadAccountBoxes()
        {
            // The flag is raised while the boxes are refilled and then restored to its earlier
            // value rather than cleared, so a refill that happens during a settings load does not
            // end that load early.
            bool was = _loadingSettings;
            _loadingSettings = true;
            try { LoadAccountBoxes(); }
            finally { _loadingSettings = was; }
            // Redraws the window after the boxes change.
            Refresh();
        }

        // ---------- その他の設定 ----------
        private UIElement BuildOtherSettingsTab()
        {
            var sp = SettingsPanel();
            sp.Children.Add(SectionTitle("その他の設定"));

            var tray = new StackPanel();
            // The three buttons share GroupName "tray", so exactly one of them can be checked.
            _trayOff = new RadioButton { Content = "タスクトレイに出さない", GroupName = "tray" };
            _traySilent = new RadioButton { Content = "タスクトレイに出して、異常を吹き出しで知らせる（音なし）", GroupName = "tray", Margin = new Thickness(0, 6, 0, 0) };
            _traySound = new RadioButton { Content = "タスクトレイに出して、異常を吹き出しと音で知らせる", GroupName = "tray", Margin = new Thickness(0, 6, 0, 0) };
            tray.Children.Add(_trayOff);
            tray.Children.Add(_traySilent);
            tray.Children.Add(_traySound);
            tray.Children.Add(Hint("タスクトレイのアイコンの色が全体の状態（緑＝正常・黄＝注意・赤＝異常・灰＝確認中）を表します。ダブルクリックでこの画面を開きます。"));
            sp.Children.Add(Group("タスクトレイ", tray));

            var mt = new StackPanel();
            _notifyMtWin = new CheckBox { Content = "最小化されていない MT4/5 の画面を知らせる" };
            _mtWinMinutes = Tb();
            _autoMinMt = Check("MT4/5 の画面を自動で最小化する");
            _autoMinMtMinutes = Tb();
            mt.Children.Add(_notifyMtWin);
            mt.Children.Add(Cols(Field("最小化されないまま続いたら知らせる（分）", _mtWinMinutes), new Grid(), new Grid()));
            mt.Children.Add(_autoMinMt);
            mt.Children.Add(Cols(Field("最小化されないまま続いたら最小化する（分）", _autoMinMtMinutes), new Grid(), new Grid()));
            mt.Children.Add(Hint("最小化すると PC の負担（CPU・メモリ）が減ります。EA は最小化しても止まりません。いちばん手前の MT4/5 は、PC の操作が 5 分以上ないときだけ最小化します。"));
            sp.Children.Add(Group("MT4/5 の画面", mt));

            var self = new StackPanel();
            _autoMinSelf = new CheckBox { Content = "この画面を操作しないときは、自動で最小化する" };
            _autoMinSelfMinutes = Tb();
            self.Children.Add(_autoMinSelf);
            self.Children.Add(Cols(Field("操作しないまま続いたら最小化する（分）", _autoMinSelfMinutes), new Grid(), new Grid()));
            self.Children.Add(Hint("タスクトレイに出しているときは、タスクトレイにしまいます。最小化している間は一覧を作らないので、PC の負担が減ります（監視と通知は続けます）。"));
            sp.Children.Add(Group("この監視ツールの画面", self));

            var pc = new StackPanel();
            _notifyPcCpu = new CheckBox { Content = "PC の CPU 使用率が高い状態が続いたら知らせる" };
            _pcCpuPct = Tb(); _pcCpuMinutes = Tb();
            _notifyPcMem = Check("PC のメモリ使用率が高い状態が続いたら知らせる");
            _pcMemPct = Tb(); _pcMemMinutes = Tb();
            pc.Children.Add(_notifyPcCpu);
            pc.Children.Add(Cols(Field("使用率（%）", _pcCpuPct), Field("続いた時間（分）", _pcCpuMinutes), new Grid()));
            pc.Children.Add(_notifyPcMem);
            pc.Children.Add(Cols(Field("使用率（%）", _pcMemPct), Field("続いた時間（分）", _pcMemMinutes), new Grid()));
            pc.Children.Add(Hint("使用率は 50〜99%、時間は 1〜60 分で指定します。直近の平均がこの使用率以上のときに知らせ、そのとき CPU・メモリを多く使っている MT4/5 も書き添えます。"));
            sp.Children.Add(Group("PC の負荷", pc));

            sp.Children.Add(Fold("異常判定のしきい値（通常変更不要）", BuildThresholds(false)));
            return WithSaveBar(sp);
        }

        /// <summary>
        /// The thresholds that decide when a state becomes an alert. The boxes are created once
        /// (mirror false, on the other-settings tab). With mirror true the same settings are shown
        /// again on a notify tab: each box there is bound both ways to the one that SaveSettings
        /// reads, so the two always show the same value.
        /// </summary>
        private UIElement BuildThresholds(bool mirror)
        {
            // The real boxes exist only after a call with mirror false. A call with mirror true
            // made before that would pass null to Box and fail.
            if (!mirror)
            {
                _stale = Tb(); _staleHold = Tb(); _missingHold = Tb(); _repeat = Tb(); _daily = Tb();
                _slaveBehind = Tb();
                // These three are shown only: the slave's stale and missing times follow the
                // master's boxes when saved, and the loss alert is not used.
                _slaveStale = ReadOnlyTb(); _slaveMissing = ReadOnlyTb(); _slaveLoss = ReadOnlyTb();
                _slaveWarnBehind = Check("スレーブのコピー遅れを注意として知らせる");
                _slaveWarnHours = Check("スレーブの稼働時間外（タイムフィルター）を注意として表示する");
            }
            var sp = new StackPanel();
            // Every box goes through Box, so the same code lays out both the original group and
            // the mirrored copy.
            sp.Children.Add(Cols(Field("応答なしとみなす更新の遅れ（秒）", Box(_stale, mirror)),
                                 Field("応答なしが続いたら知らせる（秒）", Box(_staleHold, mirror)),
                                 Field("停止と判定するまで（秒）", Box(_missingHold, mirror))));
            sp.Children.Add(Hint("マスターとスレーブの EA が共有メモリを更新しなくなってからの秒数です。"));
            sp.Children.Add(Cols(Field("同じ異常を再び知らせるまで（分）", Box(_repeat, mirror)),
                                 Field("本日のまとめを送る時刻（HH:mm）", Box(_daily, mirror)),
                                 Field("スレーブのコピー遅れとみなす（秒）", Box(_slaveBehind, mirror))));
            sp.Children.Add(Cols(Field("スレーブの応答なし（秒）", Box(_slaveStale, mirror)),
                                 Field("スレーブの停止判定（秒）", Box(_slaveMissing, mirror)),
                                 Field("スレーブの損失アラート", Box(_slaveLoss, mirror))));
            sp.Children.Add(Hint("スレーブの応答なし・停止判定には、上のマスターと同じ値を使います（保存するとそろいます）。スレーブの損失アラートは使っていません。"));
            sp.Children.Add(Box(_slaveWarnBehind, mirror));
            sp.Children.Add(Hint("見送り・有利価格待ち・スレーブ自身のルールでの決済・監視を始める前からのポジションは数えません。"));
            sp.Children.Add(Box(_slaveWarnHours, mirror));
            return sp;
        }

        private static TextBox ReadOnlyTb()
        {
            var t = Tb();
            t.IsReadOnly = true;
            t.Background = Br("#F3F4F6");
            t.Foreground = MutedBrush;
            return t;
        }

        // The box itself, or a copy bound both ways to it (see BuildThresholds).
        private static TextBox Box(TextBox main, bool mirror)
        {
            // Without mirror, the original box itself is placed; a control can have only one
            // parent, so the copy is needed on the second tab.
            if (!mirror) return main;
            // A copy of a read-only box is read-only as well and keeps the grey look.
            var t = main.IsReadOnly ? ReadOnlyTb() : Tb();
            // PropertyChanged pushes every keystroke to the original at once, so the original that
            // SaveSettings reads is never behind the copy.
            t.SetBinding(TextBox.TextProperty, new Binding("Text") { Source = main, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            return t;
        }

        private static CheckBox Box(CheckBox main, bool mirror)
        {
            if (!mirror) return main;
            // Only string content is copied; any other kind of content leaves the copy with a null
            // label.
            var c = new CheckBox { Content = main.Content as string, Margin = main.Margin };
            // Two-way binding keeps both checks in step whichever one is clicked.
            c.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Source = main, Mode = BindingMode.TwoWay });
            return c;
        }
    }
}
