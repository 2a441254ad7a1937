/*
 * Holds one reading of the whole monitor state and folds it into a single status word. Overall
 * returns paused when paused. Otherwise it takes the worst level found across accounts, slaves,
 * process alert, PC load and recent critical events, and maps 0–3 to ok, unknown, warn and
 * critical.
 */
using System;
using System.Collections.Generic;

namespace CopyTradeMonitor
{
    /// <summary>
    /// 全体の状態。
    /// </summary>
    public class Snapshot
    {
        public DateTime Now;
        public DateTime Started;             // 監視の開始時刻
        public int ProcCount;                   // 起動している端末プログラムの数
        public int? ProcBaseline;              // 本来起動しているはずの端末プログラムの数
        public bool ProcAlerted;          // 端末プログラムが止まった可能性
        public Dictionary<string, int> ProcDetail;
        public bool HasDiscord;
        public bool HasMail;
        public bool DiscordPaused;              // Discord への送信を止めている
        public List<ShmView> Shm = new List<ShmView>();
        public List<SlaveView> Slaves = new List<SlaveView>();
        public List<MonEvent> Events = new List<MonEvent>();
        public List<NotifyRecord> Notifications = new List<NotifyRecord>();
        public string DiscordFail = "";           // 直近の Discord 送信失敗
        public PcView Pc;
        public bool Paused;
        public DateTime RunSince;            // 今回の実行の開始
        public DateTime AckAt;               // ユーザーが「全部確認済み」を押した時刻（全体の状態判定に使う）
        public string SlaveDiscoveryError = "";  // 共有メモリの一覧を読めなかった理由（空なら読めた）
        public List<MtWindow> MtWins = new List<MtWindow>();   // MT4/5 の画面
        public List<string> Accounts;           // アカウント番号
        public List<string> SlaveAccounts;      // スレーブのアカウント番号

        public string Overall
        {
            get
            {
                if (Paused) return "paused";

                int level = 0;
                // The delegate only raises level, so the final value is the highest level seen.
                Action<int> up = delegate(int l) { if (l > level) level = l; };

                // No accounts at all counts as unknown, and so does an account with an
                // unrecognized state.
                if (Shm.Count == 0) up(1);      // アカウントが1つも取れない → 未確認
                foreach (var v in Shm)
                    if (!v.Acked)
                        up(v.State == "missing" || v.State == "dead" ? 3 : v.State == "stale" ? 2 : v.State == "ok" ? 0 : 1);

                // Acknowledged slaves and slaves in the waiting state add nothing.
                foreach (var s in Slaves)
                    if (!s.Acked && s.State != "waiting")
                        up(s.Level == "critical" ? 3 : s.Level == "warn" ? 2 : s.Level == "ok" ? 0 : 1);

                if (ProcAlerted) up(3);

                if (Pc != null)
                {
                    // High CPU or memory raises to warn only while that item is not acknowledged.
                    if ((Pc.CpuHigh && !Pc.CpuAcked) || (Pc.MemHigh && !Pc.MemAcked)) up(2);
                }

                // 緊急の通知から10分間は、その後に回復か確認済みがなければ緊急のままにする
                DateTime healed = AckAt;
                // healed becomes the latest of the global ack time and any Ok event time.
                foreach (var e in Events)
                    if (e.Level == Level.Ok && e.At > healed) healed = e.At;

                // A Critical event within the last 600 s forces critical unless an Ok event or the
                // ack came after it. With Critical at 10:00 and Ok at 10:02 nothing is forced;
                // without an Ok, critical holds until 10:10.
                foreach (var e in Events)
                    if (e.Level == Level.Critical && (Now - e.At).TotalSeconds < 600 && e.At > healed)
                        { up(3); break; }

                return new[] { "ok", "unknown", "warn", "critical" }[level];
            }
        }
    }
}
