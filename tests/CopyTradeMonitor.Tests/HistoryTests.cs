/*
 * Tests TradeHistory, which takes one sample of each master and slave per Update call and turns
 * them into TradeRecord rows kept in monthly trades_*.jsonl files. M and S build samples from
 * status text in the shared-memory layouts. Run shrinks the history's timing thresholds to seconds
 * for the length of a test. Each test steps a simulated clock forward as t0 plus offsets, then
 * checks record kinds, times, profit attribution, reloading, CSV export and warnings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class HistoryTests
    {
        private static MasterSample M(string account, string body)
        {
            // Master text: time, account with USD, platform MT4, then the caller's position and
            // CLS records, ending in <END>.
            var text = "TIME," + Fx.Time() + "|ACC,1000,1000," + account + ",USD|PLT,MT4|" + body + "<END>";
            return new MasterSample
            {
                Account = account, State = "ok", Currency = "USD",
                PosList = ShmReader.ParsePositions(text), Closes = ShmReader.ParseCloses(text, "CLS")
            };
        }

        // The slave EA's status text in the layout SlaveInfo.Parse reads; held = -1 counts the POS records.
        private static SlaveSample S(string login, string magic, string master, double realized, string body, DateTime at, int held = -1)
        {
            // By default CNT's held count equals the number of POS records, so the list looks
            // complete; a test can pass a larger count.
            if (held < 0) held = body.Split('|').Count(p => p.StartsWith("POS,"));
            // SLV names the master the slave follows. PNL opens with the realized profit, written
            // in the invariant culture so the decimal point is never a comma.
            var text = "TIME," + Fx.Time() + "|PLT,MT5|ACC,1000,1000," + login + ",USD,0|SLV," + login + "," + magic + ",6.40,"
                + master + ",1,0,稼働中,0|CNT,0,0,0,0," + held + ",0|PNL," + realized.ToString(CultureInfo.InvariantCulture)
                + ",0,0,0|" + body + "<END>";
            // The name is the discovery prefix plus login_magic, and at stamps the parsed status
            // with the simulated time.
            return new SlaveSample { Name = ShmDiscovery.SlavePrefix + login + "_" + magic, State = "ok", Info = SlaveInfo.Parse(text, at) };
        }

        private static void Run(Action body)
        {
            // These statics are shared by the whole process, so they are saved and restored in
            // finally for the other tests.
            var keep = new[] { TradeHistory.WarmupSec, TradeHistory.UncopiedSec, TradeHistory.GoneHoldSec, TradeHistory.SettleSec };
            // No warm-up and 1-second thresholds, so the verdicts can change between steps a
            // couple of seconds apart.
            TradeHistory.WarmupSec = 0;
            TradeHistory.UncopiedSec = 1;
            TradeHistory.GoneHoldSec = 1;
            TradeHistory.SettleSec = 1;
            try { body(); }
            finally
            {
                TradeHistory.WarmupSec = keep[0];
                TradeHistory.UncopiedSec = keep[1];
                TradeHistory.GoneHoldSec = keep[2];
                TradeHistory.SettleSec = keep[3];
            }
        }

        private static List<TradeRecord> Rows(TradeHistory h)
        {
            int v = 0;
            // Starting from version 0, this always returns the current list.
            return h.GetIfChanged(ref v);
        }

        // A copy, an uncopied master position (with the EA's skip reason) and a master
        // without slaves; the jsonl read back by a new history, and the CSV rows.
        [Fact]
        public void HistoryRecordsCopiesUncopiedAndMasterOnlyTradesAndReadsThemBack()
        {
            Run(() =>
            {
                var dir = Fx.NewDir();
                var h = new TradeHistory(dir, s => { });
                h.Load();
                var t0 = DateTime.Now;
                // Master position lines for tickets 1001 and 1002.
                const string open1 = "1001,BUY,EURUSD,0.10,1.10000,0,0,0,,0|";
                const string open2 = "1002,SELL,USDJPY,0.20,150.000,0,0,0,,0|";
                Action<int, string, string, double> step = (sec, master, slave, realized) =>
                {
                    var t = t0.AddSeconds(sec);
                    // 760002 has a position but no slave follows it, which gives a master-only
                    // record.
                    h.Update(new List<MasterSample> { M("760001", master), M("760002", "2001,BUY,GBPUSD,0.30,1.25000,0,0,0,,0|") },
                        new List<SlaveSample> { S("760101", "7", "760001", realized, slave, t) }, t);
                };
                // The slave copies 1001 as 5001 and, in an SKP line, reports skipping 1002 for
                // lack of lot size.
                var pos = "POS,5001,BUY,EURUSD,0.10,1.10020,0,1001|SKP,1002,ロット不足|";
                step(0, open1 + open2, pos, 0);
                step(2, open1 + open2, pos, 0);
                // At 3 s the master closes 1001 with profit 10 and the slave closes 5001 at
                // 1.10120; realized profit moves from 0 to 12.
                var cls = "CLS,1001,BUY,EURUSD,0.10,1.10000,1.10100," + Fx.Time() + ",0,10,0,0|";
                var scl = "SCL,5001,BUY,EURUSD,0.10,1.10020,1.10120," + Fx.Time() + ",1001,12.5,0,-0.5,master|";
                step(3, open2 + cls, scl, 12);
                step(5, open2 + cls, scl, 12);

                int v = 0;
                var rows = h.GetIfChanged(ref v);
                // v now holds the current version, so a second call returns null until something
                // changes.
                Assert.Null(h.GetIfChanged(ref v));
                Assert.Equal(3, rows.Count);
                var copy = rows.Single(r => r.Kind == "copy");
                Assert.False(copy.IsOpen);
                Assert.True(copy.MasterClosed);
                Assert.Equal("1001|5001|760101_7", copy.MTicket + "|" + copy.STicket + "|" + copy.SlaveKey);
                // Times come from each Update's time, not from the Fx.Time stamps inside the
                // lines: the open is at step 0 and both closes at step 3.
                Assert.Equal(TradeRecord.T(t0), copy.SOpenAt);
                Assert.Equal(TradeRecord.T(t0.AddSeconds(3)), copy.SCloseAt);
                Assert.Equal(TradeRecord.T(t0.AddSeconds(3)), copy.MCloseAt);
                Assert.Equal(1.101, copy.MClosePrice, 9);
                Assert.Equal(1.1012, copy.SClosePrice, 9);
                Assert.Equal(10, copy.MProfit);
                // The SCL fields 12.5, 0 and -0.5 sum to 12, and the close line marks the profit
                // as exact.
                Assert.Equal(12, copy.Profit);
                Assert.True(copy.ProfitExact);
                var unc = rows.Single(r => r.Kind == "uncopied");
                Assert.Equal("1002|760101|True", unc.MTicket + "|" + unc.SLogin + "|" + unc.IsOpen);
                Assert.Contains("見送り：ロット不足", unc.Note);
                var mo = rows.Single(r => r.Kind == "master");
                Assert.Equal("760002|2001|GBPUSD", mo.MAccount + "|" + mo.MTicket + "|" + mo.MSymbol);
                Assert.Contains("稼働状況を送るスレーブが見つからない", mo.Note);

                // The file holds more lines than the three records, yet reloading gives the same
                // records.
                Assert.True(File.ReadAllLines(Directory.GetFiles(dir, "trades_*.jsonl").Single()).Length > 3);
                var again = new TradeHistory(dir, s => { });
                again.Load();
                var back = Rows(again);
                var ser = new JavaScriptSerializer();
                // The serialized records are sorted by Id, so the comparison does not depend on
                // their order.
                Func<List<TradeRecord>, string> sig = l => string.Join("\n", l.OrderBy(r => r.Id, StringComparer.Ordinal).Select(r => ser.Serialize(r)));
                Assert.Equal(sig(rows), sig(back));

                var csv = Path.Combine(dir, "history.csv");
                TradeHistory.ExportCsv(back, csv, null);
                var lines = File.ReadAllLines(csv);
                // A header plus the three records.
                Assert.Equal(4, lines.Length);
                var c = lines.Single(l => l.StartsWith("コピー,決済済み,")).Split(',');
                // From column 23: -2 and 2 are the PriceDiff results over the 0.0001 pip (1.10020
                // against 1.10000 on a buy open, 1.10120 against 1.10100 on the close). Next come
                // master 10 USD, slave 12 USD and the exact-profit label.
                Assert.Equal(new[] { "-2", "2", "10", "USD", "12", "USD", "決済明細" }, c.Skip(23).Take(7).ToArray());
                Assert.Single(lines, l => l.StartsWith("未コピー,保有中,"));
                Assert.Single(lines, l => l.StartsWith("スレーブなし,保有中,"));
            });
        }

        // A partial close and a batch of closes take their profit from the realized-profit
        // difference, leaving out what a close line with money already gave.
        [Fact]
        public void SlaveProfitComesFromCloseMoneyOrTheRealizedDifference()
        {
            Run(() =>
            {
                var h = new TradeHistory(Fx.NewDir(), s => { });
                var t0 = DateTime.Now;
                Action<int, string, double> step = (sec, body, realized) =>
                {
                    var t = t0.AddSeconds(sec);
                    h.Update(new List<MasterSample>(), new List<SlaveSample> { S("761101", "3", "761001", realized, body, t) }, t);
                };
                // 7001 drops from 0.30 to 0.10 lots at 1 s, a partial close, while realized profit
                // moves from 0 to 5.
                const string a3 = "POS,7001,BUY,EURUSD,0.30,1.1,0,0|", a1 = "POS,7001,BUY,EURUSD,0.10,1.1,0,0|";
                const string bcd = "POS,7002,BUY,EURUSD,0.10,1.1,0,0|POS,7003,SELL,EURUSD,0.10,1.1,0,0|POS,7004,BUY,EURUSD,0.10,1.1,0,0|";
                step(0, a3 + bcd, 0);
                step(1, a1 + bcd, 5);
                step(2, a1 + bcd, 5);
                // At 3 s, 7002 and 7003 vanish without close lines and 7004 closes with 3.
                // Realized goes from 5 to 28, so 28 - 5 - 3 = 20 belongs to the two unlisted
                // closes.
                var scl = "SCL,7004,BUY,EURUSD,0.10,1.1,1.1003," + Fx.Time() + ",0,3,0,0,manual|";
                step(3, a1 + scl, 28);
                step(4, a1 + scl, 28);

                var rows = Rows(h);
                Func<string, TradeRecord> r = t => rows.Single(x => x.STicket == t);
                var a = r("7001");
                Assert.True(a.IsOpen);
                Assert.Equal(0.1, a.SLots);
                Assert.Contains("一部決済あり", a.Note);
                // The 5 comes from the realized difference, so it is not exact.
                Assert.Equal(5, a.Profit);
                Assert.False(a.ProfitExact);
                Assert.Equal(3, r("7004").Profit);
                Assert.True(r("7004").ProfitExact);
                var group = new[] { r("7002"), r("7003") };
                Assert.All(group, x => Assert.False(x.IsOpen));
                // One of the pair holds the 20 with ProfitGroup 2; the other has no profit and is
                // marked as counted in that total.
                Assert.Single(group, x => x.Profit == 20 && x.ProfitGroup == 2 && !x.ProfitInGroup);
                Assert.Single(group, x => x.ProfitInGroup && !x.Profit.HasValue);
            });
        }

        // A copy that comes after the uncopied verdict takes over that record; a slave listing fewer
        // positions than it holds is not tracked (no false closes) and the history says why.
        [Fact]
        public void LateCopyTakesOverTheUncopiedRecordAndIncompleteListsAreNotTracked()
        {
            Run(() =>
            {
                var h = new TradeHistory(Fx.NewDir(), s => { });
                var t0 = DateTime.Now;
                Action<int, string, int> step = (sec, body, held) =>
                {
                    var t = t0.AddSeconds(sec);
                    h.Update(new List<MasterSample> { M("762001", "3001,BUY,EURUSD,0.10,1.10000,0,0,0,,0|") },
                        new List<SlaveSample> { S("762101", "5", "762001", 0, body, t, held) }, t);
                };
                // No POS lines, so after the 1-second threshold master 3001 gets an uncopied
                // record.
                step(0, "", -1);
                step(2, "", -1);
                var unc = Rows(h).Single();
                Assert.Equal("uncopied", unc.Kind);

                const string copied = "POS,8001,BUY,EURUSD,0.10,1.10010,1,3001|";
                // The copy arrives at 3 s; the same record (same Id) becomes a copy with a note.
                step(3, copied, -1);
                var rec = Rows(h).Single();
                Assert.Equal(unc.Id, rec.Id);
                Assert.Equal("copy", rec.Kind);
                Assert.Equal("8001", rec.STicket);
                Assert.Contains("未コピーと判定した後にコピーされた", rec.Note);

                // held is 2 but only one POS is listed; the incomplete list is not tracked, so a
                // warning is raised and nothing is taken as closed.
                step(4, "POS,8002,BUY,EURUSD,0.10,1.1,1,0|", 2);
                step(6, "POS,8002,BUY,EURUSD,0.10,1.1,1,0|", 2);
                Assert.Contains("ポジションが 1 件を超えているため", h.Warnings.Single());
                var now = Rows(h);
                Assert.True(now.Single().IsOpen);
            });
        }
    }
}
