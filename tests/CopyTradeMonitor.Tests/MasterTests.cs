/*
 * Drives one master's shared memory through fresh, stale, dead, recovered and gone, checking the
 * snapshot's State and Overall, the shm- events and the Discord post for the missing master. Text
 * builds a master record with the given TIME, a 10000.5 balance and the EMPTY marker for no
 * positions. Each wait that needs a fresh record rewrites it on every check.
 */
using System;
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class MasterTests
    {
        private static string Text(long time)
        {
            return "TIME," + time + "|ACC,10000.5,10000.5,700001,JPY|PLT,MT5|EMPTY|<END>";
        }

        // Master health, as the window runs it: fresh -> stale -> dead -> recovered -> gone,
        // the missing alert reaching Discord.
        [Fact]
        public void MasterHealthFollowsTheMemoryAndReachesDiscord()
        {
            using (var hook = new DiscordHook())
            {
                // A 0.2-second minimum interval lets the missing alert reach the hook within the
                // wait.
                Fx.Config(c => { c.accounts.Add("700001"); c.discord_webhook = hook.Url; c.discord_min_interval_seconds = 0.2; });
                var mon = new Monitor();
                var shm = new Shm("MT_Sync_700001");
                try
                {
                    mon.Start();
                    Func<string> state = () => mon.GetSnapshot().Shm[0].State;
                    Assert.True(Fx.WaitFor(() => { shm.Write(Text(Fx.Time())); return state() == "ok"; }));
                    Assert.Equal("ok", mon.GetSnapshot().Overall);
                    Assert.Equal(10000.5, mon.GetSnapshot().Shm[0].Balance);

                    shm.Write(Text(Fx.Time(10)));
                    Assert.True(Fx.WaitFor(() => state() == "stale"));
                    Assert.Equal(Level.Warn, Fx.Event(mon, "shm-stale-700001").Level);
                    Assert.Equal("warn", mon.GetSnapshot().Overall);

                    // A TIME of 0 must read as dead, which turns Overall critical.
                    shm.Write(Text(0));
                    Assert.True(Fx.WaitFor(() => state() == "dead"));
                    Assert.Equal("critical", mon.GetSnapshot().Overall);

                    // Fresh records are rewritten on every check until the recover event appears,
                    // which brings Overall back to ok.
                    Assert.True(Fx.WaitFor(() => { shm.Write(Text(Fx.Time())); return Fx.Event(mon, "shm-recover-700001") != null; }));
                    Assert.Equal("ok", mon.GetSnapshot().Overall);

                    // The EA's process is gone: its last time freezes and the memory disappears.
                    shm.Write(Text(Fx.Time(100)));
                    // The write just before leaves a frozen last time; once the memory is gone the
                    // state must still end as missing, not stale or dead.
                    shm.Dispose();
                    Assert.True(Fx.WaitFor(() => state() == "missing"));
                    Assert.Equal(Level.Critical, Fx.Event(mon, "shm-missing-700001").Level);
                    Assert.Equal("critical", mon.GetSnapshot().Overall);
                    // The Discord post carries the title マスター停止 with the account number.
                    Assert.True(Fx.WaitFor(() => hook.Contents.Exists(p => p.Contains("マスター停止（口座 700001）"))));
                }
                finally
                {
                    mon.Stop();
                    shm.Dispose();
                }
            }
        }
    }
}
