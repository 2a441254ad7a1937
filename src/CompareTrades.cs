/*
 * Holds the data for matching master trades against copied slave trades. ComparePair describes one
 * master-to-slave link and its filter-button text. CompareRow pairs a master trade with a slave
 * trade and stores the price and time differences between them. It converts price differences to
 * pips by dividing by its own Pip and rounding to two decimals. CompareResult gathers the rows,
 * counts, notes, per-symbol pip sizes and each slave's last log time, while JTrade is one ledger
 * trade whose Move is signed by side.
 */
using System;
using System.Collections.Generic;

namespace CopyTradeMonitor
{
    /// <summary>結線表の 1ペア（マスター×コピーしたスレーブ）。slaveId は結線に使う
    /// 内部IDで、表示用の labels を持たせる</summary>
    public class ComparePair
    {
        public string Master = "";      // 結線表のマスター系統
        public string SlaveId = "";     // 結線に使う内部ID
        public string SlaveLabel = "";  // 人が識別する用の表示名
        public string SlaveAccount = "";// 人が識別する用の口座番号（あれば）
        public int Count;               // 取引件数
        /// <summary>
        /// The key joins Master and SlaveId with "|"; for example, "A" and "s1" give "A|s1".
        /// </summary>
        public string Key { get { return Master + "|" + SlaveId; } }
        /// <summary>絞り込みボタンの表示文字列</summary>
        public string Label
        {
            get
            {
                return (Master.Length > 0 ? Master : "（マスター不明）")
                    + " → " + (SlaveId.Length > 0 ? SlaveLabel : "（コピーしたスレーブなし）")
                    + "　" + Count + " 件";
            }
        }
        public override string ToString() { return Label; }
    }

    /// <summary>比較結果の 1行（マスターの取引とスレーブの取引の組）</summary>
    public class CompareRow
    {
        public JTrade Master;
        public JTrade Slave;
        public DateTime At;            // 比較した時刻
        // 価格で比べた差。表示はこちらを pips に直して出す
        public double? OpenAdv;        // 始値の差
        public double? CloseAdv;       // 終値の差
        public double? MoveDiff;       // 値幅の差
        public double? OpenDelayMs;    // 始値までの時間差
        public double? CloseDelayMs;   // 終値までの時間差
        static double? P(double? v, double pip)
        {
            // A null difference stays null; for example, 0.00123 with pip 0.0001 becomes 12.3.
            return v.HasValue ? (double?)Math.Round(v.Value / pip, 2) : null;
        }
        /// <summary>
        /// These depend on Pip, whose default of 1.0 leaves the values in price units, only
        /// rounded.
        /// </summary>
        public double? OpenPips { get { return P(OpenAdv, Pip); } }
        public double? ClosePips { get { return P(CloseAdv, Pip); } }
        public double? DiffPips { get { return P(MoveDiff, Pip); } }
        /// <summary>
        /// This is null when the trade is missing or still open, because Move needs ClosePrice.
        /// </summary>
        public double? MasterPips { get { return Master == null ? (double?)null : P(Master.Move, Pip); } }
        public double? SlavePips { get { return Slave == null ? (double?)null : P(Slave.Move, Pip); } }
        public string MasterAccount = "";
        public string MasterTicket = "";
        public string SlaveTicket = "";
        public string SlaveTerminal = "";
        public string Symbol = "";
        public string State = "";
        public string StateLevel = "";
        public string SlaveTerminalId = "";  // スレーブの端末ID
        public double Pip = 1.0;             // 銘柄の pip
    }

    /// <summary>突合の結果一式</summary>
    public class CompareResult
    {
        public int Terminals;          // 取り込んだ端末フォルダ数
        public int Files;              // 台帳ファイルの件数
        public int Links;              // 結線表のペア数
        public List<string> Notes = new List<string>();
        public List<CompareRow> Rows = new List<CompareRow>();
        // 銘柄ごとの pip
        public Dictionary<string, double> PipSizes = new Dictionary<string, double>();
        /// <summary>コピーしたスレーブ端末ごとのログの最終時刻</summary>
        public Dictionary<string, DateTime> SlaveLogEnd = new Dictionary<string, DateTime>();
    }

    /// <summary>端末の台帳の 1 取引</summary>
    public class JTrade
    {
        public string Terminal;
        public string TerminalName;
        public string Platform;
        public string Account;
        public string Ticket;
        public string Side;            // buy / sell
        public string Symbol;
        public double Lots;
        public double OpenPrice;
        public DateTime OpenAt;
        public double? ClosePrice;
        public DateTime? CloseAt;
        public int CloseCount;
        public double SL;
        public double TP;

        /// <summary>
        /// Any Side other than exactly "buy" counts as a sell. For example, a sell opened at 1.2000
        /// and closed at 1.1990 gives a Move of (−0.0010)×−1 = 0.0010.
        /// </summary>
        public int Dir { get { return Side == "buy" ? 1 : -1; } }
        /// <summary>値幅（建値から決済値までの動き。売りなら符号を反転）</summary>
        public double? Move { get { return ClosePrice.HasValue ? (double?)((ClosePrice.Value - OpenPrice) * Dir) : null; } }
    }

}
