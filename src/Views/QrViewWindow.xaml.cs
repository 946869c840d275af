/*
 * A dialog that shows one QR image, looked up by file name, with a title, subtitle and hint. It
 * offers a copy button only when copy text is given. If the image cannot be set, the image is
 * hidden and a missing-image hint is shown instead.
 */
using System.Windows;
using TelvaRia.Core;

namespace TelvaRia.Views
{
    public partial class QrViewWindow : Window
    {
        private readonly string _copyText;

        /// <param name="title">窗口标题（如"打赏 · 微信"）</param>
        /// <param name="resourcePath">素材路径（Resources/qr_shipinhao.png）</param>
        /// <param name="subtitle">小标题</param>
        /// <param name="hint">底部提示文字</param>
        /// <param name="copyText">可复制的内容（如微信号 / 抖音号）；为空则不显示复制按钮</param>
        public QrViewWindow(string title, string resourcePath, string subtitle, string hint, string copyText)
        {
            InitializeComponent();
            _copyText = copyText;
            Title = title + " · 陈工全能 PDF 工具箱";
            TitleText.Text = title;
            SubtitleText.Text = subtitle ?? string.Empty;
            HintText.Text = hint ?? string.Empty;
            // The copy panel is collapsed for null or empty text, so Copy_Click can only run when
            // there is text to copy.
            CopyPanel.Visibility = string.IsNullOrEmpty(copyText) ? Visibility.Collapsed : Visibility.Visible;

            // Only the file-name part reaches BrandAssets.TrySet, so "Resources/qr_douyin.png"
            // becomes "qr_douyin.png"; a null or empty path skips TrySet and shows the missing
            // hint.
            string name = System.IO.Path.GetFileName(resourcePath ?? string.Empty);
            if (!string.IsNullOrEmpty(name) && BrandAssets.TrySet(QrImage, name))
            {
                MissingHint.Visibility = Visibility.Collapsed;
            }
            else
            {
                QrImage.Visibility = Visibility.Collapsed;
                MissingHint.Visibility = Visibility.Visible;
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            string err;
            // On failure CopyText reports false with a reason in err, and that reason is shown
            // next to the text so the user can copy it by hand.
            if (BrandAssets.CopyText(_copyText, out err))
            {
                MessageBox.Show("已复制：" + _copyText + "\n\n打开抖音，粘贴到搜索框即可找到陈工。",
                    "复制成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("复制失败，请手动记下抖音号：" + _copyText + "\n\n" + err,
                    "复制失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
