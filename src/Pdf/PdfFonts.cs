/*
 * Resolves one BaseFont for stamping page numbers and watermarks. It tries a fixed list of font
 * files in the Windows Fonts folder in order and falls back to Helvetica. Whichever font loads
 * first is kept in a static field and reused by every later call. Create wraps that font with a
 * size, style and colour.
 */
using System;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace TelvaRia.Pdf
{
    /// <summary>给 PDF 加文字/页码/水印时使用的中文字体。iTextSharp 自身带不了字库，需引入系统字体。</summary>
    public static class PdfFonts
    {
        /// <summary>
        /// A ",0" suffix picks the first face inside a .ttc collection; only the part before the
        /// comma is used for the existence check.
        /// </summary>
        private static readonly string[] Candidates =
        {
            "msyh.ttc,0",       // 微软雅黑
            "msyhbd.ttc,0",     // 微软雅黑 粗体
            "simhei.ttf",       // 黑体
            "simsun.ttc,0",     // 宋体
            "simkai.ttf",       // 楷体
            "arial.ttf",
        };

        private static BaseFont _cached;

        public static BaseFont ChineseBaseFont()
        {
            if (_cached != null) return _cached;
            // Double-checked locking on the candidate array: the second null test stops two
            // threads that passed the first check from both loading.
            lock (Candidates)
            {
                if (_cached != null) return _cached;
                var fontDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
                foreach (var candidate in Candidates)
                {
                    var file = candidate.Split(',')[0];
                    if (!File.Exists(Path.Combine(fontDir, file))) continue;
                    try
                    {
                        // IDENTITY_H with embedding set to true lets any Unicode glyph in the font
                        // be written.
                        _cached = BaseFont.CreateFont(Path.Combine(fontDir, candidate), BaseFont.IDENTITY_H, true);
                        return _cached;
                    }
                    catch (Exception ex)
                    {
                        // 字体本体在但读不出来（损坏/受保护）：换下一个，不能让加页码/水印直接瞎掉
                        Core.LogService.Instance.Warn("字体 " + file + " 加载失败，尝试下一个：" + ex.Message);
                    }
                }
                Core.LogService.Instance.Warn("未找到可用的中文系统字体，PDF 内中文可能显示为方框。");
                // Helvetica with CP1252 has no Chinese glyphs. It is still cached, so the folder
                // scan runs at most once per process.
                _cached = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
                return _cached;
            }
        }

        public static Font Create(float size, BaseColor color = null, int style = Font.NORMAL)
        {
            return new Font(ChineseBaseFont(), size, style, color ?? BaseColor.Black);
        }
    }
}
