/*
 * Shared PDF input helpers and page-expression parsing. Open turns reader failures into two
 * readable exceptions: InvalidOperationException when the message mentions a password, IOException
 * otherwise. ParsePageRange gives a sorted, de-duplicated set of page numbers clamped to
 * 1..maxPage, used for selections. ParsePageOrder keeps the written order and any repeats, used
 * for reordering. A blank expression means every page in both parsers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace TelvaRia.Pdf
{
    /// <summary>
    /// Values filled by ReadInfo; Width and Height come from page 1 only, measured with rotation
    /// applied.
    /// </summary>
    public sealed class PdfInfo
    {
        public int PageCount { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool Encrypted { get; set; }
        public long FileSize { get; set; }
    }

    public static class PdfIO
    {
        /// <summary>打开 PDF，遇到打开密码时抛出可读的提示，绝不崩溃。</summary>
        public static PdfReader Open(string path, string password = null)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("找不到文件：" + path, path);
            try
            {
                // The password is sent as UTF-8 bytes; a null or empty password opens the file
                // without one.
                if (!string.IsNullOrEmpty(password))
                    return new PdfReader(path, Encoding.UTF8.GetBytes(password));
                return new PdfReader(path);
            }
            catch (Exception ex)
            {
                // Password failures are recognised only by the exception text containing the
                // English or Chinese word for password.
                var msg = (ex.Message ?? "").ToLowerInvariant();
                if (msg.Contains("password") || msg.Contains("密码"))
                    throw new InvalidOperationException("该 PDF 已设置打开密码，请输入正确密码后再处理。", ex);
                throw new IOException("无法打开 PDF（文件可能损坏或已加密）：" + ex.Message, ex);
            }
        }

        public static int PageCount(string path, string password = null)
        {
            using (var r = Open(path, password)) return r.NumberOfPages;
        }

        public static PdfInfo ReadInfo(string path, string password = null)
        {
            using (var r = Open(path, password))
            {
                // A page rotated 90° reports swapped dimensions here, e.g. portrait A4 comes back
                // about 842 × 595.
                var size = r.GetPageSizeWithRotation(1);
                return new PdfInfo
                {
                    PageCount = r.NumberOfPages,
                    Width = size.Width,
                    Height = size.Height,
                    Encrypted = r.IsEncrypted(),
                    FileSize = new FileInfo(path).Length
                };
            }
        }

        public static Rectangle PageRectangle(PdfReader reader, int pageNumber)
        {
            return reader.GetPageSizeWithRotation(pageNumber);
        }

        /// <summary>复制一页到目标文档。SmartCopy 能去重公共资源。</summary>
        public static void CopyPage(PdfSmartCopy copy, PdfReader reader, int pageNumber)
        {
            PdfImportedPage page = copy.GetImportedPage(reader, pageNumber);
            copy.AddPage(page);
        }

        /// <summary>解析页码表达式：「1, 3, 5-8」→ 去重排序后的页码数组。</summary>
        public static int[] ParsePageRange(string expression, int maxPage)
        {
            // SortedSet both sorts and removes repeats, e.g. "5-3, 1, 3" with maxPage 9 gives [1,
            // 3, 4, 5].
            var set = new SortedSet<int>();
            if (string.IsNullOrWhiteSpace(expression))
            {
                for (int i = 1; i <= maxPage; i++) set.Add(i);
                return ToArray(set);
            }
            // ASCII and full-width commas and semicolons all separate pieces; empty pieces are
            // dropped.
            var parts = expression.Split(new[] { ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var piece = part.Trim();
                // Requiring dash > 0 means "-3" is not a range; int.Parse reads it as -3, which
                // the 1..maxPage check then drops.
                int dash = piece.IndexOf('-');
                // Any piece that fails to parse, such as "a-3" or "5-", is skipped without
                // affecting the others.
                try
                {
                    if (dash > 0)
                    {
                        int from = int.Parse(piece.Substring(0, dash).Trim());
                        int to = int.Parse(piece.Substring(dash + 1).Trim());
                        // Reversed bounds are swapped, so "8-5" selects the same pages as "5-8".
                        if (from > to) { var tmp = from; from = to; to = tmp; }
                        // Bounds are clamped to the document: "0-3" with maxPage 2 gives 1, 2.
                        for (int i = Math.Max(1, from); i <= Math.Min(maxPage, to); i++) set.Add(i);
                    }
                    else
                    {
                        int one = int.Parse(piece);
                        if (one >= 1 && one <= maxPage) set.Add(one);
                    }
                }
                catch { /* 忽略非法片段 */ }
            }
            return ToArray(set);
        }

        private static int[] ToArray(SortedSet<int> set)
        {
            var arr = new int[set.Count];
            set.CopyTo(arr);
            return arr;
        }
        /// <summary>解析页面顺序：顺序敏感、允许重复，例如 3,1,2,5-7。</summary>
        public static int[] ParsePageOrder(string expression, int maxPage)
        {
            var list = new List<int>();
            if (string.IsNullOrWhiteSpace(expression))
            {
                for (int i = 1; i <= maxPage; i++) list.Add(i);
                return list.ToArray();
            }

            var parts = expression.Split(new[] { ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var piece = part.Trim();
                int dash = piece.IndexOf('-');
                try
                {
                    if (dash > 0)
                    {
                        int from = int.Parse(piece.Substring(0, dash).Trim());
                        int to = int.Parse(piece.Substring(dash + 1).Trim());
                        // A descending range walks backwards, so "7-5" adds 7, 6, 5. Out-of-range
                        // values are skipped but the walk continues: "0-2" with maxPage 5 adds 1,
                        // 2.
                        int step = from <= to ? 1 : -1;
                        for (int i = from; ; i += step)
                        {
                            if (i >= 1 && i <= maxPage) list.Add(i);
                            // Breaking after the check on i == to makes the end inclusive in both
                            // directions.
                            if (i == to) break;
                        }
                    }
                    else
                    {
                        int one = int.Parse(piece);
                        if (one >= 1 && one <= maxPage) list.Add(one);
                    }
                }
                catch { /* 忽略非法片段 */ }
            }

            // Unlike ParsePageRange, an order with no usable page is an error, because an empty
            // page list cannot produce a document.
            if (list.Count == 0)
                throw new ArgumentException("页面顺序无效，请按「3,1,2,5-7」的格式填写，页码不能超过总页数 " + maxPage + "。");

            return list.ToArray();
        }
    }
}
