/*
 * Exercises Monitor's user actions against a config written by Fx.Config: removing single
 * registrations, clearing masters, slaves or all, acknowledging alerts, and pausing and resuming.
 * Each test starts the monitor, performs the actions, and reads the results through GetSnapshot
 * and through events looked up by id with Fx.Event. It stops the monitor in finally so the
 * background work ends even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class ActionTests
    {
        /// <summary>The registrations in Monitor.Config, in config.json and as targets in the snapshot.</summary>
        private static void Registered(Monitor mon, string[] masters, string[] slaves)
        {
            // Lists are compared element by element, so the order of the registrations matters as
            // well as their content.
            Assert.Equal(masters, mon.Config.accounts);
            Assert.Equal(slaves, mon.Config.slave_accounts);
            // Reloading from disk shows that the action was saved, not only applied in memory.
            var saved = AppConfig.Load();
            Assert.Equal(masters, saved.accounts);
            Assert.Equal(slaves, saved.slave_accounts);
            // The monitored targets in the snapshot must follow the config lists in the same
            // order.
            var snap = mon.GetSnapshot();
            Assert.Equal(masters, snap.Shm.ConvertAll(v => v.Account));
            Assert.Equal(slaves, snap.Slaves.ConvertAll(v => v.Name));
        }

        // Removing one account and clearing the registrations change the config, the
        // targets and the events.
        [Fact]
        public void RemovingAndClearingRegistrations()
        {
            Fx.Config(c =>
            {
                c.accounts.AddRange(new[] { "700601", "700602" });
                // Two of the slave entries share login 800603 with different magics, so a
                // login-only removal can be shown to take both.
                c.slave_accounts.AddRange(new[] { "800601_41", "800602_42", "800603_1", "800603_2" });
            });
            var mon = new Monitor();
            try
            {
                mon.Start();
                Registered(mon, new[] { "700601", "700602" }, new[] { "800601_41", "800602_42", "800603_1", "800603_2" });

                // An empty magic with true removes a master; the event id is "remove-" plus
                // account, "-" and magic, which is why the id ends with a dash.
                mon.RemoveRegistered("700601", "", true);
                Assert.Equal("マスター（口座 700601）を監視から外しました", Fx.Event(mon, "remove-700601-").Title);
                mon.RemoveRegistered("800601", "41", false);
                Assert.Equal("スレーブ（口座 800601 magic 41）を監視から外しました", Fx.Event(mon, "remove-800601-41").Title);
                // "-" as the magic removes every slave under the login, so 800603_1 and 800603_2
                // both go and the title names no magic.
                mon.RemoveRegistered("800603", "-", false);
                Assert.Equal("スレーブ（口座 800603）を監視から外しました", Fx.Event(mon, "remove-800603--").Title);
                Registered(mon, new[] { "700602" }, new[] { "800602_42" });

                // false clears only the slaves and leaves the masters; the event text opens by
                // saying that automatic adding is off.
                mon.ClearRegistered(false);
                Assert.Equal("スレーブ口座の登録をクリアしました", Fx.Event(mon, "clear-slaves").Title);
                Assert.StartsWith("自動追加がオフです。", Fx.Event(mon, "clear-slaves").Text);
                Registered(mon, new[] { "700602" }, new string[0]);

                mon.ClearRegistered(true);
                Assert.Equal("マスター口座の登録をクリアしました", Fx.Event(mon, "clear-masters").Title);
                Registered(mon, new string[0], new string[0]);

                // Registering again through SaveConfig on a clone gives ClearRegisteredAll
                // something to clear in both lists.
                var c2 = mon.Config.Clone();
                c2.accounts.Add("700603");
                c2.slave_accounts.Add("800604_43");
                mon.SaveConfig(c2);
                Registered(mon, new[] { "700603" }, new[] { "800604_43" });
                mon.ClearRegisteredAll();
                Assert.Equal("監視口座をクリアしました", Fx.Event(mon, "clear-accounts").Title);
                Registered(mon, new string[0], new string[0]);
            }
            finally
            {
                mon.Stop();
            }
        }

        // "確認しました" acknowledges what is shown now; it shows again when the state changes.
        [Fact]
        public void ClearAlertsAcknowledgesWhatIsShown()
        {
            // One master and one slave are registered, but neither has shared memory or status
            // yet.
            Fx.Config(c => { c.accounts.Add("700611"); c.slave_accounts.Add("800611_51"); });
            var mon = new Monitor();
            Shm shm = null;
            try
            {
                mon.Start();
                Func<SlaveView> target = () => mon.GetSnapshot().Slaves.Find(v => v.Name == "800611_51");
                // Both targets become "missing", which makes the overall state critical; WaitFor
                // polls until the detection has happened.
                Assert.True(Fx.WaitFor(() => mon.GetSnapshot().Shm[0].State == "missing" && target().State == "missing"));
                Assert.Equal("critical", mon.GetSnapshot().Overall);

                // Acknowledging marks every shown target as Acked and brings the overall state
                // down to ok, although the targets are still missing.
                mon.ClearAlerts();
                var snap = mon.GetSnapshot();
                Assert.True(snap.Shm[0].Acked);
                Assert.True(target().Acked);
                Assert.Equal("ok", snap.Overall);
                Assert.Equal(Level.Info, Fx.Event(mon, "clear").Level);

                // Creating the master's shared memory with a TIME from Fx.Time(30) moves it from
                // missing to stale; the new state is no longer acknowledged and the overall state
                // becomes warn.
                shm = new Shm("MT_Sync_700611");
                shm.Write("TIME," + Fx.Time(30) + "|ACC,1,1,700611,JPY|PLT,MT5|EMPTY|<END>");
                Assert.True(Fx.WaitFor(() => mon.GetSnapshot().Shm[0].State == "stale"));
                Assert.False(mon.GetSnapshot().Shm[0].Acked);
                Assert.Equal("warn", mon.GetSnapshot().Overall);
            }
            finally
            {
                mon.Stop();
                // Disposed after Stop; the null check covers a failure before the shared memory
                // was created.
                shm?.Dispose();
            }
        }

        // While paused nothing is detected; resuming starts over from the config.
        [Fact]
        public void PauseStopsDetectionUntilResumed()
        {
            // Only a master is registered, so the resume text reports the slave as unregistered.
            Fx.Config(c => c.accounts.Add("700621"));
            var mon = new Monitor();
            try
            {
                mon.Start();
                mon.Pause();
                Assert.Equal(Level.Info, Fx.Event(mon, "pause").Level);
                Assert.Equal("paused", mon.GetSnapshot().Overall);
                // A false result after 1500 ms of polling shows that no missing-shm event was
                // raised while paused.
                Assert.False(Fx.WaitFor(() => Fx.Event(mon, "shm-missing-700621") != null, 1500));

                // RunSince must move forward on Resume, which shows that the run starts over
                // rather than continuing.
                var pausedSince = mon.RunSince;
                mon.Resume();
                Assert.False(mon.GetSnapshot().Paused);
                Assert.True(mon.RunSince > pausedSince);
                Assert.Equal("マスター: 口座 700621　スレーブ: 未登録", Fx.Event(mon, "resume").Text);
                // After resuming, the missing master is detected as usual.
                Assert.True(Fx.WaitFor(() => Fx.Event(mon, "shm-missing-700621") != null));
            }
            finally
            {
                mon.Stop();
            }
        }
    }
}
