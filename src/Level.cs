using System;

namespace CopyTradeMonitor
{
    /// <summary>
    /// 出来事の重さ。
    /// </summary>
    public enum Level
    {
        Info,
        Warn,
        Critical,
        Ok
    }

    /// <summary>
    /// 通知の履歴の 1 行。送信が進むと Notifier が Result を書き替える。
    /// </summary>
    public class NotifyRecord
    {
        public DateTime At;
        public Level Level;
        public string Title;
        public string Text;
        public string Result;
    }
}
