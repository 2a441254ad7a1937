using System;
using System.Collections.Generic;

namespace CopyTradeMonitor
{
    /// <summary>
    /// アカウントごとの読み取り結果です（画面の色・通知・記録が読む）。
    /// </summary>
    public class ShmView
    {
        public string Account;
        /// <summary>
        /// Overall treats missing and dead as level 3 and stale as 2. Any value not in this list
        /// counts as unknown.
        /// </summary>
        public string State;     // ok / stale / dead / missing / unknown
        public string Platform;
        public long Lag;
        /// <summary>
        /// Acked accounts are left out of the Overall health level.
        /// </summary>
        public bool Acked;                    // ユーザーが「確認済み」を押した
        public int Positions;             // 開いているポジションの数
        public double? Balance;              // 取れなかったときは空
        public int LastError;                   // 直近のエラー番号（0=なし）
        public List<ShmPosition> PosList = new List<ShmPosition>();
        public DateTime? LastOk;                // 最後に健全だった時刻（なければ null）
    }

}
