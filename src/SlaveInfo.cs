using System;
using System.Collections.Generic;
using System.Globalization;

namespace CopyTradeMonitor
{
    /// <summary>
    /// スレーブEA が稼働状況の共有メモリに書いた 1 回分の中身。
    /// </summary>
    public class SlaveInfo
    {
        public string Login = "";
        public string Magic = "";
        public string Platform = "";
        public string Version = "";
        public string Currency = "";
        public string MasterAccount = "";
        public string StateText = "";           // EA が書いた状態の説明
        public string LastError = "";
        public bool Demo;
        public bool Deinit;                     // EA が終了の印を書いた
        public bool MasterAlive;                // EA から見てマスターが動いている
        public bool MapUnreadable;              // EA が対応表のファイルを読めない
        public int Code;                        // 状態の番号（0=正常、1〜8 は Advice.ForStateCode）
        public int SlavePos;                    // スレーブが持っているポジションの数
        public int MasterPos;                   // マスターが持っているポジションの数
        public int CntOpen, CntClose, CntSkip, CntError;   // 本日のコピー・決済・見送り・エラー
        public double Realized, Floating, LossLimit, ProfitLimit;
        public List<ShmPosition> Positions = new List<ShmPosition>();
        public List<ShmClose> Closes = new List<ShmClose>();
        public List<string> CloseWhy = new List<string>();   // Closes と同じ順の決済理由
        public Dictionary<string, string> Skips = new Dictionary<string, string>();  // マスターのチケット → 見送り理由
        public HashSet<string> Waiting = new HashSet<string>();  // 有利価格を待っているマスターのチケット
        public DateTime ReadAt;
        public bool Linkable;                   // マスターのチケットを送る版（v6.39 以降）
        public bool PositionsComplete;          // ポジションの明細がすべて入っている

        public const double LinkableVersion = 6.39;

        // The slave EA writes CopyTradeState_{login}_{magic} in the master memory's layout: a 4-byte
        // length, then UTF-16 text; records are split by '|' and fields by ','. Texts hold no ',' or '|'.
        //   TIME,{local MQL time in seconds}       0 or 1 is the deinit mark, as for the master
        //   PLT,{MT4|MT5}
        //   ACC,{balance},{equity},{login},{currency},{demo 0/1}
        //   SLV,{login},{magic},{EA version},{master account},{master alive 0/1},{state code},{state text},{mapping unreadable 0/1}
        //   CNT,{copies},{closes},{skips},{errors},{slave positions},{master positions}   counts of the day
        //   PNL,{realized today},{floating},{loss limit},{profit limit}
        //   ERR,{last error text}
        //   POS,{ticket},{type},{symbol},{lots},{price},{age seconds},{master ticket}   master ticket "0" = not
        //       in the EA's map; an EA before v6.39 leaves the master ticket out
        //   SCL,{ticket},{side},{symbol},{lots},{open price},{close price},{close time},{master ticket},
        //       {profit},{swap},{commission},{why}   why: master / sl / tp / virtual / manual / stopout
        //   SKP,{master ticket},{reason}            a master position the EA did not copy
        //   WAIT,{master ticket}                    a copy waiting for a better price
        //   <END>
        public static SlaveInfo Parse(string text, DateTime readAt)
        {
            var i = new SlaveInfo { ReadAt = readAt };
            long t = ShmReader.ParseTime(text);
            i.Deinit = t == 0 || t == 1;
            i.Platform = ShmReader.ParsePlatform(text);
            i.Currency = ShmReader.ParseCurrency(text);
            i.Closes = ShmReader.ParseCloses(text, "SCL");
            foreach (var part in (text ?? "").Split('|'))
            {
                var f = part.Split(',');
                switch (f[0])
                {
                    case "ACC":
                        i.Demo = F(f, 5) == "1";
                        break;
                    case "SLV":
                        i.Login = F(f, 1); i.Magic = F(f, 2); i.Version = F(f, 3); i.MasterAccount = F(f, 4);
                        i.MasterAlive = F(f, 5) == "1"; i.Code = (int)N(f, 6); i.StateText = F(f, 7);
                        i.MapUnreadable = F(f, 8) == "1";
                        break;
                    case "CNT":
                        i.CntOpen = (int)N(f, 1); i.CntClose = (int)N(f, 2); i.CntSkip = (int)N(f, 3);
                        i.CntError = (int)N(f, 4); i.SlavePos = (int)N(f, 5); i.MasterPos = (int)N(f, 6);
                        break;
                    case "PNL":
                        i.Realized = N(f, 1); i.Floating = N(f, 2); i.LossLimit = N(f, 3); i.ProfitLimit = N(f, 4);
                        break;
                    case "ERR":
                        i.LastError = F(f, 1);
                        break;
                    case "POS":
                        if (f.Length < 7) break;
                        i.Positions.Add(new ShmPosition
                        {
                            Ticket = f[1], Type = f[2], Symbol = f[3], Volume = N(f, 4), Price = N(f, 5),
                            AgeSeconds = (long)N(f, 6), MasterTicket = F(f, 7)
                        });
                        break;
                    case "SCL":
                        // Same records that ParseCloses keeps, so CloseWhy lines up with Closes.
                        if (f.Length >= 8) i.CloseWhy.Add(F(f, 12));
                        break;
                    case "SKP":
                        if (F(f, 1).Length > 0) i.Skips[f[1]] = F(f, 2);
                        break;
                    case "WAIT":
                        if (F(f, 1).Length > 0) i.Waiting.Add(f[1]);
                        break;
                }
            }
            double v;
            i.Linkable = double.TryParse(i.Version, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= LinkableVersion;
            // An EA that sends no list while holding positions, or holds more than it lists, is incomplete.
            i.PositionsComplete = i.Positions.Count >= i.SlavePos;
            return i;
        }

        private static string F(string[] f, int at)
        {
            return at < f.Length ? f[at].Trim() : "";
        }

        private static double N(string[] f, int at)
        {
            double v;
            return double.TryParse(F(f, at), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
    }
}
