/*
 * Runs one tool synchronously on the caller's thread and turns its outcome into a JobResult. A
 * fresh JobContext is attached to the request before Execute, so request helpers that report
 * outputs, progress and cancellation all see it. Every exception is caught and converted into a
 * failed result rather than escaping to the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TelvaRia.Core
{
    /// <summary>任务执行器：在调用方线程中执行功能，统一进度、取消、日志与异常。</summary>
    public static class JobRunner
    {
        public static JobResult Run(ToolItem tool, ToolRequest request, Action<double, string> onProgress, Action<string> onLog, CancellationToken token)
        {
            var result = new JobResult { ToolName = tool.Name };
            var context = new JobContext(request.OutputDirectory, onProgress, onLog, token);
            // This must happen before Execute, because request helpers such as Done and
            // ForEachFile read r.Context.
            request.Context = context;

            LogService.Instance.Separator();
            LogService.Instance.Info("开始执行：" + tool.Name + "（" + request.Files.Count + " 个文件）");
            try
            {
                onProgress(0, "准备中…");
                tool.Execute(request);
                onProgress(100, "处理完成");
                result.Success = true;
                // Outputs are taken from the context list that RequestHelper.Done fills, and are
                // copied into new lists for the result.
                result.OutputFiles = new List<string>(context.OutputFiles);
                result.Warnings = new List<string>(context.Warnings);
                LogService.Instance.Success(tool.Name + " 完成，共生成 " + result.OutputFiles.Count + " 个文件。");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported without calling onLog, unlike the general failure path
                // below.
                result.Success = false;
                result.Error = "任务已取消。";
                LogService.Instance.Warn("用户取消了任务。");
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Error = ExceptionHelper.Friendly(ex);
                LogService.Instance.Error(tool.Name + " 失败：" + result.Error);
                onLog("[失败] " + result.Error);
            }
            return result;
        }
    }
}
