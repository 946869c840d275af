/*
 * Holds the fixed tool list. Each entry has an id, display text, category, accepted extensions,
 * the method to run and the parameters to show. ByCategory filters the list for display and keeps
 * the list order. The Tool helper builds each entry: it adds an open-password parameter to PDF
 * tools and marks only the merge tool as needing several files.
 */
using System.Collections.Generic;
using System.Linq;
using TelvaRia.Converters;
using TelvaRia.Pdf;

namespace TelvaRia.Core
{
    /// <summary>功能清单：主窗口按分类渲染按钮，参数窗口按 Parameters 生成控件。</summary>
    public static class ToolRegistry
    {
        /// <summary>
        /// Shared by every PDF tool. Tool recognises PDF input by reference equality with this
        /// exact array, so a new array holding ".pdf" would not get the password parameter.
        /// </summary>
        private static readonly string[] Pdf = { ".pdf" };
        private static readonly string[] Positions = { "居中", "平铺", "左上", "右上", "左下", "右下", "上方居中", "下方居中" };
        /// <summary>
        /// The same as Positions but without the tiling entry, because image watermarks offer no
        /// tiled placement.
        /// </summary>
        private static readonly string[] ImagePositions = { "居中", "左上", "右上", "左下", "右下", "上方居中", "下方居中" };

