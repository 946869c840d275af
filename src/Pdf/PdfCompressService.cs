/*
 * Compresses each input PDF by rendering its pages to JPEG at a DPI and quality chosen from a
 * named level, with numeric options able to override them within fixed ranges. Every file then
 * goes through PdfRasterWriter. Its size before and after and the percentage saved are reported,
 * and the output path is handed to RequestHelper.Done. The method returns the context's
 * OutputFiles list instead of building a list of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TelvaRia.Core;

namespace TelvaRia.Pdf
{
    /// <summary>
    /// 压缩 PDF。
    ///
    /// 核心原理：把 PDF 的每一页用组件渲染成图片，再用 JPEG 写回 PDF。
    /// 这对「扫描件 / 图片型 PDF」能显著变小。
    /// 代价：文字将不再可选中。
    ///
    /// 档位说明：
    ///   轻度 — 渲染 200 DPI + JPEG 质量 88，文字基本看不出差别。
    ///   普通 — 渲染 150 DPI + JPEG 质量 75（推荐，体积和清晰度平衡）。
    ///   强力 — 渲染 110 DPI + JPEG 质量 55，体积最小但会有轻微噪点。
    /// </summary>
    public static class PdfCompressService
    {
        public static List<string> Compress(ToolRequest r)
        {
            RequestHelper.Validate(r, 1, ".pdf");
            string level = r.Get("Level", "普通");
            double dpi; int quality;
            switch (level)
            {
                case "轻度": dpi = 200; quality = 88; break;
                case "强力": dpi = 110; quality = 55; break;
                // Any Level text other than the two named ones gets these values, but the raw text
                // is still shown in messages and used in the file suffix; for example Level "极限"
                // gives 150 DPI, quality 75 and "_极限压缩.pdf".
                default:     dpi = 150; quality = 75; break;   // 普通
            }

            // 允许从参数覆盖（自定义模式）
            int customDpi = r.GetInt("Dpi", 0);
            int customQuality = r.GetInt("Quality", 0);
            // A value of 0 means the option was not given, and out-of-range values are dropped
            // silently: Dpi 300 replaces the preset, while Dpi 40 or Quality 10 keeps it.
            if (customDpi >= 50 && customDpi <= 600) dpi = customDpi;
            if (customQuality >= 20 && customQuality <= 100) quality = customQuality;
            int maxWidth = r.GetInt("MaxWidth", 0);
            // Zero or negative means no width limit; positive values are clamped to 400..6000, so
            // 100 becomes 400 and 8000 becomes 6000.
            if (maxWidth > 0)
                maxWidth = Math.Max(400, Math.Min(6000, maxWidth));

            r.Context.Say("压缩档位：" + level + "，渲染清晰度 " + dpi + " DPI，JPEG 质量 " + quality +
                (maxWidth > 0 ? "，最大宽度 " + maxWidth + " px" : ""));
            r.Context.Say("提示：压缩结果为图片型 PDF（文字不可选中），适合传阅/发送；需要可复制文字请保留原文件。");

            RequestHelper.ForEachFile(r, delegate (string file, int idx)
            {
                string output = RequestHelper.NewOutput(r, file, "_" + level + "压缩.pdf");
                long before = new FileInfo(file).Length;

                PdfRasterWriter.Write(file, output, RequestHelper.OpenPassword(r),
                    dpi, quality, maxWidth, null, r.Context);

                long after = new FileInfo(output).Length;
                // Example: 2,000,000 bytes down to 500,000 gives 75.0%; a larger output gives a
                // negative value, which Math.Max shows as 0.0%.
                double reduce = before > 0 ? (1d - (double)after / before) * 100 : 0;
                r.Context.Say(string.Format("{0}：{1} → {2}（体积减少 {3:F1}%）",
                    Path.GetFileName(file),
                    FileHelper.FormatSize(before),
                    FileHelper.FormatSize(after),
                    Math.Max(0, reduce)));
                RequestHelper.Done(r, output);
            }, "压缩 PDF");

            return r.Context.OutputFiles;
        }
    }
}
