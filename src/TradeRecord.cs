/*
 * Defines the stored shape of one copy-history entry and a few small helpers around it.
 * TradeRecord keeps paired master (M) and slave (S) values as public fields, which
 * JavaScriptSerializer writes and reads. Its ScriptIgnore properties derive the slave key and the
 * open and close times, and none of them are stored. T writes times and P reads them back, both
 * using one fixed invariant format, so any text P cannot parse becomes null. PriceDiff turns a
 * record's prices into signed differences that favour the slave, PipCache remembers pip sizes per
 * symbol, and MasterSample and SlaveSample each carry one read to the history.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace CopyTradeMonitor
{
    /// <summary>
    /// コピー履歴の 1 件（trades_yyyyMM.jsonl の 1 行）。
    /// M で始まる欄はマスター、S で始まる欄はスレーブ。時刻は T() の形の文字列（無ければ空）。
    /// TradeHistory は "Id"・"STicket"・"…At"・"IsOpen":true を行から直接読むので、名前と型は変えない。
    /// </summary>
    public class TradeRecord
    {
        public string Id = "";
        public string Kind = "";            // copy / slave / uncopied / master
        public bool IsOpen;
        public bool CloseUnknown;           // 決済したが時刻が分からない
        public bool MasterClosed;
        public string MAccount = "";
        public string MTicket = "";
        public string MSymbol = "";
        public string MSide = "";
        public double MLots;
        public double MPrice;
        public string MOpenAt = "";
        public string MCloseAt = "";
        public double MClosePrice;
        public double MCloseLots;
        /// <summary>
        /// Nullable so an unknown master profit stays apart from a real zero.
        /// </summary>
        public double? MProfit;
        public string MCurrency = "";
        public string SLogin = "";
        public string SMagic = "";
        public string STicket = "";
        public string SSymbol = "";
        public string SSide = "";
        public double SLots;
        public double SPrice;
        public string SOpenAt = "";
        public string SCloseAt = "";
        public double SClosePrice;
        public double SCloseLots;
        /// <summary>
        /// Nullable because a record whose profit is counted in another record's total
        /// (ProfitInGroup) carries no value of its own.
        /// </summary>
        public double? Profit;
        public string Currency = "";
        public bool ProfitExact;            // 決済明細の損益（そうでなければ確定損益の差）
        public int ProfitGroup;             // この記録の損益に含まれる同時決済の件数
        public bool ProfitInGroup;          // 損益は別の記録の合計に含む
        public string Note = "";

        [ScriptIgnore]
        public bool HasSlave { get { return STicket.Length > 0; } }

        [ScriptIgnore]
        public string SlaveKey { get { return SLogin + "_" + SMagic; } }

        [ScriptIgnore]
        public DateTime? OpenTime { get { return P(HasSlave ? SOpenAt : MOpenAt); } }

        [ScriptIgnore]
        public DateTime? CloseTime { get { return P(HasSlave ? SCloseAt : MCloseAt); } }

        /// <summary>
        /// Second precision on a 24-hour clock; T and P must share this format so a written time
        /// reads back, and any fraction of a second is dropped on write.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        public static string T(DateTime at)
        {
            // The invariant culture keeps digits and separators fixed whatever the machine's
            // locale is.
            return at.ToString(TimeFormat, CultureInfo.InvariantCulture);
        }

        public static DateTime? P(string s)
        {
            DateTime at;
            // Null becomes "" first; empty text, or text in any other layout, fails the exact
            // parse and gives null instead of throwing.
            return DateTime.TryParseExact(s ?? "", TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out at)
                ? (DateTime?)at : null;
        }

        /// <summary>読み込んだ行の空欄（null）を "" にそろえる。</summary>
        public void Normalize()
        {
            // Needed after deserialization because a JSON null replaces the "" initializers;
            // numeric and bool fields are left alone.
            Id = Id ?? ""; Kind = Kind ?? ""; Note = Note ?? "";
            MAccount = MAccount ?? ""; MTicket = MTicket ?? ""; MSymbol = MSymbol ?? ""; MSide = MSide ?? "";
            MOpenAt = MOpenAt ?? ""; MCloseAt = MCloseAt ?? ""; MCurrency = MCurrency ?? "";
            SLogin = SLogin ?? ""; SMagic = SMagic ?? ""; STicket = STicket ?? ""; SSymbol = SSymbol ?? "";
            SSide = SSide ?? ""; SOpenAt = SOpenAt ?? ""; SCloseAt = SCloseAt ?? ""; Currency = Currency ?? "";
        }

        public TradeRecord Clone()
        {
            // A shallow copy is enough here: every field is a value type or an immutable string,
            // so changing the copy never touches the original.
            return (TradeRecord)MemberwiseClone();
        }
    }

    /// <summary>
    /// 記録のマスターとスレーブの価格差（スレーブ有利を＋）。LogCompare の OpenAdv / CloseAdv と同じ向き。
    /// </summary>
    public static class PriceDiff
    {
        /// <summary>
        /// +1 for a BUY slave and -1 for anything else, including an empty side, so sells flip the
        /// sign.
        /// </summary>
        private static int Dir(TradeRecord r) { return r.SSide == "BUY" ? 1 : -1; }

        public static double? RecordOpen(TradeRecord r)
        {
            // A zero or negative price means the fill is unknown, and a record without a slave or
            // master symbol has nothing to compare, so null is returned.
            if (!r.HasSlave || r.MSymbol.Length == 0 || r.MPrice <= 0 || r.SPrice <= 0) return null;
            // On a buy, paying less than the master is the advantage: master 1.10000 and slave
            // 1.10020 give -(0.0002)*1 = -0.0002, and a sell flips the sign.
            return -(r.SPrice - r.MPrice) * Dir(r);
        }

        public static double? RecordClose(TradeRecord r)
        {
            if (!r.HasSlave || r.MClosePrice <= 0 || r.SClosePrice <= 0) return null;
            // On close the sense is reversed: a buy closed higher is better, e.g. master 1.10100
            // and slave 1.10120 give +0.0002.
            return (r.SClosePrice - r.MClosePrice) * Dir(r);
        }
    }

    /// <summary>
    /// 銘柄ごとの 1 pip（LogCompare.PipSize）を覚えておく。
    /// </summary>
    public class PipCache
    {
        /// <summary>
        /// Pip sizes from the settings, keyed by symbol or core; may be null, which PipSize and the
        /// scan below both accept.
        /// </summary>
        private readonly Dictionary<string, double> _overrides;
        /// <summary>
        /// Maps each symbol to a (pip, known) pair; entries are added per distinct symbol and never
        /// removed, so later edits to the overrides are not seen.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<double, bool>> _cache = new Dictionary<string, KeyValuePair<double, bool>>();

        public PipCache(Dictionary<string, double> overrides) { _overrides = overrides; }

        public double Get(string symbol, out bool found)
        {
            // Null is looked up and cached under "", because Dictionary keys cannot be null.
            symbol = symbol ?? "";
            KeyValuePair<double, bool> v;
            if (!_cache.TryGetValue(symbol, out v))
            {
                double pip = LogCompare.PipSize(symbol, _overrides);
                // PipSize answers 1 for a symbol it does not know, unless the settings give 1 for it.
                bool known = pip != 1;
                // An override of exactly 1 for the symbol or its core (e.g. "GER40.x" set to 1)
                // would look unknown, so the overrides are scanned case-insensitively to set
                // found.
                if (!known && _overrides != null)
                    foreach (var kv in _overrides)
                        if (string.Equals(kv.Key, symbol, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(kv.Key, LogCompare.SymbolCore(symbol), StringComparison.OrdinalIgnoreCase))
                            known = true;
                v = new KeyValuePair<double, bool>(pip, known);
                _cache[symbol] = v;
            }
            // found is true when the pip came from a rule or an override rather than from the
            // default of 1.
            found = v.Value;
            return v.Key;
        }
    }

    /// <summary>履歴に渡すマスター 1 口座の読み取り結果。</summary>
    public class MasterSample
    {
        public string Account;
        public string State;
        public List<ShmPosition> PosList;
        public List<ShmClose> Closes;
        public DateTime? At;
        public string Currency;
    }

    /// <summary>履歴に渡すスレーブ 1 つの読み取り結果。</summary>
    public class SlaveSample
    {
        public string Name;
        public string State;
        public SlaveInfo Info;
    }
}
