/*
 * Tests the readers beneath the monitor without running it: ShmReader's text parsers and memory
 * map reading, SlaveInfo.Parse over every slave record, PriceDiff's sign rule for a TradeRecord,
 * and LogTail's line assembly and log rotation. Records are "|"-separated, each starting with a
 * tag or ticket followed by comma-separated fields, and the text ends with <END>. The LogTail test
 * swaps the static LogTail.Clock for a fixed time and restores it in finally, since the clock is
 * shared.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class ParserTests
    {
        [Fact]
        public void MasterTextGivesPositionsAndClosesWithMoney()
        {
            const string text = "TIME,1700000000|ACC,10000.5,9990,700001,JPY|PLT,MT5"
                + "|1001,BUY,EURUSD,0.10,1.10000,1.09,1.12,77,c,30|1002,BUY_LIMIT,EURUSD,0.10,1.09000,0,0,77,,5|1003,SELL,USDJPY,0.2,150"
                + "|CLS,1001,BUY,EURUSD,0.10,1.10000,1.10100,1700000100,55,10.004,-0.5,-1.2|CLS,1004,SELL,EURUSD,0.10,1.1,1.0,1700000100"
                + "|CLS,1005,SELL,EURUSD,0.10,1.1,1.0,1700000100,0,x,0,0|CLS,1006,SELL,EURUSD|<END>";
            // Only 1001 counts: 1002 is a pending BUY_LIMIT and 1003 has too few fields; an EMPTY
            // record makes the count 0.
            Assert.Equal(1, ShmReader.CountPositions(text));
            Assert.Equal(0, ShmReader.CountPositions(text.Replace("<END>", "EMPTY|<END>")));
            var pos = ShmReader.ParsePositions(text);
            Assert.Equal(new[] { "1001", "1002" }, pos.Select(p => p.Ticket).ToArray());
            // 1001 gives magic 77 from its eighth field, age 30 from its last and tp 1.12 from its
            // seventh.
            Assert.Equal("77|30|1.12", pos[0].Magic + "|" + pos[0].AgeSeconds + "|" + pos[0].Tp);
            Assert.True(pos[1].IsPending);
            var cl = ShmReader.ParseCloses(text, "CLS");
            // 1004 has only eight fields and 1005 an unparseable amount "x", so neither has money;
            // 1006 is too short and is dropped.
            Assert.Equal(new[] { "1001", "1004", "1005" }, cl.Select(c => c.Ticket).ToArray());
            Assert.True(cl[0].HasMoney);
            // Net is 10.004 − 0.5 − 1.2 = 8.304, rounded to 8.3; RefTicket 55 is the field after
            // the close time.
            Assert.Equal(8.3, cl[0].Net);
            Assert.Equal("55", cl[0].RefTicket);
            // MoneyText starts with an ideographic space and signs the amount before the currency.
            Assert.Equal("　損益 +8.3 JPY", cl[0].MoneyText("JPY"));
            Assert.False(cl[1].HasMoney);
            Assert.Equal("", cl[1].RefTicket);
            Assert.False(cl[2].HasMoney);
            // The same ticket and close time with other lots and close price make a different
            // EventKey, so partial closes of one ticket stay apart.
            Assert.NotEqual(cl[0].EventKey, new ShmClose { Ticket = "1001", CloseTime = 1700000100, Lots = 0.05, ClosePrice = 1.101 }.EventKey);
            Assert.Empty(ShmReader.ParseCloses(text, "SCL"));
        }

        [Fact]
        public void HeaderFieldsFallBackWhenMissingOrMalformed()
        {
            // ParseTime finds TIME anywhere but needs its closing "|": "TIME,5" without one, a
            // non-number and null all give -1.
            Assert.Equal(123, ShmReader.ParseTime("ACC,1|TIME,123|<END>"));
            Assert.Equal(-1, ShmReader.ParseTime("TIME,abc|"));
            Assert.Equal(-1, ShmReader.ParseTime("TIME,5"));
            Assert.Equal(-1, ShmReader.ParseTime(null));
            // Balance is the first ACC field, null when not a number or when ACC is absent; PLT is
            // trimmed and only known platforms pass, so MT6 gives ""; currency is the fifth field
            // of the first ACC, trimmed, or "" when ACC is short.
            Assert.Equal(10000.5, ShmReader.ParseBalance("TIME,1|ACC,10000.5,1,2,JPY|"));
            Assert.Null(ShmReader.ParseBalance("ACC,x,1|"));
            Assert.Null(ShmReader.ParseBalance("TIME,1|"));
            Assert.Equal("MT4", ShmReader.ParsePlatform("TIME,1|PLT, MT4 |"));
            Assert.Equal("", ShmReader.ParsePlatform("PLT,MT6|"));
            Assert.Equal("JPY", ShmReader.ParseCurrency("ACC,1,1,700001, JPY |ACC,1,1,1,USD"));
            Assert.Equal("", ShmReader.ParseCurrency("ACC,1,1|"));
        }

        // Read takes only an even length that fits after the 4-byte header, and cuts padding NULs.
        [Fact]
        public void ReadChecksTheLengthAndTrimsPadding()
        {
            // Open fails when no mapping of that name exists.
            Assert.False(new ShmReader("MT_Sync_770099").Open());
            using (var mmf = MemoryMappedFile.CreateNew("MT_Sync_770001", ShmReader.MapSize))
            using (var view = mmf.CreateViewAccessor())
            {
                var r = new ShmReader("MT_Sync_770001");
                Assert.True(r.Open());
                try
                {
                    // The layout is a 4-byte length at offset 0 and UTF-16 text from offset 4; a
                    // length of MapSize - 4, the whole rest of the map, is accepted and the NUL
                    // padding after the text is cut.
                    var b = Encoding.Unicode.GetBytes("TIME,5|<END>");
                    view.WriteArray(4, b, 0, b.Length);
                    view.Write(0, ShmReader.MapSize - 4);
                    Assert.Equal("TIME,5|<END>", r.Read());
                    // Rejected lengths: MapSize - 2 overruns the map, 0 and -2 are not positive,
                    // and 7 is odd, so it cannot hold whole UTF-16 units.
                    foreach (var bad in new[] { ShmReader.MapSize - 2, 0, -2, 7 })
                    {
                        view.Write(0, bad);
                        Assert.Null(r.Read());
                    }
                }
                finally
                {
                    r.Close();
                }
                // After Close, Read gives null.
                Assert.Null(r.Read());
            }
        }

        [Fact]
        public void SlaveInfoReadsEveryRecordOfTheLayout()
        {
            const string text = "TIME,1|PLT,MT4|ACC,500,490,780101,USD,1|SLV,780101,9,6.39,780001,1,4,許容損失,1|CNT,3,2,1,4,2,2"
                + "|PNL,-12.5,3,100,200|ERR,134 not enough money|POS,9001,BUY,EURUSD,0.1,1.1,60,1001|POS,9002,SELL,EURUSD,0.1,1.1,60,0"
                + "|SCL,9000,BUY,EURUSD,0.1,1.1,1.2,1700000000,999,5,0,0,sl|SCL,8999,BUY,EURUSD,0.1,1.1,1.2,1700000000,998|SKP,1002,時間外|WAIT,1003|<END>";
            var at = DateTime.Now;
            // ACC's sixth field 1 marks Demo; SLV carries login, magic, version, master account,
            // master-alive flag, code, state text and unreadable-map flag; CNT carries open,
            // close, skip, error, slave and master position counts; PNL carries realized,
            // floating, loss limit and profit limit.
            var i = SlaveInfo.Parse(text, at);
            Assert.True(i.Deinit);
            Assert.Equal("MT4|USD|780101|9|6.39|780001|許容損失|134 not enough money",
                string.Join("|", i.Platform, i.Currency, i.Login, i.Magic, i.Version, i.MasterAccount, i.StateText, i.LastError));
            Assert.True(i.Demo && i.MasterAlive && i.MapUnreadable);
            Assert.Equal(new[] { 4, 3, 2, 1, 4, 2, 2 }, new[] { i.Code, i.CntOpen, i.CntClose, i.CntSkip, i.CntError, i.SlavePos, i.MasterPos });
            Assert.Equal(new[] { -12.5, 3, 100, 200 }, new[] { i.Realized, i.Floating, i.LossLimit, i.ProfitLimit });
            Assert.Equal(new[] { "1001", "0" }, i.Positions.Select(p => p.MasterTicket).ToArray());
            Assert.Equal(new[] { "999", "998" }, i.Closes.Select(c => c.RefTicket).ToArray());
            Assert.True(i.Closes[0].HasMoney);
            // SCL's optional last field gives the close reason, "" when absent.
            Assert.Equal(new[] { "sl", "" }, i.CloseWhy.ToArray());
            Assert.Equal("時間外", i.Skips["1002"]);
            Assert.Contains("1003", i.Waiting);
            Assert.Equal(at, i.ReadAt);
            Assert.False(SlaveInfo.Parse(text.Replace("TIME,1|", "TIME,1700000000|"), at).Deinit);
        }

        [Theory]
        [InlineData("6.39", 0, "", true, true)]
        [InlineData("6.40", 2, "POS,1,BUY,X,1,1,1,5|", true, false)]
        [InlineData("6.38", 1, "POS,1,BUY,X,1,1,1|", false, true)]
        [InlineData("6.38", 1, "", false, false)]
        [InlineData("", 0, "", false, true)]
        public void SlaveInfoTellsLinkableAndCompleteLists(string version, int held, string pos, bool linkable, bool complete)
        {
            // Versions 6.39 and 6.40 are linkable, 6.38 and an empty version are not;
            // PositionsComplete holds when the POS records match the held count in CNT's fifth
            // field, so held 2 with one POS, or held 1 with none, is incomplete.
            var i = SlaveInfo.Parse("TIME,1700000000|SLV,1,2," + version + ",3,1,0,x,0|CNT,0,0,0,0," + held + ",0|" + pos + "<END>", DateTime.Now);
            Assert.Equal(linkable, i.Linkable);
            Assert.Equal(complete, i.PositionsComplete);
        }

        [Theory]
        [InlineData("BUY", 1.1000, 1.0998, 1.1010, 1.1012, 0.0002, 0.0002)]
        [InlineData("SELL", 1.1000, 1.1003, 1.0990, 1.0991, 0.0003, -0.0001)]
        public void PriceDiffIsPositiveInTheSlavesFavour(string side, double mOpen, double sOpen, double mClose, double sClose, double open, double close)
        {
            // BUY: open 1.1000 − 1.0998 = +0.0002 and close 1.1012 − 1.1010 = +0.0002; SELL: open
            // 1.1003 − 1.1000 = +0.0003 and close 1.0990 − 1.0991 = −0.0001, each positive when
            // the slave did better.
            var r = new TradeRecord { STicket = "1", MSymbol = "EURUSD", SSide = side, MPrice = mOpen, SPrice = sOpen, MClosePrice = mClose, SClosePrice = sClose };
            Assert.Equal(open, PriceDiff.RecordOpen(r).Value, 9);
            Assert.Equal(close, PriceDiff.RecordClose(r).Value, 9);
            // No master close price means no close diff, and no slave ticket means no open diff.
            r.MClosePrice = 0;
            Assert.Null(PriceDiff.RecordClose(r));
            r.STicket = "";
            Assert.Null(PriceDiff.RecordOpen(r));
        }

        private static void Append(string path, byte[] b, int from, int count)
        {
            // FileShare.ReadWrite lets this append open the file while the tail also has it open.
            using (var f = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) f.Write(b, from, count);
        }

        private static void Append(string path, string text)
        {
            var b = Encoding.Unicode.GetBytes(text);
            Append(path, b, 0, b.Length);
        }

        // Whole lines only (a split line and an odd byte wait for the rest), then a newer file taken
        // at the name check after the old one is drained, and a truncated file read from its start.
        [Fact]
        public void LogTailReturnsWholeLinesAndFollowsRotation()
        {
            var dir = Fx.NewDir();
            string old = Path.Combine(dir, "20240101.log"), next = Path.Combine(dir, "20240102.log");
            File.WriteAllText(old, "before start\r\n", Encoding.Unicode);
            var now = DateTime.UtcNow;
            var keep = LogTail.Clock;
            LogTail.Clock = () => now;
            try
            {
                var tail = new LogTail(new TerminalInfo { LogsDir = dir });
                tail.Start();
                // The first Poll starts at the end of the file, so "before start" is skipped.
                Assert.Empty(tail.Poll());
                // "tw" has no line end yet and waits for a later poll.
                Append(old, "one\r\ntw");
                Assert.Equal(new[] { "one" }, tail.Poll());
                var b = Encoding.Unicode.GetBytes("o\r\nthree\r\n");
                // Three bytes are the UTF-16 'o' plus half of '\r', an odd count that must wait
                // for the rest.
                Append(old, b, 0, 3);
                Assert.Empty(tail.Poll());
                Append(old, b, 3, b.Length - 3);
                Assert.Equal(new[] { "two", "three" }, tail.Poll());

                // The newer file is not taken yet because the name check is not due, so only the
                // old file is read.
                File.WriteAllText(next, "new\r\n", Encoding.Unicode);
                Append(old, "last\r\n");
                Assert.Equal(new[] { "last" }, tail.Poll());
                Append(old, "drained\r\n");
                // Moving the clock past NameCheckSeconds brings the name check due; the old file
                // is drained first, then the new one is read from its start.
                now = now.AddSeconds(LogTail.NameCheckSeconds + 1);
                Assert.Equal(new[] { "drained", "new" }, tail.Poll());
                Assert.Equal(next, tail.CurrentPath);
                // Rewriting next shorter than the read position counts as truncation, so it is
                // read from its start again.
                File.WriteAllText(next, "x\r\n", Encoding.Unicode);
                Assert.Equal(new[] { "x" }, tail.Poll());
            }
            finally
            {
                // Restoring the static clock puts other tests back on real time.
                LogTail.Clock = keep;
            }
        }
    }
}
