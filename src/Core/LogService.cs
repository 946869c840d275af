/*
 * Provides a thread-safe singleton log. Each call formats a timestamped line and, under a lock,
 * appends it to an in-memory buffer and to run.log. It then raises MessageAdded outside the lock.
 * Snapshot and Clear touch only the buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TelvaRia.Core
{
    /// <summary>统一日志：写入内存缓冲（供运行日志页面）与本地文件 run.log。线程安全。</summary>
    public sealed class LogService
    {
        private static readonly Lazy<LogService> Lazy = new Lazy<LogService>(() => new LogService());
        public static LogService Instance { get { return Lazy.Value; } }

        /// <summary>有新日志时触发，参数为格式化好的一行。</summary>
        public event Action<string> MessageAdded;

        private readonly object _sync = new object();
        private readonly List<string> _buffer = new List<string>();

        private LogService() { }

        public void Info(string msg) { Write("信息", msg); }
        public void Success(string msg) { Write("成功", msg); }
        public void Warn(string msg) { Write("提醒", msg); }
        public void Error(string msg) { Write("失败", msg); }
        public void Separator() { Write("----", "------------------------------------------------------------"); }

        private void Write(string level, string msg)
        {
            string line = string.Format("[{0:HH:mm:ss}] [{1}] {2}", DateTime.Now, level, msg);
            lock (_sync)
            {
                _buffer.Add(line);
                // Caps the buffer at 800 lines: the 801st entry evicts the oldest, so Snapshot
                // never returns more than 800.
                if (_buffer.Count > 800) _buffer.RemoveAt(0);
                try
                {
                    // The file is written as UTF-8 without a BOM and is never trimmed by Clear.
                    // Any IO error is swallowed.
                    File.AppendAllText(Path.Combine(AppSettings.DataDirectory, "run.log"), line + Environment.NewLine, new UTF8Encoding(false));
                }
                catch { /* 日志写入失败不影响主流程 */ }
            }
            // The event is raised after leaving the lock, on the writer's thread. Concurrent
            // writers can therefore deliver lines to subscribers in a different order than the
            // buffer holds them.
            var handler = MessageAdded;
            if (handler != null)
            {
                try { handler(line); } catch { /* 订阅者异常不影响主流程 */ }
            }
        }

        public string[] Snapshot()
        {
            lock (_sync) { return _buffer.ToArray(); }
        }

        public void Clear()
        {
            lock (_sync) { _buffer.Clear(); }
        }
    }
}
