/*
 * Shows a preview window for one file. PDFs are rendered one page at a time at an adjustable DPI,
 * and any other file is decoded once to PNG and shown as a single image. The current page and DPI
 * are the state that the navigation and zoom handlers change before they call LoadCurrentPage to
 * render again.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using TelvaRia.Core;
using TelvaRia.Pdf;

namespace TelvaRia.Views
{
    public partial class PreviewWindow : Window
    {
        private readonly string _path;
        private readonly bool _isPdf;
        private readonly int _pageCount;
        private int _page = 1;
        /// <summary>
        /// Zoom moves in steps of 30 within 60..300: 110 goes up to 290 and then clamps to 300, and
        /// goes down to 80 and then clamps to 60.
        /// </summary>
        private double _dpi = 110;

        public PreviewWindow(string path)
        {
            InitializeComponent();
            _path = path;
            _isPdf = string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);
            // Non-PDF files count as one page, so the next button stays disabled.
            _pageCount = _isPdf ? PdfIO.PageCount(path) : 1;
            TitleText.Text = "预览：" + Path.GetFileName(path);
            LoadCurrentPage();
        }

        private void LoadCurrentPage()
        {
            // For images, _page and _dpi are not used, so a zoom click only decodes the same image
            // again.
            if (!_isPdf)
            {
                BtnPrev.IsEnabled = false;
                BtnNext.IsEnabled = false;
                PageInfoText.Text = "图片文件";
                SetImage(ImageService.DecodeToPng(_path));
                return;
            }
            byte[] png = PdfRenderer.RenderToPngBytes(_path, _page, _dpi);
            SetImage(png);
            PageInfoText.Text = "第 " + _page + " / " + _pageCount + " 页 · " + (int)_dpi + " DPI";
            BtnPrev.IsEnabled = _page > 1;
            BtnNext.IsEnabled = _page < _pageCount;
        }

        private void SetImage(byte[] pngBytes)
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the bitmap no longer depends on the
            // stream afterward.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = new MemoryStream(pngBytes);
            bi.EndInit();
            PreviewImage.Source = bi;
        }

        private void Prev_Click(object sender, RoutedEventArgs e) { if (_page > 1) { _page--; LoadCurrentPage(); } }

        private void Next_Click(object sender, RoutedEventArgs e) { if (_page < _pageCount) { _page++; LoadCurrentPage(); } }

        private void ZoomIn_Click(object sender, RoutedEventArgs e) { _dpi = Math.Min(300, _dpi + 30); LoadCurrentPage(); }

        private void ZoomOut_Click(object sender, RoutedEventArgs e) { _dpi = Math.Max(60, _dpi - 30); LoadCurrentPage(); }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
