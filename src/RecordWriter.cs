/*
 * Appends text to files from any thread under one lock, keeping per-file text that could not be
 * written. Each Append adds to that file's pending buffer and then tries to write every pending
 * file. A file leaves the buffer only once its whole buffered text was appended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CopyTradeMonitor
{
    /// <summary>
    /// 記録ファイルへの書き足し。どのスレッドから呼んでもよい。
    /// 書けなかった分（ほかのソフトがファイルを開いているなど）は取っておき、次の書き足しか Flush で書く。
    /// </summary>
    public static class RecordWriter
    {
        private static readonly object _lock = new object();
        // Text not yet written, per file, in the order it was appended.
        private static readonly Dictionary<string, StringBuilder> _pending = new Dictionary<string, StringBuilder>();

        public static void Append(string path, string text)
        {
            lock (_lock)
            {
                StringBuilder sb;
                if (!_pending.TryGetValue(path, out sb)) { sb = new StringBuilder(); _pending[path] = sb; }
                sb.Append(text);
                // Retries every file's pending text, not only this path's, so earlier failures get
                // another try on any append.
                WritePending();
            }
        }

        /// <summary>書けていない分をすべて書く（終了時）。</summary>
        public static void Flush()
        {
            lock (_lock) WritePending();
        }

        private static void WritePending()
        {
            // Loops over a copy, because a successful write removes its entry from _pending inside
            // the loop.
            foreach (var kv in new List<KeyValuePair<string, StringBuilder>>(_pending))
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(kv.Key));
                    File.AppendAllText(kv.Key, kv.Value.ToString(), new UTF8Encoding(false));
                    _pending.Remove(kv.Key);
                }
                catch (Exception) { }   // kept for the next Append or Flush
            }
        }
    }
}
