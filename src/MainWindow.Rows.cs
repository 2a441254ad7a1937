using System.Windows.Media;

namespace CopyTradeMonitor
{
    // The grids bind to these rows. WPF binds to properties only, so the rows use auto-properties
    // where the engine types use public fields. Text defaults to "" so a column left unset shows
    // blank, never "null".

    /// <summary>状態タブの1行（マスターまたはスレーブ）。</summary>
    public class AccountRow
    {
        public string No { get; set; } = "";
        public string Master { get; set; } = "";
        public string Slave { get; set; } = "";
        public string Magic { get; set; } = "";
        public string Platform { get; set; } = "";
        public string Version { get; set; } = "";
        public string Level { get; set; } = "unknown";   // ok / warn / critical / unknown
        public string StateJp { get; set; } = "";
        public Brush StateBrush { get; set; }
        public string PosText { get; set; } = "";
        public string LagText { get; set; } = "";
        public string PlText { get; set; } = "";
        public Brush PlBrush { get; set; }
        public string RealizedText { get; set; } = "";
        public string FloatingText { get; set; } = "";
        public string CntOpen { get; set; } = "";
        public string CntClose { get; set; } = "";
        public string CntSkip { get; set; } = "";
        public string CntError { get; set; } = "";
        public string Note { get; set; } = "";
        public string Hint { get; set; } = "";
        public string Nick { get; set; } = "";
        // The screen columns come from the MT4/5 windows of this account (FillScreen).
        public string Screen { get; set; } = "";
        public string CpuText { get; set; } = "";
        public string MemText { get; set; } = "";
        /// <summary>Account and Magic are what RemoveRegistered takes (Magic "-" or empty when unknown).</summary>
        public string Account { get; set; } = "";
        public bool IsMaster { get; set; }
        /// <summary>The account is stopped, so the "remove stopped accounts" button takes it.</summary>
        public bool CanRemove { get; set; }
        /// <summary>Every shown value joined (FinishRow), so ApplyRows can tell an unchanged row.</summary>
        public string Sig { get; set; } = "";
        /// <summary>Identifies the account across rebuilds, to keep the selection.</summary>
        public string Key { get { return (IsMaster ? "m:" : "s:") + Account + "_" + Magic; } }
    }

    /// <summary>対応表の1行（マスターのポジションと、それをコピーしたスレーブのポジション）。</summary>
    public class PairRow
    {
        public string No { get; set; } = "";
        public string MAccount { get; set; } = "";
        public string MSymbol { get; set; } = "";
        public string MSide { get; set; } = "";
        public string MLots { get; set; } = "";
        public string MPrice { get; set; } = "";
        public string Arrow { get; set; } = "→";
        public string SAccount { get; set; } = "";
        public string SMagic { get; set; } = "";
        public string SSymbol { get; set; } = "";
        public string SSide { get; set; } = "";
        public string SLots { get; set; } = "";
        public string SPrice { get; set; } = "";
        public string State { get; set; } = "";
        public Brush StateBrush { get; set; } = MainWindow.InkBrush;
        public string Note { get; set; } = "";
    }

    /// <summary>コピー履歴タブの1行（TradeRecord を表示用の文字にしたもの）。</summary>
    public class HistRow
    {
        public string KindJp { get; set; } = "";
        public Brush KindBrush { get; set; }
        public string StateJp { get; set; } = "";
        public string OpenAt { get; set; } = "";
        public string CloseAt { get; set; } = "";
        public string Symbol { get; set; } = "";
        public string MAccount { get; set; } = "";
        public string MTicket { get; set; } = "";
        public string MSide { get; set; } = "";
        public string MLots { get; set; } = "";
        public string MPrice { get; set; } = "";
        public string SAccount { get; set; } = "";
        public string STicket { get; set; } = "";
        public string SLots { get; set; } = "";
        public string SPrice { get; set; } = "";
        public string OpenDiff { get; set; } = "";
        public string CloseDiff { get; set; } = "";
        public string ProfitText { get; set; } = "";
        public string Note { get; set; } = "";
    }

    /// <summary>コピー比較タブの1行（CompareRow を表示用の文字にしたもの）。</summary>
    public class CmpRow
    {
        public string State { get; set; } = "";
        public Brush StateBrush { get; set; }
        public string Symbol { get; set; } = "";
        public string MasterAccount { get; set; } = "";
        public string MasterTicket { get; set; } = "";
        public string MSide { get; set; } = "";
        public string MLots { get; set; } = "";
        public string MOpenAt { get; set; } = "";
        public string MOpenPrice { get; set; } = "";
        public string MClosePrice { get; set; } = "";
        public string SlaveAccount { get; set; } = "";
        public string SlaveTicket { get; set; } = "";
        public string SLots { get; set; } = "";
        public string SOpenPrice { get; set; } = "";
        public string SClosePrice { get; set; } = "";
        public string OpenPips { get; set; } = "";
        public string ClosePips { get; set; } = "";
        public string DiffPips { get; set; } = "";
        public string OpenDelay { get; set; } = "";
        public string CloseDelay { get; set; } = "";
    }
}