        /// <summary>
        /// Tools in display order. Every tool that reads PDF input also takes the open password.
        /// </summary>
        private static readonly List<ToolItem> All = new List<ToolItem>
        {
            // ===== 转 PDF =====
            Tool("office2pdf", "Office 转 PDF", "Word / Excel / PPT 转 PDF，不依赖本机 Office", ToolCategory.ToPdf,
                new[] { ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx" }, OfficeToPdf.Convert,
                ParameterDef.Number("OfficeMargin", "页边距（pt）", "36", "10 ~ 100")),
            Tool("txt2pdf", "TXT 转 PDF", "文本文件排版为 PDF，支持中文", ToolCategory.ToPdf,
                new[] { ".txt", ".log", ".csv", ".md" }, TextToPdf.Convert,
                ParameterDef.Choice("PageSize", "纸张大小", "A4", new[] { "A4", "A3", "A5", "B5", "Letter" }),
                ParameterDef.Number("FontSize", "字号（pt）", "12", "6 ~ 72")),
            Tool("img2pdf", "图片转 PDF", "JPG / PNG / WebP 等图片转 PDF，可多图合并", ToolCategory.ToPdf,
                new[] { ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".gif", ".tif", ".tiff" }, ImageToPdf.Convert,
                ParameterDef.Choice("ImageMode", "生成方式", "每张图片单独生成 PDF", new[] { "每张图片单独生成 PDF", "多图合并为一个 PDF" }),
                ParameterDef.Choice("PageSize", "纸张大小", "自适应图片", new[] { "自适应图片", "A4", "A3", "A5", "B5", "Letter" })),

            // ===== PDF 转出 =====
            Tool("pdf2word", "PDF 转 Word", "文字型 PDF 转可编辑 docx，扫描件可本地 OCR", ToolCategory.FromPdf, Pdf, PdfToWord.Convert,
                ParameterDef.Check("UseOcr", "扫描页使用 OCR", true, "需放置本地 OCR 引擎；没有时保留页面图像")),
            Tool("pdf2img", "PDF 转图片", "每页导出为 JPG 或 PNG", ToolCategory.FromPdf, Pdf, PdfToImage.Convert,
                ParameterDef.Choice("ImageFormat", "图片格式", "JPG", new[] { "JPG", "PNG" }),
                ParameterDef.Number("OutDpi", "清晰度（DPI）", "150", "72 ~ 600"),
                ParameterDef.Text("Pages", "页码范围", "", "例如 1,3,5-8；留空表示全部页")),
            Tool("pdf2txt", "PDF 提取文字", "提取文字层保存为 TXT", ToolCategory.FromPdf, Pdf, PdfToText.Convert),

            // ===== 页面工具 =====
            Tool("compress", "压缩 PDF", "按档位重新渲染压缩，适合发送传阅", ToolCategory.PageTools, Pdf, PdfCompressService.Compress,
                ParameterDef.Choice("Level", "压缩档位", "普通", new[] { "轻度", "普通", "强力" }),
                ParameterDef.Number("Dpi", "自定义 DPI", "0", "50 ~ 600；0 表示按档位"),
                ParameterDef.Number("Quality", "自定义 JPEG 质量", "0", "20 ~ 100；0 表示按档位"),
                ParameterDef.Number("MaxWidth", "最大宽度（像素）", "0", "400 ~ 6000；0 表示不限制")),
            Tool("merge", "合并 PDF", "多个 PDF 按列表顺序合并为一个", ToolCategory.PageTools, Pdf, PdfPageService.Merge),
            Tool("split", "拆分 PDF", "每 N 页拆分，或按自定义范围分组", ToolCategory.PageTools, Pdf, PdfPageService.Split,
                ParameterDef.Choice("SplitMode", "拆分方式", "每 N 页拆分", new[] { "每 N 页拆分", "自定义范围分组" }),
                ParameterDef.Number("PerPages", "每份页数", "1"),
                ParameterDef.Text("RangeGroups", "范围组", "", "自定义分组时填写，例如 1-3;4-8;9-10")),
            Tool("extract", "提取页面", "提取指定页生成新 PDF", ToolCategory.PageTools, Pdf, PdfPageService.Extract,
                ParameterDef.Text("Pages", "页码范围", "", "例如 1,3,5-8；留空表示全部页")),
            Tool("delete", "删除页面", "删除指定页后另存", ToolCategory.PageTools, Pdf, PdfPageService.DeletePages,
                ParameterDef.Text("Pages", "要删除的页码 *", "", "例如 2,5-7")),
            Tool("rotate", "旋转页面", "按 90 / 180 / 270 度旋转页面", ToolCategory.PageTools, Pdf, PdfPageService.Rotate,
                ParameterDef.Choice("Angle", "旋转角度", "90", new[] { "90", "180", "270" }),
                ParameterDef.Text("Pages", "页码范围", "", "留空表示全部页")),
            Tool("reorder", "重排页面", "按新顺序输出，可重复、可倒序", ToolCategory.PageTools, Pdf, PdfPageService.Reorder,
                ParameterDef.Text("Order", "新的页面顺序 *", "", "例如 3,1,2,4-6")),
            Tool("autocrop", "去除白边", "自动裁掉页面四周空白", ToolCategory.PageTools, Pdf, PdfPageService.AutoCrop,
                ParameterDef.Number("Threshold", "白色阈值", "245", "160 ~ 254，越小裁得越多"),
                ParameterDef.Number("Padding", "保留边距（像素）", "8", "0 ~ 80"),
                ParameterDef.Number("CropDpi", "分析清晰度（DPI）", "100", "50 ~ 200"),
                ParameterDef.Text("Pages", "页码范围", "", "留空表示全部页")),

            // ===== 安全工具 =====
            Tool("setpwd", "设置密码", "设置打开密码与权限密码", ToolCategory.Security, Pdf, PdfSecurityService.SetPassword,
                ParameterDef.Password("UserPassword", "打开密码", "可留空：只限制权限"),
                ParameterDef.Password("OwnerPassword", "权限密码", "留空将自动生成"),
                ParameterDef.Check("ForbidCopy", "禁止复制文字", false)),
            Tool("removepwd", "移除密码", "用已知密码另存为无密码 PDF", ToolCategory.Security, Pdf, PdfSecurityService.RemovePassword,
                ParameterDef.Password("SourcePassword", "原密码", "只有权限密码的文件可留空")),
            Tool("textwm", "文字水印", "给页面加文字水印，可平铺", ToolCategory.Security, Pdf, PdfWatermarkService.AddTextWatermark,
                ParameterDef.Text("WmText", "水印文字 *", "示例工坊专用"),
                ParameterDef.Number("FontSize", "字号", "48", "8 ~ 200"),
                ParameterDef.Number("Opacity", "不透明度", "0.25", "0.03 ~ 1"),
                ParameterDef.Number("Angle", "角度", "45"),
                ParameterDef.Choice("Position", "位置", "居中", Positions),
                ParameterDef.Choice("WmColor", "颜色", "浅灰", new[] { "浅灰", "红色", "蓝色", "黑色", "白色" }),
                ParameterDef.Check("UnderText", "放在正文下方", true),
                ParameterDef.Text("Pages", "页码范围", "", "留空表示全部页")),
            Tool("imagewm", "图片水印", "给页面加图片 / Logo 水印", ToolCategory.Security, Pdf, PdfWatermarkService.AddImageWatermark,
                ParameterDef.Text("ImagePath", "水印图片 *", "", "JPG / PNG / BMP / WebP"),
                ParameterDef.Number("WmScale", "宽度占页面（%）", "40", "5 ~ 200"),
                ParameterDef.Number("Opacity", "不透明度", "0.30", "0.03 ~ 1"),
                ParameterDef.Number("Angle", "角度", "0"),
                ParameterDef.Choice("Position", "位置", "居中", ImagePositions),
                ParameterDef.Check("UnderText", "放在正文下方", true),
                ParameterDef.Text("Pages", "页码范围", "", "留空表示全部页")),
            Tool("pagenum", "添加页码", "批量添加页码，格式可自定义", ToolCategory.Security, Pdf, PdfPageNumberService.AddPageNumbers,
                ParameterDef.Choice("NumPosition", "页码位置", "页面底部居中",
                    new[] { "页面底部居中", "页面底部左侧", "页面底部右侧", "页面顶部左侧", "页面顶部居中", "页面顶部右侧" }),
                ParameterDef.Number("NumFontSize", "字号", "12", "6 ~ 72"),
                ParameterDef.Number("StartNumber", "起始页码", "1"),
                ParameterDef.Text("NumFormat", "页码格式", "第 {n} 页", "{n} 为页码，{t} 为总页数"),
                ParameterDef.Check("SkipFirst", "首页不加页码", false),
                ParameterDef.Number("NumMargin", "边距（pt）", "28", "5 ~ 100"),
                ParameterDef.Text("Pages", "页码范围", "", "留空表示全部页")),
            Tool("removewm", "去除水印", "把浅色水印清成白色（结果为图片型 PDF）", ToolCategory.Security, Pdf, PdfWatermarkService.RemoveWatermark,
                ParameterDef.Number("Threshold", "浅色阈值", "205", "150 ~ 250"),
                ParameterDef.Number("WmDpi", "清晰度（DPI）", "150", "72 ~ 400"),
                ParameterDef.Number("WmQuality", "JPEG 质量", "88", "40 ~ 100")),
        };

        /// <summary>
        /// Returns a new list each call, in the order of All.
        /// </summary>
        public static List<ToolItem> ByCategory(ToolCategory category)
        {
            return All.Where(t => t.Category == category).ToList();
        }

        private static ToolItem Tool(string id, string name, string description, ToolCategory category,
            string[] extensions, ToolAction execute, params ParameterDef[] parameters)
        {
            var list = new List<ParameterDef>(parameters);
            // Reference comparison, not content comparison. The password is added after the tool's
            // own parameters, so it always appears last.
            if (extensions == Pdf)
                list.Add(ParameterDef.Password("OpenPassword", "打开密码", "PDF 设有打开密码时填写"));
            return new ToolItem
            {
                Id = id,
                Name = name,
                Description = description,
                Category = category,
                Extensions = extensions,
                RequireMultiple = id == "merge",
                Execute = execute,
                Parameters = list.ToArray()
            };
        }
    }
}
