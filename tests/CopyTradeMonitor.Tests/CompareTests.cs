/*
 * Tests LogCompare, which reads terminal journals and EA logs under a base folder and joins master
 * trades to slave copies. Each test builds its own folder tree with Log and J, and points
 * MONITOR_TERMINAL_BASE at it through Base. It then checks the joined rows, the pairs, the CSV
 * output, the pip sizes and the symbol cores. One test instead builds rows in memory to check the
 * state given to uncopied trades.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class CompareTests
    {
        private static string J(string time, string msg)
        {
            // One journal line: a "0" column, the time, the "Trades" source and the message,
            // separated by tabs and ending in CRLF.
            return "0\t" + time + "\tTrades\t" + msg + "\r\n";
        }

        // Today's log of one terminal folder under the terminal base: sub is "logs" or "MQL4/Logs" / "MQL5/Logs".
        private static void Log(string baseDir, string id, string sub, bool utf16, params string[] lines)
        {
            var dir = Path.Combine(baseDir, id, sub);
            Directory.CreateDirectory(dir);
            // The file is named after today's date in yyyyMMdd. The utf16 flag picks UTF-16 or
            // BOM-less UTF-8, so both encodings the reader meets are covered.
            File.WriteAllText(Path.Combine(dir, DateTime.Today.ToString("yyyyMMdd") + ".log"), string.Concat(lines),
                utf16 ? Encoding.Unicode : new UTF8Encoding(false));
        }

        private static string Base()
        {
            var b = Fx.NewDir();
            // The variable tells LogCompare where the terminals are; each call replaces it with a
            // fresh empty folder.
            Environment.SetEnvironmentVariable("MONITOR_TERMINAL_BASE", b);
            return b;
        }

        // An MT4 master journal, an MT5 slave journal and the slave EA's link lines give
        // one compared row with prices and delays, the pair, its rows and the CSV.
        [Fact]
        public void CompareJoinsMasterAndSlaveJournalsThroughTheEaLinks()
        {
            var b = Base();
            // Terminal folders are named by 32-character ids; the slave's id reappears as
            // SlaveTerminalId.
            string mid = new string('a', 32), sid = new string('b', 32);
            // Master 740001 opens 1001 and 1002 and closes 1001; only 1001 is linked to a slave
            // below, so 1002 ends as a skipped copy ("コピー見送り").
            Log(b, mid, "logs", false,
                J("12:00:00.100", "'740001': order was opened : #1001 buy 0.10 EURUSD at 1.10000 sl: 0.00000 tp: 0.00000"),
                J("12:00:30.000", "'740001': order was opened : #1002 sell 0.20 EURUSD at 1.10050 sl: 0.00000 tp: 0.00000"),
                J("12:05:00.100", "'740001': order #1001 buy 0.10 EURUSD at 1.10000 sl: 0.00000 tp: 0.00000 closed at price 1.10100"));
            // Slave 740101 journal: the request, order #5001, the deal at 1.10003, then the close
            // request, order #5002 and the closing deal at 1.10110.
            Log(b, sid, "logs", true,
                J("12:00:00.200", "'740101': market buy 0.10 EURUSD.r sl: 0 tp: 0"),
                J("12:00:00.240", "'740101': order #5001 buy 0.10 / 0.10 EURUSD.r at market done in 40.5 ms"),
                J("12:00:00.250", "'740101': deal #9001 buy 0.10 EURUSD.r at 1.10003 done (based on order #5001)"),
                J("12:05:00.250", "'740101': market sell 0.10 EURUSD.r, close #5001"),
                J("12:05:00.290", "'740101': order #5002 sell 0.10 / 0.10 EURUSD.r at market done in 40 ms"),
                J("12:05:00.300", "'740101': deal #9002 sell 0.10 EURUSD.r at 1.10110 done (based on order #5002)"));
            // The EA log names the master's shared memory, MT_Sync_740001, and ties slave ticket
            // 5001 to master ticket 1001.
            Log(b, sid, "MQL5/Logs", true,
                J("11:59:00.000", "MT_Sync_740001 を読みます"),
                J("12:00:00.260", "注文：スレーブチケット 5001 <- マスターチケット 1001 (EURUSD.r)"));

            var res = LogCompare.Load(1);
            // Two terminal folders and one link line.
            Assert.Equal(2, res.Terminals);
            Assert.Equal(1, res.Links);
            var row = res.Rows.Single(r => r.SlaveTicket == "5001");
            Assert.Equal("決済済み", row.State);
            Assert.Equal("740001|1001|EURUSD.r|" + sid, row.MasterAccount + "|" + row.MasterTicket + "|" + row.Symbol + "|" + row.SlaveTerminalId);
            Assert.Equal("740101", row.Slave.Account);
            Assert.Equal(1.10003, row.Slave.OpenPrice);
            Assert.Equal(1.1011, row.Slave.ClosePrice);
            // EURUSD has a pip of 0.0001. Open: buy at 1.10000 against 1.10003 is -0.3 pips.
            // Close: 1.10100 against 1.10110 is +1 pip. Delays: open deal 12:00:00.250 minus
            // master 12:00:00.100 = 150 ms, and 12:05:00.300 minus 12:05:00.100 = 200 ms.
            Assert.Equal(0.0001, row.Pip);
            Assert.Equal(-0.3, row.OpenPips);
            Assert.Equal(1, row.ClosePips);
            Assert.Equal(150, row.OpenDelayMs);
            Assert.Equal(200, row.CloseDelayMs);
            Assert.Equal("コピー見送り", res.Rows.Single(r => r.MasterTicket == "1002").State);

            var pair = Assert.Single(LogCompare.Pairs(res.Rows));
            Assert.Equal("740001|" + sid, pair.Key);
            Assert.Equal("740101", pair.SlaveAccount);
            Assert.Equal(2, pair.Count);
            // Newer master trade first: 1002 opened at 12:00:30, after 1001.
            Assert.Equal(new[] { "1002", "1001" }, LogCompare.ForPair(res.Rows, pair).Select(r => r.MasterTicket).ToArray());

            var csv = Path.Combine(b, "compare.csv");
            LogCompare.ExportCsv(res.Rows, csv);
            var lines = File.ReadAllLines(csv);
            // A header plus the two rows.
            Assert.Equal(3, lines.Length);
            var c = lines.Single(l => l.Contains(",5001,")).Split(',');
            Assert.Equal(new[] { "決済済み", "EURUSD.r", "740001", "1001" }, c.Take(4).ToArray());
            // From column 24: the two delays, the pip, the open pips, the close pips, then 0.7,
            // which here equals close pips plus open pips (1 + -0.3).
            Assert.Equal(new[] { "150", "200", "0.0001", "-0.3", "1", "0.7" }, c.Skip(24).Take(6).ToArray());
        }

        // MT5: a deal logged before its order line still gets the request's SL/TP; a failed close
        // request is forgotten, so a deal with no order closes the position whose TP it reached.
        [Fact]
        public void Mt5DealsFindTheirRequestsAndUnmatchedDealsCloseByTp()
        {
            var b = Base();
            var sid = new string('c', 32);
            // Deal 9101 is logged before its order line, yet it gets SL 191 and TP 189 from the
            // request before it. The close of 6003 fails, and the later deal at 189.000, whose
            // order 6004 was never logged, closes 6001 at its TP.
            Log(b, sid, "logs", true,
                J("10:00:00.000", "'741101': market sell 0.20 GBPJPY sl: 191.000 tp: 189.000"),
                J("10:00:00.020", "'741101': deal #9101 sell 0.20 GBPJPY at 190.500 done (based on order #6001)"),
                J("10:00:00.030", "'741101': order #6001 sell 0.20 / 0.20 GBPJPY at market done in 25 ms"),
                J("10:00:01.000", "'741101': market sell 0.20 GBPJPY sl: 0.000 tp: 0.000"),
                J("10:00:01.010", "'741101': order #6003 sell 0.20 / 0.20 GBPJPY at market done in 5 ms"),
                J("10:00:01.020", "'741101': deal #9103 sell 0.20 GBPJPY at 190.400 done (based on order #6003)"),
                J("10:01:00.000", "'741101': market buy 0.20 GBPJPY, close #6003"),
                J("10:01:00.100", "'741101': failed market buy 0.20 GBPJPY, close #6003 [Market closed]"),
                J("10:01:05.000", "'741101': deal #9104 buy 0.20 GBPJPY at 189.000 done (based on order #6004)"));
            Log(b, sid, "MQL5/Logs", true,
                J("09:00:00.000", "MT_Sync_741001 を読みます"),
                J("10:00:00.040", "注文：スレーブチケット 6001 <- マスターチケット 11 (GBPJPY)"),
                J("10:00:01.030", "注文：スレーブチケット 6003 <- マスターチケット 12 (GBPJPY)"));

            var rows = LogCompare.Load(1).Rows;
            // No master journal exists for 741001, so the states say that the master's log is
            // missing.
            var tp = rows.Single(r => r.SlaveTicket == "6001");
            Assert.Equal(189.0, tp.Slave.TP);
            Assert.Equal(191.0, tp.Slave.SL);
            Assert.Equal(189.0, tp.Slave.ClosePrice);
            Assert.Equal("決済済み（マスターのログなし）", tp.State);
            // A sell at 190.500 closed at 189.000 moves 1.5; with the GBPJPY pip of 0.01 that is
            // 150 pips.
            Assert.Equal(150, tp.SlavePips);
            var held = rows.Single(r => r.SlaveTicket == "6003");
            // The failed close request leaves 6003 open.
            Assert.Null(held.Slave.ClosePrice);
            Assert.Equal("保有中（マスターのログなし）", held.State);
        }

        // A master trade with no copy is "skipped" unless the slave's live log has not reached it yet.
        [Fact]
        public void UncopiedMasterTradesWaitForALiveSlaveLog()
        {
            var now = DateTime.Now;
            // Master trades opened 300, 120 and 10 seconds ago; only ticket 1 has a copy.
            Func<string, int, JTrade> t = (ticket, ago) => new JTrade { Account = "742001", Ticket = ticket, Side = "buy", Symbol = "EURUSD", OpenAt = now.AddSeconds(-ago) };
            var rows = new List<CompareRow>
            {
                new CompareRow { Master = t("1", 300), MasterAccount = "742001", MasterTicket = "1", SlaveTicket = "9", SlaveTerminalId = "S" },
                new CompareRow { Master = t("2", 120), MasterAccount = "742001", MasterTicket = "2" },
                new CompareRow { Master = t("3", 10), MasterAccount = "742001", MasterTicket = "3" },
            };
            var pair = new ComparePair { Master = "742001", SlaveId = "S" };
            // endAgo sets how long ago the slave terminal's log ends; only uncopied rows are
            // listed, in ForPair's newest-first order.
            Func<int, string> states = endAgo => string.Join(",", LogCompare.ForPair(rows, pair,
                new Dictionary<string, DateTime> { { "S", now.AddSeconds(-endAgo) } }).Where(r => r.SlaveTicket == "").Select(r => r.State));
            // The log ended 5 s ago and has not reached trade 3, opened 10 s ago, so trade 3
            // waits; trade 2, at 120 s, lies before the log end and is skipped.
            Assert.Equal("スレーブのログ待ち,コピー見送り", states(5));
            // A log ending three hours ago no longer counts as live, so both trades are marked
            // skipped even though neither was reached.
            Assert.Equal("コピー見送り,コピー見送り", states(3 * 3600));
        }

        [Theory]
        [InlineData("EURUSD.r", "EURUSD", 0.0001)]
        [InlineData("eurusd-STD", "EURUSD", 0.0001)]
        [InlineData("mUSDJPY#", "USDJPY", 0.01)]
        [InlineData("EURHUF", "EURHUF", 0.01)]
        [InlineData("XAUUSD.a", "XAUUSD", 0.1)]
        [InlineData("GOLDmicro", "GOLD", 0.1)]
        [InlineData("XAGEUR", "XAGEUR", 0.01)]
        [InlineData("US30.cash", "US30", 1)]
        public void SymbolCoreDropsBrokerAffixesAndPipSizeFollowsIt(string symbol, string core, double pip)
        {
            // Prefixes and suffixes such as ".r", "-STD", "m", "#", "micro" and ".cash" are
            // dropped; the pip follows the core, and 1 is given for a core with no rule, such as
            // US30.
            Assert.Equal(core, LogCompare.SymbolCore(symbol));
            Assert.Equal(pip, LogCompare.PipSize(symbol, null));
            bool found;
            Assert.Equal(pip, new PipCache(null).Get(symbol, out found));
            // With no overrides, found is true exactly when the pip is not the default 1.
            Assert.Equal(pip != 1, found);
        }

        [Fact]
        public void PipOverridesMatchTheSymbolOrItsCore()
        {
            // Keys match the symbol or its core case-insensitively: "us30" hits US30.cash. An
            // EURUSD value of 0 is not applied, so the built-in 0.0001 stays. "GER40.x" set to 1
            // is still reported as found.
            var o = new Dictionary<string, double> { { "us30", 0.1 }, { "EURUSD", 0 }, { "GER40.x", 1 } };
            Assert.Equal(0.1, LogCompare.PipSize("US30.cash", o));
            Assert.Equal(0.0001, LogCompare.PipSize("EURUSD.r", o));
            bool found;
            Assert.Equal(1, new PipCache(o).Get("GER40.x", out found));
            Assert.True(found);
        }
    }
}
