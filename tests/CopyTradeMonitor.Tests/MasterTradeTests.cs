/*
 * Feeds one master's shared memory with positions and CLS records and checks which mopen- and
 * mclose- events the monitor makes and what their Pos holds. Text wraps the records with a current
 * TIME and the account and platform headers. The test first lets the monitor see P1 in two ok
 * reads so 1001 counts as already open, then writes the changed text, rewriting it on every check.
 */
using System;
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class MasterTradeTests
    {
        /// <summary>
        /// The last field, 30, is read as the position's age in seconds.
        /// </summary>
        private const string P1 = "1001,BUY,EURUSD,0.10,1.08500,0,0,0,,30";

        private static string Text(string records)
        {
            return "TIME," + Fx.Time() + "|ACC,10000,10000,700101,JPY|PLT,MT5|" + records + "|<END>";
        }

        // A new master position and a CLS line become mopen-/mclose- events with Pos filled;
        // what was open at the first look, old positions and pending orders are not news.
        [Fact]
        public void MasterOpensAndClosesBecomeTradeEvents()
        {
            Fx.Config(c => { c.accounts.Add("700101"); c.nicknames["700101"] = "main"; });
            var mon = new Monitor();
            var shm = new Shm("MT_Sync_700101");
            try
            {
                mon.Start();
                Func<ShmView> view = () => mon.GetSnapshot().Shm[0];
                Assert.True(Fx.WaitFor(() => { shm.Write(Text(P1)); return view().State == "ok"; }));
                // The read after the first "ok" one primes the known positions.
                var firstOk = view().LastOk;
                // Waiting for LastOk to change ensures one more ok read after the first, the one
                // that primes the known positions with 1001.
                Assert.True(Fx.WaitFor(() => { shm.Write(Text(P1)); return view().LastOk != firstOk; }));

                var t = Fx.Time();
                // 1002 is new and young (age 5), 1003 is new but 500 seconds old, 1004 is a
                // pending BUY_LIMIT; CLS 990 carries money fields, and CLS 1001 closes 0.05 of its
                // 0.10 lots.
                var after = P1 + "|1002,SELL,USDJPY,0.20,150.250,0,0,0,,5|1003,BUY,GBPUSD,0.10,1.25,0,0,0,,500"
                            + "|1004,BUY_LIMIT,EURUSD,0.10,1.07,0,0,0,,5"
                            + "|CLS,990,BUY,EURUSD,0.10,1.08000,1.08300," + t + ",0,12.5,0,0"
                            + "|CLS,1001,BUY,EURUSD,0.05,1.08500,1.08600," + t;
                Assert.True(Fx.WaitFor(() => { shm.Write(Text(after)); return Fx.Event(mon, "mclose-700101-1001|") != null; }));
                var seen = view().LastOk;
                // One more read of the same text gives a repeated CLS the chance to make a second
                // event, which the final Single assertion rules out.
                Assert.True(Fx.WaitFor(() => { shm.Write(Text(after)); return view().LastOk != seen; }));

                var open = Fx.Event(mon, "mopen-700101-1002").Pos;
                Assert.True(open.IsMaster);
                Assert.False(open.Close);
                Assert.Equal("main", open.Who);
                Assert.Equal("SELL", open.Side);
                Assert.Equal("USDJPY", open.Symbol);
                Assert.Equal(0.2, open.Lots);
                Assert.Equal(150.25, open.Price);
                Assert.Null(Fx.Event(mon, "mopen-700101-1001"));
                Assert.Null(Fx.Event(mon, "mopen-700101-1003"));
                Assert.Null(Fx.Event(mon, "mopen-700101-1004"));

                // Close keys end in "|" because more than the ticket goes into them.
                var close = Fx.Event(mon, "mclose-700101-990|").Pos;
                Assert.True(close.Close);
                Assert.False(close.Partial);
                Assert.Equal(1.08, close.Price);
                Assert.Equal(1.083, close.ClosePrice);
                // For 990 the amount 12.5 with the two following fields at 0 nets +12.5, shown in
                // the account currency JPY.
                Assert.Equal("+12.5 JPY", close.Money);
                // Closing 0.05 of 0.10 lots marks the close of 1001 as partial.
                Assert.True(Fx.Event(mon, "mclose-700101-1001|").Pos.Partial);
                Assert.Single(mon.GetSnapshot().Events, e => e.Key.StartsWith("mclose-700101-990|"));
            }
            finally
            {
                mon.Stop();
                shm.Dispose();
            }
        }
    }
}
