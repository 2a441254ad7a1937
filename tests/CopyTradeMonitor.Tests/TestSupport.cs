using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The config and the records live beside the test binary (AppConfig.Dir), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CopyTradeMonitor.Tests
{
    /// <summary>Shared set-up: a clean config, the EA's memory, a Discord listener, waiting.</summary>
    internal static class Fx
    {
        /// <summary>
        /// Removes config.json, its leftovers and 記録/, points the terminal base at an empty folder and
        /// saves a config with discovery off and no daily summary, changed by edit.
        /// </summary>
        public static AppConfig Config(Action<AppConfig> edit = null)
        {
            foreach (var f in Directory.GetFiles(AppConfig.Dir, "config.json*")) File.Delete(f);
            if (Directory.Exists(AppConfig.RecordDir)) Directory.Delete(AppConfig.RecordDir, true);
            Environment.SetEnvironmentVariable("MONITOR_TERMINAL_BASE", NewDir());
            var c = new AppConfig
            {
                auto_discover_masters = false,
                auto_discover_slaves = false,
                auto_discover_portable = false,
                daily_summary_time = "",
                stale_hold_seconds = 1,
                missing_hold_seconds = 1,
                notify_mt_window = false,
                auto_minimize_mt = false,
            };
            edit?.Invoke(c);
            c.Save();
            return c;
        }

        public static string NewDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "ctm-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static bool WaitFor(Func<bool> cond, int ms = 8000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                if (cond()) return true;
                Thread.Sleep(50);
            }
            return cond();
        }

        public static MonEvent Event(Monitor mon, string keyStart)
        {
            return mon.GetSnapshot().Events.Find(e => e.Key.StartsWith(keyStart, StringComparison.Ordinal));
        }

        /// <summary>MQL local time that is the given seconds old.</summary>
        public static long Time(int secondsAgo = 0)
        {
            return ShmReader.NowMqlLocal() - secondsAgo;
        }
    }

    /// <summary>The EA's side of a named memory: 4-byte length, then UTF-16 text.</summary>
    internal sealed class Shm : IDisposable
    {
        private readonly MemoryMappedFile _mmf;
        private readonly MemoryMappedViewAccessor _view;

        public Shm(string name)
        {
            _mmf = MemoryMappedFile.CreateNew(name, ShmReader.MapSize);
            _view = _mmf.CreateViewAccessor();
        }

        public void Write(string text)
        {
            var b = Encoding.Unicode.GetBytes(text);
            _view.WriteArray(4, b, 0, b.Length);
            _view.Write(0, b.Length);
        }

        public void Dispose()
        {
            _view.Dispose();
            _mmf.Dispose();
        }
    }

    /// <summary>A Discord webhook on 127.0.0.1 that records the posted contents.</summary>
    internal sealed class DiscordHook : IDisposable
    {
        private readonly HttpListener _http = new HttpListener();
        public readonly List<string> Posts = new List<string>();
        public readonly string Url;
        /// <summary>Answers 429 with this retry_after to the first requests while above 0.</summary>
        public int Refuse;

        public DiscordHook()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/hook/";
            _http.Prefixes.Add(Url);
            _http.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public List<string> Contents
        {
            get { lock (Posts) return new List<string>(Posts); }
        }

        private void Serve()
        {
            while (_http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _http.GetContext(); }
                catch (Exception) { return; }
                string body;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                if (Refuse > 0)
                {
                    Refuse--;
                    ctx.Response.StatusCode = 429;
                    var b = Encoding.UTF8.GetBytes("{\"retry_after\": 0.2}");
                    ctx.Response.OutputStream.Write(b, 0, b.Length);
                }
                else
                {
                    var d = (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(body);
                    lock (Posts) Posts.Add((string)d["content"]);
                    ctx.Response.StatusCode = 204;
                }
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            _http.Close();
        }
    }
}
