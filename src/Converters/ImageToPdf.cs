/*
 * Turns image files into PDFs in one of two modes: one PDF per image, or all images merged into
 * one PDF in list order. Both modes call AddPage to put a single image on a page. AddPage decodes
 * the file to PNG, sets the page size, then starts a new page and draws the image at an absolute
 * position. The PageSize choice decides whether each page takes the image's own size or uses a
 * fixed paper size with centered, fitted placement.
 */
using System;
using System.Collections.Generic;
using iTextSharp.text;
using iTextSharp.text.pdf;
using TelvaRia.Core;
using TelvaRia.Pdf;

namespace TelvaRia.Converters
{
    /// <summary>图片转 PDF：每张单独生成，或多图按列表顺序合并为一个 PDF。</summary>
    public static class ImageToPdf
    {
        /// <summary>
        /// This choice text is compared by exact string equality in AddPage, so it must match the
        /// option text offered for PageSize.
        /// </summary>
        private const string FitImage = "自适应图片";
        /// <summary>
        /// The margin in points on each side, used only for fixed paper sizes.
        /// </summary>
        private const float Margin = 36f;

        public static List<string> Convert(ToolRequest r)
        {
            RequestHelper.Validate(r, 1, ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".gif", ".tif", ".tiff");
            string sizeName = r.Get("PageSize", FitImage);

            // Only this exact option text selects merging. Any other value falls back to one PDF
            // per image.
            if (r.Get("ImageMode", "每张图片单独生成 PDF") == "多图合并为一个 PDF")
            {
                // The merged file is named from the current time to the second.
                string output = RequestHelper.NewOutputNamed(r,
                    "图片合并_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"), ".pdf");
                // 每张图片一页，页面尺寸在 AddPage 里逐页设定
                PdfFactory.WriteDocument(output, PdfFactory.PageSize(sizeName), 0, (doc, writer) =>
                    RequestHelper.ForEachFile(r, (file, index) => AddPage(doc, writer, file, sizeName), "图片转 PDF"));
                RequestHelper.Done(r, output);
            }
            else
            {
                // Each image gets its own output name taken from its source file, and a finished
                // record is made for each one.
                RequestHelper.ForEachFile(r, (file, index) =>
                {
                    string output = RequestHelper.NewOutput(r, file, ".pdf");
                    PdfFactory.WriteDocument(output, PdfFactory.PageSize(sizeName), 0, (doc, writer) =>
                        AddPage(doc, writer, file, sizeName));
                    RequestHelper.Done(r, output);
                }, "图片转 PDF");
            }
            // Returns every output path recorded for this request.
            return r.Context.OutputFiles;
        }

        /// <summary>
        /// Places one image on one fresh page of an open document.
        /// </summary>
        private static void AddPage(Document doc, PdfWriter writer, string file, string sizeName)
        {
            // 统一经 ImageService 解码为 PNG，WebP / GIF / TIFF 也能放进 PDF
            var img = Image.GetInstance(ImageService.DecodeToPng(file));
            Rectangle page;
            if (sizeName == FitImage)
            {
                // 页面与图片同尺寸（1 像素 = 1 pt），图片铺满整页
                page = new Rectangle(img.Width, img.Height);
                img.SetAbsolutePosition(0, 0);
            }
            else
            {
                // 固定纸张：等比缩放到页边距以内并居中
                page = PdfFactory.PageSize(sizeName);
                // ScaleToFit keeps the aspect ratio. The image is shrunk or grown until it just
                // fits inside the page minus the margins on both axes.
                img.ScaleToFit(page.Width - Margin * 2, page.Height - Margin * 2);
                // Centres the image on the page. For example, on a 595 pt wide page with a scaled
                // width of 523 pt, x = (595 − 523) / 2 = 36.
                img.SetAbsolutePosition((page.Width - img.ScaledWidth) / 2, (page.Height - img.ScaledHeight) / 2);
            }
            // 当前页还空着时 NewPage 只换尺寸，不会多出空白页
            doc.SetPageSize(page);
            doc.NewPage();
            // The image is drawn on the direct content at its absolute position, so the document's
            // own margins do not move it.
            writer.DirectContent.AddImage(img);
        }
    }
}
