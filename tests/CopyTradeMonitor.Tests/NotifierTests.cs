/*
 * Tests the Notifier's Discord delivery, filtering and result texts against a DiscordHook whose
 * Contents lists received posts and whose Refuse counts requests to turn away. Ev builds an event
 * whose detail is its title plus " の詳細"; State turns an event's Notify.Result into the number
 * ResultJp reports: 0 while waiting or retrying, 1 once sent, 2 on failure, as the last theory
 * pins down. Events go in through a Monitor or straight into a Notifier, and each test stops what
 * it started.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class NotifierTests
    {
        private static MonEvent Ev(Level lv, string key, string title)
        {
            return MonEvent.Make(lv, key, title, title + " の詳細");
        }

        private static int State(MonEvent ev)
        {
            int st;
            Notifier.ResultJp(ev.Notify.Result, out st);
            return st;
        }

        // Alerts alone, routine notices batched, a 429 retried, switching Discord off drops
        // what waits, and a test send still goes out.
        [Fact]
        public void DiscordSendsAlertsAloneBatchesRoutineRetriesAndStopsWhenSwitchedOff()
        {
            using (var hook = new DiscordHook())
            {
                // The 0.5-second interval is what keeps the two Info events queued while the Warn
                // goes out, so they leave together.
                Fx.Config(c => { c.discord_webhook = hook.Url; c.discord_min_interval_seconds = 0.5; });
                var mon = new Monitor();
                try
                {
                    var warn = Ev(Level.Warn, "shm-stale-750001", "マスター応答なし");
                    var i1 = Ev(Level.Info, "mopen-750001-1", "新規 A");
                    var i2 = Ev(Level.Info, "mopen-750001-2", "新規 B");
                    mon.AddEvent(warn, true);
                    mon.AddEvent(i1, true);
                    mon.AddEvent(i2, true);
                    Assert.True(Fx.WaitFor(() => State(i2) == 1));
                    var posts = hook.Contents;
                    // Two posts: the Warn alone, then i1 and i2 in one batch.
                    Assert.Equal(2, posts.Count);
                    // An alert post starts with the level mark and label, then the title on its
                    // own line, and its body holds a "→ " line.
                    Assert.StartsWith("🟠 【注意】マスター応答なし\n", posts[0]);
                    Assert.Contains("→ ", posts[0]);
                    Assert.Contains("新規 A", posts[1]);
                    Assert.Contains("新規 B", posts[1]);
                    Assert.EndsWith("（2 件まとめて送信）", i1.Notify.Result);

                    // One refused request, answered as a 429, must be retried: afterwards Refuse
                    // is back to 0 and the critical arrives as the third post.
                    hook.Refuse = 1;
                    var crit = Ev(Level.Critical, "shm-missing-750001", "マスター停止");
                    mon.AddEvent(crit, true);
                    Assert.True(Fx.WaitFor(() => State(crit) == 1));
                    Assert.Equal(0, hook.Refuse);
                    Assert.Equal(3, hook.Contents.Count);

                    var i3 = Ev(Level.Info, "mopen-750001-3", "新規 C");
                    mon.AddEvent(i3, true);
                    // Switching Discord off drops the queued i3 with its own result and saves
                    // discord_enabled = false, as AppConfig.Load shows.
                    mon.SetDiscordEnabled(false);
                    Assert.Equal("discord: 送らない（Discord への通知を止めたため）", i3.Notify.Result);
                    Assert.False(AppConfig.Load().discord_enabled);
                    var w2 = Ev(Level.Warn, "shm-stale-750002", "別のマスター応答なし");
                    mon.AddEvent(w2, true);
                    // An event pushed while Discord is off gets a result without the "discord: "
                    // prefix.
                    Assert.Equal("送らない（Discord への通知を止めています）", w2.Notify.Result);

                    // A test send goes out despite the off switch and makes the fourth post.
                    var test = mon.TestNotify("discord");
                    Assert.True(Fx.WaitFor(() => State(test) == 1));
                    int st;
                    Assert.Equal("送信できました。Discord に届いたか見てください", Notifier.ResultJp(test.Notify.Result, out st));
                    Assert.Equal(4, hook.Contents.Count);
                    Assert.Contains("テスト送信（Discord）", hook.Contents[3]);
                    Assert.Equal(0, mon.Notifier.PendingDiscord);
                }
                finally
                {
                    mon.Stop();
                }
            }
        }

        // Past MaxPending the oldest routine notices are dropped, and the next message says how many
        // and cuts its list with a "…ほか N 件" tail that still counts every item.
        [Fact]
        public void OverflowDropsOldestRoutineNoticesAndTheNextMessageCountsThem()
        {
            using (var hook = new DiscordHook())
            {
                var cfg = Fx.Config(c => { c.discord_webhook = hook.Url; c.discord_min_interval_seconds = 1; });
                // The Notifier is built from a config getter and a callback taking a string, here
                // ignored.
                var n = new Notifier(() => cfg, s => { });
                try
                {
                    var first = Ev(Level.Critical, "shm-missing-751001", "先頭");
                    // The critical goes out first, so the 1-second interval holds the following
                    // Info events in the queue, where they overflow.
                    Assert.True(n.Push(first));
                    Assert.True(Fx.WaitFor(() => State(first) == 1));
                    var evs = new List<MonEvent>();
                    // MaxPending + 10 pushes: the oldest ten, evs[0] to evs[9], are dropped, and
                    // evs[10] onward stay queued.
                    for (int i = 0; i < Notifier.MaxPending + 10; i++)
                    {
                        var e = Ev(Level.Info, "mopen-751001-" + i, "建玉 " + i);
                        n.Push(e);
                        evs.Add(e);
                    }
                    Assert.Equal(Notifier.MaxPending, n.PendingDiscord);
                    Assert.Equal("discord: 省略（送信待ちが多すぎるため）", evs[9].Notify.Result);
                    Assert.Equal("discord: 送信待ち", evs[10].Notify.Result);

                    Assert.True(Fx.WaitFor(() => hook.Contents.Count == 2));
                    var msg = hook.Contents[1];
                    Assert.StartsWith("※送信待ちが多すぎたため、これより前の情報 10 件は省略しました\n", msg);
                    // Discord rejects message content over 2000 characters, so the list is cut to
                    // fit.
                    Assert.True(msg.Length <= 2000);
                    var rest = Regex.Match(msg, @"…ほか (\d+) 件（明細は画面の「通知」タブ）$");
                    Assert.True(rest.Success);
                    // Items listed by name plus the N of "…ほか N 件" must add up to MaxPending, so
                    // no queued item goes uncounted.
                    Assert.Equal(Notifier.MaxPending, Regex.Matches(msg, "建玉 ").Count + int.Parse(rest.Groups[1].Value));
                    Assert.True(Fx.WaitFor(() => State(evs[evs.Count - 1]) == 1));
                }
                finally
                {
                    n.Stop();
                }
            }
        }

        // After three retries a fourth 429 is a failure (with its hint); the next success clears it.
        [Fact]
        public void RepeatedRateLimitsEndInAFailureThatTheNextSendClears()
        {
            using (var hook = new DiscordHook())
            {
                var cfg = Fx.Config(c => { c.discord_webhook = hook.Url; c.discord_min_interval_seconds = 0.2; });
                var n = new Notifier(() => cfg, s => { });
                try
                {
                    // Four refusals cover the first try and three retries, so the send ends as a
                    // 429 failure and nothing is posted.
                    hook.Refuse = 4;
                    var e = Ev(Level.Critical, "shm-missing-753001", "止まった");
                    n.Push(e);
                    Assert.True(Fx.WaitFor(() => State(e) == 2));
                    Assert.StartsWith("discord: NG: 429 ", e.Notify.Result);
                    int st;
                    Assert.EndsWith("（送りすぎて Discord に止められています。しばらく待ってからもう一度）", Notifier.ResultJp(e.Notify.Result, out st));
                    Assert.Contains("NG: 429", n.LastDiscordFail);
                    Assert.Empty(hook.Contents);

                    var next = Ev(Level.Critical, "shm-missing-753002", "次");
                    n.Push(next);
                    Assert.True(Fx.WaitFor(() => State(next) == 1));
                    // A successful send resets LastDiscordFail to "".
                    Assert.Equal("", n.LastDiscordFail);
                }
                finally
                {
                    n.Stop();
                }
            }
        }

        // Each kind of event follows its own setting; setting off means Push refuses it.
        [Theory]
        [InlineData("mopen-1", Level.Info, "notify_position_change")]
        [InlineData("sclose-1", Level.Info, "notify_position_change")]
        [InlineData("mt-window-1", Level.Info, "notify_mt_window")]
        [InlineData("slave-wait-1", Level.Info, "notify_slave_wait")]
        [InlineData("slave-skip-1", Level.Info, "notify_slave_skip")]
        [InlineData("slave-hours-1", Level.Info, "notify_slave_hours")]
        [InlineData("slave-wait-1", Level.Warn, "notify_abnormal")]
        [InlineData("pc-cpu-1", Level.Warn, "notify_pc_cpu")]
        [InlineData("pc-cpu-1", Level.Ok, "notify_pc_cpu")]
        [InlineData("pc-mem-1", Level.Warn, "notify_pc_mem")]
        [InlineData("shm-stale-1", Level.Warn, "notify_abnormal")]
        [InlineData("pause", Level.Info, "notify_abnormal")]
        [InlineData("config", Level.Info, null)]
        public void PushFollowsTheSettingOfItsKind(string key, Level lv, string setting)
        {
            var cfg = new AppConfig();
            var n = new Notifier(() => cfg, s => { });
            try
            {
                if (setting == null)
                {
                    Assert.False(n.Push(Ev(lv, key, "t")));
                    return;
                }
                // GetField finds the public field by name, so each setting must spell an AppConfig
                // field exactly; the rows show slave-wait following notify_slave_wait at Info but
                // notify_abnormal at Warn, pc-cpu at Ok still following notify_pc_cpu, and
                // "config" refused whatever the settings.
                var f = typeof(AppConfig).GetField(setting);
                f.SetValue(cfg, false);
                Assert.False(n.Push(Ev(lv, key, "t")));
                f.SetValue(cfg, true);
                Assert.True(n.Push(Ev(lv, key, "t")));
            }
            finally
            {
                n.Stop();
            }
        }

        [Fact]
        public void AlertsRepeatOnlyAfterRepeatMinutesUnlessForced()
        {
            // With repeat_minutes 10 a second alert for the same key is refused even at Critical
            // unless Push's second argument forces it; another key, an Ok for the same key and
            // repeated Info events all pass, and repeat_minutes 0 lifts the limit.
            var cfg = new AppConfig { repeat_minutes = 10 };
            var n = new Notifier(() => cfg, s => { });
            try
            {
                Assert.True(n.Push(Ev(Level.Warn, "shm-stale-752001", "a")));
                Assert.False(n.Push(Ev(Level.Warn, "shm-stale-752001", "a")));
                Assert.False(n.Push(Ev(Level.Critical, "shm-stale-752001", "a")));
                Assert.True(n.Push(Ev(Level.Warn, "shm-stale-752001", "a"), true));
                Assert.True(n.Push(Ev(Level.Warn, "shm-stale-752002", "a")));
                Assert.True(n.Push(Ev(Level.Ok, "shm-stale-752001", "a")));
                Assert.True(n.Push(Ev(Level.Info, "mopen-752001", "a")));
                Assert.True(n.Push(Ev(Level.Info, "mopen-752001", "a")));
                cfg.repeat_minutes = 0;
                Assert.True(n.Push(Ev(Level.Warn, "shm-stale-752001", "a")));
                // This config holds no webhook, so the entry's result is 通知先が未設定, which ResultJp
                // reports as a failure.
                Assert.Equal("通知先が未設定", n.Snapshot()[0].Result);
            }
            finally
            {
                n.Stop();
            }
        }

        /// <summary>
        /// Only the Discord part before " / " decides the outcome, a retry notice counts as still
        /// sending, and the hint follows the cause: 404 or an invalid URI points at the URL, 429 at
        /// sending too often, 502 at Discord, a refused connection at the network or the URL.
        /// </summary>
        [Theory]
        [InlineData("discord: OK(204)", 1, "送信できました。Discord に届いたか見てください")]
        [InlineData("discord: NG: 404 Not Found / mail: OK", 2, "送れませんでした：404 Not Found（Webhook の URL を確かめてください）")]
        [InlineData("discord: NG: 429 Too Many Requests", 2, "送れませんでした：429 Too Many Requests（送りすぎて Discord に止められています。しばらく待ってからもう一度）")]
        [InlineData("discord: NG: 502 Bad Gateway", 2, "送れませんでした：502 Bad Gateway（Discord 側の不具合かもしれません。しばらく待ってからもう一度）")]
        [InlineData("discord: NG: Invalid URI: empty", 2, "送れませんでした：Invalid URI: empty（Webhook の URL を確かめてください）")]
        [InlineData("discord: NG: Connection refused", 2, "送れませんでした：Connection refused（インターネットにつながっているか、Webhook の URL が正しいかを確かめてください）")]
        [InlineData("discord: 429 のため 0.2 秒待って再送（1 回目）", 0, "送信中…")]
        [InlineData("通知先が未設定", 2, "送れませんでした：Webhook の URL が入っていません")]
        [InlineData(null, 0, "送信中…")]
        public void ResultJpTellsTheOutcomeAndAHint(string result, int state, string text)
        {
            int st;
            Assert.Equal(text, Notifier.ResultJp(result, out st));
            Assert.Equal(state, st);
        }
    }
}
