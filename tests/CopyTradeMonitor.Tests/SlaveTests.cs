/*
 * Tests the slave side of the Monitor: it reads a master's named memory (MT_Sync_<account>) and
 * slave status memories (CopyTradeState_<login>_<magic>). Shm writes these as the EA would, and
 * the Monitor turns them into SlaveView entries and events. Master and Slave build the
 * pipe-separated record text that the memory holds. The tests rewrite the memories on each poll so
 * their TIME stays current. SlaveTarget.Matches and SlaveState are also tested directly, without
 * the Monitor.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class SlaveTests
    {
        /// <summary>
        /// Records are joined by '|' and closed by &lt;END&gt;; TIME is always now, so the master
        /// never looks stale.
        /// </summary>
        private static string Master(string records)
        {
            return "TIME," + Fx.Time() + "|ACC,10000,10000,700201,JPY|PLT,MT5|" + records + "|<END>";
        }

        /// <summary>
        /// SLV carries login 800201, magic 11, master account 700201 and the state code; CNT's
        /// first value is the open count (3) and slavePos its fifth; the two PNL values add up to
        /// 100.
        /// </summary>
        private static string Slave(long time, int code, string records, int slavePos = 1)
        {
            return "TIME," + time + "|PLT,MT5|ACC,5000,5100,800201,JPY,1|SLV,800201,11,6.40,700201,1," + code + ",,0"
                   + "|CNT,3,2,1,0," + slavePos + ",1|PNL,120,-20,0,0|" + records + "<END>";
        }

        /// <summary>
        /// Matches the key exactly, unlike Fx.Event, which matches by prefix.
        /// </summary>
        private static int Count(Monitor mon, string key)
        {
            return mon.GetSnapshot().Events.FindAll(e => e.Key == key).Count;
        }

        // The slave's status memory becomes its view; a state code, a master ticket left
        // uncopied, a frozen memory and the deinit mark become events.
        [Fact]
        public void SlaveStatusFollowsTheMemory()
        {
            Fx.Config(c => { c.accounts.Add("700201"); c.slave_accounts.Add("800201_11"); c.slave_behind_seconds = 1; });
            var mon = new Monitor();
            var master = new Shm("MT_Sync_700201");
            var slave = new Shm("CopyTradeState_800201_11");
            string m = "5001,BUY,EURUSD,0.10,1.08500,0,0,0,,30";
            string s = "POS,9001,BUY,EURUSD,0.1,1.0851,29,5001|";
            int code = 0;
            long time = 0;
            Func<SlaveView> view = () => mon.GetSnapshot().Slaves.Find(v => v.Name == "800201_11");
            // Returns true so it can sit inside WaitFor conditions joined with &&, rewriting both
            // memories on every poll; a time of 0 means now.
            Func<bool> write = () =>
            {
                master.Write(Master(m));
                slave.Write(Slave(time == 0 ? Fx.Time() : time, code, s));
                return true;
            };
            try
            {
                mon.Start();
                // Shm[0] is the master memory; both it and the slave must report ok before the
                // checks below.
                Assert.True(Fx.WaitFor(() => write() && mon.GetSnapshot().Shm[0].State == "ok" && view()?.State == "ok"));
                var v = view();
                Assert.Equal("ok", v.Level);
                Assert.Equal("正常", v.StateJp);
                Assert.Equal("800201", v.Info.Login);
                Assert.Equal("11", v.Info.Magic);
                Assert.Equal("700201", v.Info.MasterAccount);
                Assert.Equal(3, v.Info.CntOpen);
                Assert.Equal(100, v.Info.Realized + v.Info.Floating);
                // The last field of a POS record is the master ticket it copies.
                Assert.Equal("5001", v.Info.Positions[0].MasterTicket);
                // The slave must be looked at once beside an "ok" master before the master opens more.
                var seen = v.LastSeen;
                Assert.True(Fx.WaitFor(() => write() && view().LastSeen != seen));

                m += "|5002,SELL,USDJPY,0.20,150.25,0,0,0,,5";
                Assert.True(Fx.WaitFor(() => write() && Fx.Event(mon, "slave-behind-800201_11") != null));
                var behind = Fx.Event(mon, "slave-behind-800201_11");
                Assert.Equal(Level.Warn, behind.Level);
                Assert.Contains("マスター #5002：未コピー", behind.Text);
                Assert.DoesNotContain("#5001", behind.Text);
                Assert.Equal("コピー遅れ", view().StateJp);
                Assert.Equal("warn", view().Level);

                s += "POS,9002,SELL,USDJPY,0.2,150.24,2,5002|";
                // Count == 1 checks that recovery is reported once, not on every poll.
                Assert.True(Fx.WaitFor(() => write() && Count(mon, "slave-recover-800201_11") == 1));
                Assert.Equal("ok", view().Level);

                code = 3;
                Assert.True(Fx.WaitFor(() => write() && Fx.Event(mon, "slave-state-800201_11-3") != null));
                Assert.Equal(Level.Critical, Fx.Event(mon, "slave-state-800201_11-3").Level);
                Assert.Equal("critical", view().Level);
                Assert.Equal("自動売買がオフ", view().StateJp);
                Assert.Equal("critical", mon.GetSnapshot().Overall);

                // A TIME 10 seconds old, past stale_hold_seconds of 1, makes the view stale.
                time = Fx.Time(10);
                Assert.True(Fx.WaitFor(() => write() && view().State == "stale"));
                Assert.Equal(Level.Warn, Fx.Event(mon, "slave-stale-800201_11").Level);
                Assert.Equal("応答なし", view().StateJp);

                time = 0;
                // A bare TIME of 0 is the deinit mark; WaitFor no longer calls write, so nothing
                // overwrites it.
                slave.Write("TIME,0|<END>");
                Assert.True(Fx.WaitFor(() => view().State == "deinit"));
                Assert.Equal(Level.Warn, Fx.Event(mon, "slave-deinit-800201_11").Level);
                Assert.Equal("EA停止", view().StateJp);
                // The stop write holds only the mark: the slave keeps its login and magic.
                Assert.True(view().Info.Deinit);
                Assert.Equal("800201", view().Info.Login);
                Assert.Equal("11", view().Info.Magic);
            }
            finally
            {
                // The Monitor stops before the memories it reads are disposed.
                mon.Stop();
                master.Dispose();
                slave.Dispose();
            }
        }

        // A registered slave with no memory is first looked for, then missing (Critical);
        // once its memory appears it is running again.
        [Fact]
        public void RegisteredSlaveGoesMissingAndComesBack()
        {
            Fx.Config(c => c.slave_accounts.Add("800301_12"));
            var mon = new Monitor();
            Shm shm = null;
            Func<SlaveView> view = () => mon.GetSnapshot().Slaves.Find(v => v.Name == "800301_12");
            try
            {
                mon.Start();
                // Right after Start, a registered slave with no memory is waiting, at level
                // unknown.
                Assert.Equal("waiting", view().State);
                Assert.Equal("unknown", view().Level);
                Assert.Equal("探しています", view().StateJp);

                Assert.True(Fx.WaitFor(() => view().State == "missing"));
                var missing = Fx.Event(mon, "slave-missing-800301_12");
                Assert.Equal(Level.Critical, missing.Level);
                Assert.Contains("口座 800301 magic 12", missing.Title);
                Assert.Equal("critical", view().Level);
                Assert.Equal("スレーブ停止", view().StateJp);
                Assert.Equal("critical", mon.GetSnapshot().Overall);

                shm = new Shm("CopyTradeState_800301_12");
                Assert.True(Fx.WaitFor(() =>
                {
                    // The text is rewritten on each poll so that its TIME stays fresh until the
                    // view turns ok.
                    shm.Write("TIME," + Fx.Time() + "|PLT,MT4|SLV,800301,12,6.40,700301,1,0,,0|CNT,0,0,0,0,0,0|<END>");
                    return view().State == "ok" && Fx.Event(mon, "slave-back-800301_12") != null;
                }));
                Assert.Equal(Level.Ok, Fx.Event(mon, "slave-back-800301_12").Level);
                // The new memory is matched to the registered entry rather than added as a second
                // slave.
                Assert.Single(mon.GetSnapshot().Slaves);
                Assert.Equal("ok", view().State);
            }
            finally
            {
                mon.Stop();
                shm?.Dispose();
            }
        }

        [Theory]
        [InlineData("800_1", "CopyTradeState_800_1", true)]
        [InlineData("800_1", "CopyTradeState_800_12", false)]
        [InlineData("800", "CopyTradeState_800_5", true)]
        [InlineData("800", "CopyTradeState_8001_5", false)]
        [InlineData("800", "CopyTradeState_800", false)]
        public void TargetEntryMatchesItsStatusNames(string entry, string shmName, bool match)
        {
            // An entry with a magic must match login_magic exactly; a login alone matches any
            // magic of that login, but the name still needs a magic part, so "CopyTradeState_800"
            // fails.
            Assert.Equal(match, SlaveTarget.Matches(entry, shmName));
        }

        // The behind check leaves out what differed at the first look, skips, price waits and
        // closes by the slave's own rules; a manual close and a copy of a closed master ticket count.
        [Fact]
        public void BehindLeavesOutWhatTheSlaveMeantToLeave()
        {
            // BehindSeconds of 0 lets an uncopied ticket count as behind at once.
            var st = new SlaveState("CopyTradeState_800401_13") { BehindSeconds = 0 };
            Func<int, string, string> text = (n, r) =>
                "TIME," + Fx.Time() + "|PLT,MT5|SLV,800401,13,6.39,700401,1,0,,0|CNT,0,0,0,0," + n + ",7|" + r + "<END>";
            const string pos = "POS,9101,BUY,EURUSD,0.1,1.1,30,5101|";
            st.MasterOpen = new HashSet<string> { "5100", "5101" };
            // At this first look, 5101 is copied and 5100 is not; 5100 gets no event and stays out
            // of the later text.
            Assert.Empty(st.Sample(text(1, pos)));

            st.MasterOpen = new HashSet<string> { "5100", "5101", "5102", "5103", "5104", "5105", "5106" };
            // 5102 is skipped, 5103 waits for price, 5104 closed on the slave's SL, 5105 closed
            // manually, 5106 has no record, and slave 9107 copies 5107, which the master no longer
            // has open.
            var later = text(2, pos + "POS,9107,SELL,EURUSD,0.1,1.1,5,5107|SKP,5102,証拠金不足|WAIT,5103|"
                             + "SCL,9104,BUY,EURUSD,0.1,1.1,1.2,1,5104,5,0,0,sl|SCL,9105,BUY,EURUSD,0.1,1.1,1.0,1,5105,-5,0,0,manual|");
            st.Sample(later);
            // The event is taken from the second sample of the same text.
            var ev = st.Sample(later).Find(e => e.Key == "slave-behind-800401_13");

            Assert.NotNull(ev);
            Assert.Contains("マスター #5105：スレーブ側で先に決済（手動決済）", ev.Text);
            Assert.Contains("マスター #5106：未コピー", ev.Text);
            Assert.Contains("スレーブ #9107：マスター #5107 は決済済み", ev.Text);
            foreach (var left in new[] { "#5100", "#5101", "#5102", "#5103", "#5104" })
                Assert.DoesNotContain(left, ev.Text);
            var view = st.View();
            Assert.Equal("スレーブの SL", view.ClosedByMaster["5104"].WhyJp);
            Assert.Contains("5103", view.WaitingMaster);
        }
    }
}
