/*
 * Plain data holders for a terminal, a data folder and one log line, with no logic beyond two
 * derived strings.
 */
using System.Web.Script.Serialization;

namespace CopyTradeMonitor
{
    public class TerminalInfo
    {
        public string Id;
        public string Name;        // exe のフォルダ名
        public string Kind;        // MQL4 / MQL5
        public string LogsDir;     // logs フォルダの在り処（無ければ空）。

        public string Label
        {
            get { return Name + " (" + Kind + ")"; }
        }

        public string Key
        {
            // One Id with both kinds gives two distinct keys: Id "abc" with Kind "MQL5" gives
            // "abc/MQL5".
            get { return Id + "/" + Kind; }
        }
    }


    // MT4/5 のデータフォルダ 1 つ。
    public class DataFolder
    {
        public string Id;
        public string Name;
        public string Dir;      // MQL4・MQL5・logs を持つフォルダ
        public bool Portable;
    }

    public class LogRecord
    {
        public string Time;
        public string Source;
        public string Msg;
    }
}
