/*
 * Page-level operations on PDFs: merge, split, extract, delete, rotate, reorder and white-margin
 * cropping. Split, Extract, DeletePages and Reorder first work out a list of page numbers, then
 * hand it to WritePages. WritePages reopens the source and copies those pages in that order
 * through PdfSmartCopy. Rotate and AutoCrop instead edit each page's dictionary in place through a
 * PdfStamper. Every operation registers its outputs with RequestHelper.Done and returns
 * r.Context.OutputFiles.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using TelvaRia.Core;

namespace TelvaRia.Pdf
{
    /// <summary>合并 / 拆分 / 提取 / 删除 / 旋转 / 重排 / 去白边。</summary>
    public static class PdfPageService
    {
        /// <summary>把多个 PDF 顺序合并为一个。</summary>
        public static List<string> Merge(ToolRequest r)
        {
            RequestHelper.Validate(r, 2, ".pdf");
            // The merged file is named by the current time down to the second.
            string outputFile = RequestHelper.NewOutputNamed(r,
                "合并结果_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"), ".pdf");

            r.Context.Say("开始合并 " + r.Files.Count + " 个 PDF …");
            // All inputs go into one stream, in r.Files order, with every page of each file.
            using (var fs = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
            {
                var doc = new Document();
                var copy = new PdfSmartCopy(doc, fs);
                doc.Open();
                int done = 0;
                foreach (var file in r.Files)
                {
                    r.Context.ThrowIfCancelled();
                    r.Context.Progress(++done, r.Files.Count, "正在合并：" + Path.GetFileName(file));
                    using (var reader = PdfIO.Open(file, RequestHelper.OpenPassword(r)))
                    {
                        for (int page = 1; page <= reader.NumberOfPages; page++)
                            copy.AddPage(copy.GetImportedPage(reader, page));
                    }
                    LogService.Instance.Info("已加入：" + Path.GetFileName(file));
                }
                // Closing the document finishes the PDF structure before the using block closes
                // the stream.
                doc.Close();
            }
            r.Context.Percent(100, "合并完成");
            RequestHelper.Done(r, outputFile);
            return r.Context.OutputFiles;
        }

        /// <summary>按每 N 页或自定义分组拆分为多个 PDF（每组一个文件）。</summary>
        public static List<string> Split(ToolRequest r)
        {
            RequestHelper.Validate(r, 1, ".pdf");
            string mode = r.Get("SplitMode", "每 N 页拆分");
            int perPages = Math.Max(1, r.GetInt("PerPages", 1));
            string groups = r.Get("RangeGroups", ""); // 例如 "1-3;4-8;9-10"

            RequestHelper.ForEachFile(r, (file, fileIndex) =>
            {
                using (var reader = PdfIO.Open(file, RequestHelper.OpenPassword(r)))
                {
                    int total = reader.NumberOfPages;
                    var groupsList = new List<int[]>();

                    // The mode is matched by its "自定义" prefix; any other value falls back to
                    // fixed-size chunks.
                    if (mode.StartsWith("自定义"))
                    {
                        if (string.IsNullOrWhiteSpace(groups))
                            throw new ArgumentException("选择了自定义范围分组，请填写范围组，例如：1-3;4-8;9-10");
                        // Groups are split on semicolons only, so a group can hold commas:
                        // "1-3;4,6" gives [1,2,3] and [4,6]. Groups may overlap.
                        var parts = groups.Split(new[] { ';', '；' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var part in parts)
                        {
                            var pages = PdfIO.ParsePageRange(part.Trim(), total);
                            // A group with no page inside the document is dropped rather than
                            // producing an empty file.
                            if (pages.Length > 0) groupsList.Add(pages);
                        }
                        if (groupsList.Count == 0)
                            throw new ArgumentException("范围组无效，请检查页码是否超过总页数 " + total + "。");
                    }
                    else
                    {
                        // Fixed-size chunks: 10 pages with perPages 4 give 1–4, 5–8 and 9–10.
                        for (int start = 1; start <= total; start += perPages)
                        {
                            int end = Math.Min(total, start + perPages - 1);
                            var pages = new int[end - start + 1];
                            for (int i = 0; i < pages.Length; i++) pages[i] = start + i;
                            groupsList.Add(pages);
                        }
                    }

                    int index = 0;
                    foreach (var pages in groupsList)
                    {
                        r.Context.ThrowIfCancelled();
                        index++;
                        r.Context.Progress(index, groupsList.Count,
                            "拆分第 " + index + "/" + groupsList.Count + " 份");
                        // The name uses only the first and last page, so a group [2,5,9] is named
                        // "_第2-9页".
                        string nameBase = Path.GetFileNameWithoutExtension(file) +
                            "_第" + pages[0] + "-" + pages[pages.Length - 1] + "页";
                        string outputFile = RequestHelper.NewOutputNamed(r, nameBase, ".pdf");
                        // WritePages reopens the file by path; the outer reader here only supplies
                        // the page count.
                        WritePages(file, outputFile, RequestHelper.OpenPassword(r), pages);
                        RequestHelper.Done(r, outputFile);
                    }
                }
            }, "拆分");

            return r.Context.OutputFiles;
        }

        /// <summary>提取指定页生成新 PDF。</summary>
        public static List<string> Extract(ToolRequest r)
        {
            RequestHelper.Validate(r, 1, ".pdf");
            string range = r.Get("Pages", "");
            RequestHelper.ForEachFile(r, (file, idx) =>
            {
                using (var reader = PdfIO.Open(file, RequestHelper.OpenPassword(r)))
                {
                    // A blank range selects every page, so Extract then copies the whole document.
                    int[] pages = PdfIO.ParsePageRange(range, reader.NumberOfPages);
                    if (pages.Length == 0)
                        throw new ArgumentException("页码范围无效，可用页码 1-" + reader.NumberOfPages + "。");
                    string outputFile = RequestHelper.NewOutputNamed(r,
                        Path.GetFileNameWithoutExtension(file) + "_提取页", ".pdf");
                    WritePages(file, outputFile, RequestHelper.OpenPassword(r), pages);
                    RequestHelper.Done(r, outputFile);
                }
            }, "提取页面");
            return r.Context.OutputFiles;
        }

        /// <summary>删除指定页后保存为新 PDF。</summary>
        public static List<string> DeletePages(ToolRequest r)
        {
            RequestHelper.Validate(r, 1, ".pdf");
            string range = r.Get("Pages", "");
            // A blank range is rejected up front, because ParsePageRange would read it as every
            // page.
            if (string.IsNullOrWhiteSpace(range))
                throw new ArgumentException("请填写要删除的页码，例如 2,5-7。");

            RequestHelper.ForEachFile(r, (file, idx) =>
            {
                using (var reader = PdfIO.Open(file, RequestHelper.OpenPassword(r)))
                {
                    int total = reader.NumberOfPages;
                    int[] removeSet = PdfIO.ParsePageRange(range, total);
                    if (removeSet.Length == 0)
                        throw new ArgumentException("要删除的页码无效。");
                    // removeSet is de-duplicated and inside 1..total, so a length of total means
                    // every page.
                    if (removeSet.Length >= total)
                        throw new ArgumentException("不能把全部页面都删除。");

                    var hash = new HashSet<int>(removeSet);
                    var keep = new List<int>();
                    for (int i = 1; i <= total; i++) if (!hash.Contains(i)) keep.Add(i);

                    string outputFile = RequestHelper.NewOutputNamed(r,
                        Path.GetFileNameWithoutExtension(file) + "_已删页", ".pdf");
                    WritePages(file, outputFile, RequestHelper.OpenPassword(r), keep.ToArray());
                    RequestHelper.Done(r, outputFile);
                }
            }, "删除页面");

            return r.Context.OutputFiles;
        }

        /// <summary>旋转指定页（页码范围留空代表全部）。</summary>
        public static List<string> Rotate(ToolRequest r)
        {
            RequestHelper.Validate(r, 1, ".pdf");
            int angle = r.GetInt("Angle", 90);
            // Any angle other than 90, 180 or 270 becomes 90.
            if (angle != 90 && angle != 180 && angle != 270) angle = 90;
            string range = r.Get("Pages", "");

            RequestHelper.ForEachFile(r, (file, idx) =>
            {
                string outputFile = RequestHelper.NewOutput(r, file, "_旋转" + angle + ".pdf");
                using (var reader = PdfIO.Open(file, RequestHelper.OpenPassword(r)))
                using (var fs = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
                {
                    var stamper = new PdfStamper(reader, fs);
                    int total = reader.NumberOfPages;
                    int[] pages = PdfIO.ParsePageRange(range, total);
                    foreach (int pageNo in pages)
                    {
                        var pageDict = reader.GetPageN(pageNo);
                        var rotateObj = pageDict.GetAsNumber(PdfName.Rotate);
                        // The new angle adds to the existing /Rotate, e.g. 270 + 180 becomes 90
                        // after mod 360.
                        int current = rotateObj == null ? 0 : rotateObj.IntValue;
                        // This edits the reader's page dictionary; the stamper writes the change
                        // when it closes.
                        pageDict.Put(PdfName.Rotate, new PdfNumber((current + angle) % 360));
                    }
                    stamper.Close();
                }
                RequestHelper.Done(r, outputFile);
            }, "旋转页面");

            return r.Context.OutputFiles;
        }

        /// <summary>按照指定顺序重排/重复/倒序输出页面。例如 3,1,2,4-6。</summary>
        public static List<string> Reorder(ToolRequest r)
        {
            RequestHelper.Validate(r, 1, ".pdf");
            string order = r.Get("Order", "");
            if (string.IsNullOrWhiteSpace(order))
                throw new ArgumentException("请填写新的页面顺序，例如 3,1,2,4-6。");

            RequestHelper.ForEachFile(r, (file, idx) =>
            {
                using (var reader = PdfIO.Open(file, RequestHelper.OpenPassword(r)))
                {
                    int[] pages = PdfIO.ParsePageOrder(order, reader.NumberOfPages);
                    string outputFile = RequestHelper.NewOutput(r, file, "_已重排.pdf");
                    WritePages(file, outputFile, RequestHelper.OpenPassword(r), pages);
                    RequestHelper.Done(r, outputFile);
                }
            }, "重排页面");

            return r.Context.OutputFiles;
        }

        /// <summary>自动去除页面白边（扫描件常用）：只写 CropBox，不做 OCR。</summary>
        public static List<string> AutoCrop(ToolRequest r)
        {
            RequestHelper.Validate(r, 1, ".pdf");
            // Clamped ranges: threshold 160–254, padding 0–80 pixels, and render resolution 50–200
            // dpi.
            int threshold = Math.Max(160, Math.Min(254, r.GetInt("Threshold", 245)));
            int paddingPx = Math.Max(0, Math.Min(80, r.GetInt("Padding", 8)));
            double dpi = Math.Max(50, Math.Min(200, r.GetInt("CropDpi", 100)));
            string range = r.Get("Pages", "");

            RequestHelper.ForEachFile(r, (file, idx) =>
            {
                string outputFile = RequestHelper.NewOutput(r, file, "_去白边.pdf");
                // Two passes with one reader: first render and measure the pages, then open a
                // stamper and write every collected box.
                var rects = new Dictionary<int, float[]>();

                using (var reader = PdfIO.Open(file, RequestHelper.OpenPassword(r)))
                {
                    int total = reader.NumberOfPages;
                    int[] pages = PdfIO.ParsePageRange(range, total);
                    int done = 0;
                    foreach (int pageNo in pages)
                    {
                        r.Context.ThrowIfCancelled();
                        r.Context.Progress(++done, pages.Length, "分析白边：第 " + pageNo + " 页");
                        // Uses the unrotated page size, because the result goes into CropBox and
                        // MediaBox, which use unrotated page coordinates.
                        var pageRect = reader.GetPageSize(pageNo);
                        using (var bmp = PdfRenderer.Render(reader, pageNo, dpi))
                        {
                            // dpi / 72 gives pixels per point; at 100 dpi that is about 1.389.
                            var box = FindContentBox(bmp, pageRect, (float)(dpi / 72.0), threshold, paddingPx);
                            // A null box leaves that page's existing boxes unchanged.
                            if (box != null) rects[pageNo] = box;
                        }
                    }

                    LogService.Instance.Info("共 " + rects.Count + " 页检测到可裁剪白边。");
                    using (var fs = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
                    {
                        var stamper = new PdfStamper(reader, fs);
                        foreach (var kv in rects)
                        {
                            float[] box = kv.Value;
                            var pageDict = reader.GetPageN(kv.Key);
                            pageDict.Put(PdfName.Cropbox, new PdfRectangle(box[0], box[1], box[2], box[3]));
                            // MediaBox is set to the same rectangle as CropBox, so the page itself
                            // shrinks to the content area.
                            pageDict.Put(PdfName.Mediabox, new PdfRectangle(box[0], box[1], box[2], box[3]));
                        }
                        stamper.Close();
                    }
                }
                RequestHelper.Done(r, outputFile);
            }, "去除白边");

            return r.Context.OutputFiles;
        }

        /// <summary>
        /// Finds the bounding box of every pixel with any channel darker than the threshold. It
        /// pads that box and converts it to PDF points. It returns null for a blank page, a box
        /// that already fills the image, or a result under 10 points on either side.
        /// </summary>
        private static float[] FindContentBox(System.Drawing.Bitmap bmp, Rectangle rect, float scale, int threshold, int paddingPx)
        {
            int width = bmp.Width, height = bmp.Height;
            int left = width, top = height, right = -1, bottom = -1;

            var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
                ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            try
            {
                int stride = Math.Abs(data.Stride);
                var buffer = new byte[stride * height];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);
                byte min = (byte)threshold;
                for (int y = 0; y < height; y++)
                {
                    int row = y * stride;
                    for (int x = 0; x < width; x++)
                    {
                        int idx = row + x * 3;
                        // Threshold 245 ignores a near-white pixel (250,250,250) but counts
                        // (240,250,250), because any one darker channel makes it content.
                        if (buffer[idx] < min || buffer[idx + 1] < min || buffer[idx + 2] < min)
                        {
                            if (x < left) left = x;
                            if (x > right) right = x;
                            if (y < top) top = y;
                            if (y > bottom) bottom = y;
                        }
                    }
                }
            }
            finally
            {
                bmp.UnlockBits(data);
            }

            // right still at −1 means no content pixel was found.
            if (right < 0) return null;

            left = Math.Max(0, left - paddingPx);
            top = Math.Max(0, top - paddingPx);
            right = Math.Min(width - 1, right + paddingPx);
            bottom = Math.Min(height - 1, bottom + paddingPx);
            // A padded box within 2 pixels of every edge leaves no margin worth removing.
            if (left < 2 && top < 2 && right > width - 3 && bottom > height - 3) return null;

            // Pixel rows run top-down and PDF y runs bottom-up, so y is measured down from
            // rect.Top. With scale 100/72, pixel column 100 lands 72 points right of rect.Left.
            float x0 = rect.Left + left / scale;
            float y0 = rect.Top - (bottom / scale);
            float x1 = rect.Left + (right + 1) / scale;
            float y1 = rect.Top - (top / scale);
            if (x1 - x0 < 10 || y1 - y0 < 10) return null;
            return new[] { x0, y0, x1, y1 };
        }

        /// <summary>
        /// Reopens the input and copies pages in the given order. A repeated number repeats its
        /// page and numbers outside the document are skipped.
        /// </summary>
        private static void WritePages(string input, string output, string password, int[] pages)
        {
            using (var reader = PdfIO.Open(input, password))
            using (var fs = new FileStream(output, FileMode.Create, FileAccess.Write))
            {
                var doc = new Document();
                var copy = new PdfSmartCopy(doc, fs);
                doc.Open();
                foreach (int p in pages)
                    if (p >= 1 && p <= reader.NumberOfPages)
                        copy.AddPage(copy.GetImportedPage(reader, p));
                doc.Close();
            }
        }
    }
}
