using System;
using System.Collections.Generic;

namespace CopyTradeMonitor
{
    // 動いている MT4/5 の本体（プロセス）の数を追い、減ったら知らせる。
    public class ProcessState
    {
        public int Count;                        // 今動いている本体の数（exe 名ごとの合計）
        public int? Baseline;                    // 本来動いているはずの数（開始か「確認しました」以降の最多）
        public bool Alerted;                     // 減ったことを知らせて、まだ戻っていない
        public Dictionary<string, int> Detail = new Dictionary<string, int>();   // exe 名 → 今の数
        private Dictionary<string, int> _baseDetail = new Dictionary<string, int>();  // exe 名 → 本来の数

        /// <summary>
        /// Takes the counts of one pass (exe name -> processes). Raises Critical "proc-down" once
        /// when fewer run than the baseline, and Ok "proc-up" when the count is back after that.
        /// </summary>
        public List<MonEvent> Sample(Dictionary<string, int> countsPerExe)
        {
            var events = new List<MonEvent>();
            // A new dictionary each time, so a snapshot that holds the previous one never sees
            // it change.
            var detail = new Dictionary<string, int>(countsPerExe ?? new Dictionary<string, int>());
            int count = 0;
            foreach (var c in detail.Values) count += c;
            Detail = detail;
            Count = count;

            // The baseline is the most seen; at that count the per-exe split is kept too, so the
            // alert can say which kind went missing.
            if (!Baseline.HasValue || count >= Baseline.Value)
            {
                Baseline = count;
                _baseDetail = detail;
            }

            if (count < Baseline.Value && !Alerted)
            {
                Alerted = true;
                events.Add(MonEvent.Make(Level.Critical, "proc-down",
                    "MT4/5 の本体が減りました（" + count + " / " + Baseline.Value + " 個）",
                    "動いている MT4/5 の本体が " + count + " 個です（本来は " + Baseline.Value + " 個）。"
                    + "内訳: " + Breakdown() + "。"
                    + "MT4/5 が終了したか、落ちた可能性があります。"));
            }
            else if (count >= Baseline.Value && Alerted)
            {
                Alerted = false;
                events.Add(MonEvent.Make(Level.Ok, "proc-up",
                    "回復（MT4/5 の本体 " + count + " 個）",
                    "動いている MT4/5 の本体の数が元に戻りました（" + count + " 個）。内訳: " + Breakdown() + "。"));
            }
            return events;
        }

        /// <summary>
        /// ClearAlerts: the count now running becomes the baseline and the alert is cleared.
        /// </summary>
        public void Rebase()
        {
            Baseline = Count;
            _baseDetail = Detail;
            Alerted = false;
        }

        // 「terminal.exe 1 / 2 個、terminal64.exe 2 / 2 個」（今 / 本来）
        private string Breakdown()
        {
            var parts = new List<string>();
            var names = new List<string>(Detail.Keys);
            foreach (var n in _baseDetail.Keys) if (!Detail.ContainsKey(n)) names.Add(n);
            foreach (var n in names)
            {
                int now, should;
                Detail.TryGetValue(n, out now);
                _baseDetail.TryGetValue(n, out should);
                parts.Add(n + " " + now + " / " + should + " 個");
            }
            return parts.Count > 0 ? string.Join("、", parts.ToArray()) : "-";
        }
    }
}
