/*
 * Reads a named shared-memory block that must already exist and parses the text inside it. Open
 * maps the block read-only and Read returns its text. Static parsers then pick records out of that
 * text, which is a run of '|'-separated records of comma-separated fields: tagged ones such as
 * TIME, ACC, PLT and CMD carry metadata, and untagged ones with at least ten fields are positions.
 * ParsePositions and CountPositions read the position records, while ParseCloses turns records
 * with a chosen tag into ShmClose entries with optional money figures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace CopyTradeMonitor
{
    /// <summary>
    /// One closed trade; numeric fields that did not parse are 0, and the money fields mean
    /// something only when HasMoney is true.
    /// </summary>
    public class ShmClose
    {
        public string Ticket = "";

        public string Side = "";
        public string Symbol = "";
        public string RefTicket = "";
        public double Lots, OpenPrice, ClosePrice;
        public long CloseTime;  // MQL時刻（秒）
        public bool HasMoney;

        public double Profit, Swap, Commission;
        /// <summary>
        /// Ticket "77", CloseTime 12345, Lots 0.10 and ClosePrice 1.23450 give
        /// "77|12345|0.1|1.2345"; two partial closes of one ticket differ whenever time, lots or
        /// price differ, and the invariant culture keeps a dot separator on every locale.
        /// </summary>
        public string EventKey
        {
            get
            {
                CultureInfo ci = CultureInfo.InvariantCulture;
                return Ticket + "|" + CloseTime.ToString(ci) + "|" +
                    Lots.ToString("0.####", ci) + "|" + ClosePrice.ToString("0.#####", ci);
            }
        }

        /// <summary>
        /// Rounded to two decimals, so profit 12.5, swap -0.3 and commission -2 give 10.2.
        /// </summary>
        public double Net
        {
            get { return Math.Round(Profit + Swap + Commission, 2); }
        }

        public string SideJp
        {
            get { return Side == "BUY" ? "買い" : Side == "SELL" ? "売り" : Side; }
        }

        /// <summary>
        /// Empty without money figures; otherwise a full-width space and a label go in front of
        /// MoneyShort.
        /// </summary>
        public string MoneyText(string currency)
        {
            if (!HasMoney)
                return "";
            return "　損益 " + MoneyShort(currency);
        }

        /// <summary>
        /// The three-section format signs non-zero values: Net 1234.5 gives "+1,234.5", -3 gives
        /// "-3" and 0 gives "0", followed by the currency after a space when one is given.
        /// </summary>
        public string MoneyShort(string currency)
        {
            if (!HasMoney)
                return "";
            return Net.ToString("+#,0.##;-#,0.##;0",
                CultureInfo.InvariantCulture)
                + (string.IsNullOrEmpty(currency) ? "" : " " + currency);
        }
    }

    /// <summary>
    /// One position row; ParsePositions fills every field except MasterTicket.
    /// </summary>
    public class ShmPosition
    {
        public string Ticket = "";
        public string Type = "";
        public string Symbol = "";
        public double Volume, Price, Sl, Tp;
        public long Magic;
        public string Comment = "";
        public long AgeSeconds;
        public string MasterTicket = "";
        /// <summary>
        /// True for every type other than BUY and SELL, unknown or empty types included.
        /// </summary>
        public bool IsPending
        {
            get { return Type != "BUY" && Type != "SELL"; }
        }

        public string SideJp
        {
            get
            {
                switch (Type)
                {
                    case "BUY": return "買い";
                    case "SELL": return "売り";
                    case "BUY_LIMIT": return "買い指値";
                    case "SELL_LIMIT": return "売り指値";
                    case "BUY_STOP": return "買い逆指値";
                    case "SELL_STOP": return "売り逆指値";
                    case "BUY_STOP_LIMIT": return "買いストップリミット";
                    case "SELL_STOP_LIMIT": return "売りストップリミット";
                    default: return Type;
                }
            }
        }

        // 状態の説明に出す「保有 12 分」「保有 3 時間 20 分」といった時間の表記。
        public string AgeJp
        {
            get
            {
                // Integer division truncates each unit: 90061 seconds gives "1 日 1 時間", below a
                // day minutes are shown, and a negative age lands in the seconds branch.
                if (AgeSeconds < 60) return AgeSeconds + " 秒";
                if (AgeSeconds < 3600) return (AgeSeconds / 60) + " 分";
                if (AgeSeconds < 86400) return (AgeSeconds / 3600) + " 時間 " + (AgeSeconds % 3600 / 60) + " 分";
                return (AgeSeconds / 86400) + " 日 " + (AgeSeconds % 86400 / 3600) + " 時間";
            }
        }
    }

    /// <summary>
    /// Wraps one named mapping; Read returns text only after a successful Open, and Close releases
    /// both handles so that Open can be tried again.
    /// </summary>
    public class ShmReader
    {
        /// <summary>
        /// 1 MiB; the view always spans this size, and Read rejects lengths that would run past it.
        /// </summary>
        public const int MapSize = 1048576;

        public readonly string Name;
        MemoryMappedFile _mmf;
        /// <summary>
        /// A non-null view is what IsOpen reports as open.
        /// </summary>
        MemoryMappedViewAccessor _view;
        public int LastError;  // 開けなかった最後の理由（2＝見つからない、5＝アクセス拒否、-1＝その他）
        public ShmReader(string name) { Name = name; }

        public bool IsOpen
        {
            get { return _view != null; }
        }

        public bool Open()
        {
            try
            {
                // OpenExisting only attaches to a mapping created elsewhere, with read rights; it
                // never creates one.
                _mmf = MemoryMappedFile.OpenExisting(Name, MemoryMappedFileRights.Read);
                _view = _mmf.CreateViewAccessor(0, MapSize, MemoryMappedFileAccess.Read);
                LastError = 0;
                return true;
            }
            catch (System.IO.FileNotFoundException)      { LastError = 2; }
            catch (UnauthorizedAccessException)           { LastError = 5; }
            catch (Exception)                             { LastError = -1; }
            // Disposes whatever a failed attempt left behind, such as a mapping opened before the
            // view failed.
            Close();
            return false;
        }

        public void Close()
        {
            if (_view != null) { _view.Dispose(); _view = null; }
            if (_mmf != null) { _mmf.Dispose(); _mmf = null; }
        }

        public string Read()
        {
            // Null covers a closed reader, a bad length header and any read error alike.
            if (_view == null)
                return null;
            try
            {
                // 先頭 4 バイトは有効部分のバイト数
                int len = _view.ReadInt32(0);
                // The byte count must fit after the 4-byte header and be even, because the text is
                // UTF-16 at two bytes per character; 10 gives five characters and 9 is rejected.
                if (len <= 0 || len > MapSize - 4 || len % 2 != 0)
                    return null;
                byte[] b = new byte[len];
                _view.ReadArray(4, b, 0, len);
                // Encoding.Unicode is UTF-16 little-endian; trailing NUL characters are trimmed
                // off.
                return Encoding.Unicode.GetString(b).TrimEnd('\0');
            }
            catch (Exception)
            {
                return null;
            }
        }

        // TIME 行の MQL時刻（秒）。取れない時は -1。
        public static long ParseTime(string text)
        {
            if (string.IsNullOrEmpty(text))
                return -1;
            // Uses the first TIME record and needs a '|' after it: "TIME,12345|ACC,..." gives
            // 12345, while a TIME record at the very end with no '|' gives -1.
            int start = text.IndexOf("TIME,", StringComparison.Ordinal);
            if (start < 0)
                return -1;
            int end = text.IndexOf('|', start);
            if (end < 0)
                return -1;
            long t;
            if (!long.TryParse(text.Substring(start + 5, end - start - 5), out t))
                return -1;
            return t;
        }

        // 今のローカル時刻を MQL時刻（秒）で。
        public static long NowMqlLocal()
        {
            // Local wall-clock time counted from 1970 as if it were UTC, so it differs from true
            // Unix time by the local UTC offset.
            return (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        public static int CountPositions(string text)
        {
            // Counts only open BUY and SELL rows, using the same tag filter as ParsePositions; a
            // record needs at least nine commas (ten fields), pending orders are not counted, and
            // "|EMPTY" anywhere gives 0.
            if (string.IsNullOrEmpty(text) || text.Contains("|EMPTY"))
                return 0;
            int c = 0;
            foreach (var part in text.Split('|'))
            {
                if (part.Length == 0) continue;
                if (part.StartsWith("TIME,") || part.StartsWith("ACC,") ||
                    part.StartsWith("PLT,") || part.StartsWith("CMD,") ||
                    part.StartsWith("CLS,") || part.StartsWith("<END>")) continue;
                int commas = 0;
                foreach (char ch in part) if (ch == ',') commas++;
                if (commas < 9) continue;

                string[] f = part.Split(',');
                if (f.Length > 1 && (f[1] == "BUY" || f[1] == "SELL"))
                    c++;
            }
            return c;
        }

        public static List<ShmClose> ParseCloses(string text, string tag)
        {
            var list = new List<ShmClose>();
            if (string.IsNullOrEmpty(text))
                return list;
            // The caller chooses the tag. Fields after it are ticket, side, symbol, lots, open
            // price, close price and close time, then an optional reference ticket at index 8 and
            // optional profit, swap and commission at 9 to 11; records with fewer than eight
            // fields are skipped.
            string prefix = tag + ",";
            foreach (var part in text.Split('|'))
            {
                if (!part.StartsWith(prefix, StringComparison.Ordinal))
                    continue;
                var f = part.Split(',');
                if (f.Length < 8)
                    continue;
                var c = new ShmClose();
                c.Ticket = f[1];
                c.Side = f[2];
                c.Symbol = f[3];
                c.Lots = Num(f[4]);
                c.OpenPrice = Num(f[5]);
                c.ClosePrice = Num(f[6]);
                // Parsed as a double and truncated, so "12345.9" gives 12345 and unparsable text
                // gives 0.
                c.CloseTime = (long)Num(f[7]);
                if (f.Length > 8)
                    c.RefTicket = f[8];
                ReadMoney(c, f, 9);
                list.Add(c);
            }
            return list;
        }

        public static string Px(double v)
        {
            // Shows at least two decimals and up to five: 1.5 gives "1.50", 1.234567 gives
            // "1.23457", 150 gives "150.00".
            return v.ToString("0.00###", CultureInfo.InvariantCulture);
        }

        public static List<ShmPosition> ParsePositions(string text)
        {

            var list = new List<ShmPosition>();
            if (string.IsNullOrEmpty(text) || text.Contains("|EMPTY"))
                return list;

            foreach (var part in text.Split('|'))
            {
                if (part.Length == 0)
                    continue;
                if (part.StartsWith("TIME,") || part.StartsWith("ACC,") ||
                    part.StartsWith("CMD,") || part.StartsWith("PLT,") ||
                    part.StartsWith("CLS,") || part.StartsWith("<END>"))
                    continue;
                // Fields 0 to 9 go to Ticket, Type, Symbol, Volume, Price, Sl, Tp, Magic, Comment
                // and AgeSeconds; records under ten fields are skipped, and fields past the tenth
                // are ignored.
                var f = part.Split(',');
                if (f.Length < 10)
                    continue;
                var p = new ShmPosition();
                p.Ticket = f[0];
                p.Type = f[1];
                p.Symbol = f[2];
                p.Volume = Num(f[3]);
                p.Price = Num(f[4]);
                p.Sl = Num(f[5]);
                p.Tp = Num(f[6]);
                p.Magic = (long)Num(f[7]);
                p.Comment = f[8];
                p.AgeSeconds = (long)Num(f[9]);
                list.Add(p);
            }
            return list;
        }

        static double Num(string s)
        {
            double v;
            // Any text that is not an invariant-culture number becomes 0, so a malformed field
            // looks the same as a real zero.
            return double.TryParse(s, NumberStyles.Float,
                CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        public static void ReadMoney(ShmClose close, string[] fields, int at)
        {
            double profit, swap, comm;
            var ci = CultureInfo.InvariantCulture;
            var ns = NumberStyles.Float;
            // HasMoney and the three amounts are set only when all three fields from index at
            // onward parse; otherwise the close keeps HasMoney false and zero amounts.
            if (fields.Length >= at + 3
                && double.TryParse(fields[at], ns, ci, out profit)
                && double.TryParse(fields[at + 1], ns, ci, out swap)
                && double.TryParse(fields[at + 2], ns, ci, out comm))
            {
                close.HasMoney = true;
                close.Profit = profit;
                close.Swap = swap;
                close.Commission = comm;
            }
        }

        public static string ParseCurrency(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            foreach (var part in text.Split('|'))
            {
                if (!part.StartsWith("ACC,"))
                    continue;
                var f = part.Split(',');
                // Only the first ACC record is read; if it is short, the result is empty without
                // checking later ACC records.
                return f.Length >= 5 ? f[4].Trim() : "";
            }
            return "";
        }


        // シグナルファイルを書いた MT プラットフォーム。
        public static string ParsePlatform(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            foreach (var part in text.Split('|'))
            {
                if (!part.StartsWith("PLT,", StringComparison.Ordinal))
                    continue;
                string v = part.Substring(4).Trim();
                // Only the two platform tags listed are accepted; anything else, lowercase
                // included, gives an empty string.
                return (v == "MT4" || v == "MT5") ? v : "";
            }
            return "";
        }

        // シグナルファイルを書いた口座の残高（ACC 行の 2 項目目）。取れない時は null。
        public static double? ParseBalance(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            foreach (var part in text.Split('|'))
            {
                if (!part.StartsWith("ACC,"))
                    continue;
                var f = part.Split(',');
                double b;
                // As with the currency, only the first ACC record is consulted, and a missing or
                // unparsable field gives null.
                return (f.Length >= 2 && double.TryParse(f[1],
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture, out b))
                    ? (double?)b : null;
            }
            return null;
        }
    }
}
