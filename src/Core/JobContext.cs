/*
 * Carries per-job state between a running tool and its caller: the output folder, a cancellation
 * token, and lists of produced files and warnings that the tool fills as it goes. Progress and log
 * messages are forwarded to the callbacks passed to the constructor, which become no-ops when
 * null. JobResult is a plain holder for a finished job's outcome, with both lists initialised to
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TelvaRia.Core
{
    // 任务上下文：把进度 / 日志回报给调用方，并承载取消令牌
    public sealed class JobContext
    {
        public CancellationToken Token { get; private set; }
        public string OutputDirectory { get; private set; }
        public List<string> OutputFiles { get; private set; }
        public List<string> Warnings { get; private set; }

        private readonly Action<double, string> _progress;
        private readonly Action<string> _log;

        public JobContext(string outputDirectory, Action<double, string> progress,
            Action<string> log, CancellationToken token)
        {
            OutputDirectory = outputDirectory;
            // Empty delegates stand in for null callbacks, so every reporting method below can
            // invoke them directly.
            _progress = progress ?? delegate { };
            _log = log ?? delegate { };
            Token = token;
            OutputFiles = new List<string>();
            Warnings = new List<string>();
        }

        // 记录提醒（去重），并输出到日志
        public void Warn(string message)
        {
            // A repeated warning is stored only once but is logged every time.
            if (!Warnings.Contains(message)) { Warnings.Add(message); }
            _log("[提醒] " + message);
        }

        // current / total / 当前文件名
        public void Progress(int current, int total, string message)
        {
            // For example, current 3 of total 8 gives 37.5. A total of zero gives 0, and a current
            // beyond the total is capped at 100.
            double pct = total > 0 ? Math.Min(100.0, current * 100.0 / total) : 0;
            _progress(pct, message ?? string.Empty);
        }

        // 直接给百分比
        public void Percent(double value, string message)
        {
            // Clamped to 0–100, whatever the caller passes.
            _progress(Math.Max(0, Math.Min(100, value)), message ?? string.Empty);
        }

        public void Say(string message)
        {
            _log(message);
        }

        public void ThrowIfCancelled()
        {
            if (Token.IsCancellationRequested)
            {
                // Cancellation takes effect only where a tool calls this method, not in the middle
                // of a step.
                throw new OperationCanceledException("用户已取消任务。");
            }
        }
    }

    // 任务结果
    public sealed class JobResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public string ToolName { get; set; }
        public List<string> OutputFiles { get; set; }
        public List<string> Warnings { get; set; }
        public JobResult()
        {
            OutputFiles = new List<string>();
            Warnings = new List<string>();
        }
    }
}
