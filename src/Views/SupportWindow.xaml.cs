/*
 * A support window that fills the image controls Qr0..Qr4 and Pay0..Pay1 from two tables and opens
 * a QrViewWindow for whichever one is clicked. Each table row holds, in order, the image file
 * name, window title, subtitle, hint and copy text. The click handlers read the row index from the
 * sender's Tag and pass the matching table. Other buttons open a web page in the default browser
 * or show the about dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelvaRia.Core;

namespace TelvaRia.Views
{
    public partial class SupportWindow : Window
    {
        // 微信视频号 / 抖音号 / B站 / 微信好友 / 小红书 （与 XAML 中 Qr0..Qr4 tag 一一对应）
        private static readonly string[][] QrDefs = new string[][]
        {
            new string[]{ "qr_shipinhao.png", "微信视频号", "微信视频号 · 示例数码陈工", "打开微信「扫一扫」，关注后能第一时间看到新工具与教程。", "" },
            new string[]{ "qr_douyin.png", "抖音主页", "抖音号：10000000001", "打开抖音「扫一扫」关注，也可以复制抖音号在抖音里搜索。", "10000000001" },
            new string[]{ "qr_bilibili.png", "哔哩哔哩", "B站 · 示例数码陈工", "打开哔哩哔哩 App「扫一扫」关注。", "" },
            new string[]{ "qr_wechat.png", "微信好友", "微信号：示例数码陈工", "打开微信「扫一扫」添加好友，装机 / 维修 / 监控问题都能问。", "" },
            new string[]{ "qr_xiaohongshu.png", "小红书", "小红书 · 示例数码陈工", "打开小红书 App「扫一扫」关注。", "" }
        };

        // 微信 / 支付宝 打赏码 （与 XAML 中 Pay0..Pay1 tag 一一对应）
        private static readonly string[][] PayDefs = new string[][]
        {
            new string[]{ "pay_wechat.jpg", "微信打赏码", "推荐使用微信支付", "打开微信「扫一扫」，金额随意，感谢每一份心意！", "" },
            new string[]{ "pay_alipay.jpg", "支付宝打赏码", "推荐使用支付宝", "打开支付宝「扫一扫」，金额随意，感谢每一份心意！", "" }
        };

        public SupportWindow()
        {
            LogService.Instance.Info("打赏支持窗口开始加载素材。");
            InitializeComponent();

            // 尝试把各图片素材设置上去（缺失则图片区域留空）
            for (int i = 0; i < QrDefs.Length; i++)
            {
                // Control names are built from the row index, so row order must match the numbered
                // names; the result of TrySet is ignored.
                var img = FindName("Qr" + i) as Image;
                BrandAssets.TrySet(img, QrDefs[i][0]);
            }
            for (int i = 0; i < PayDefs.Length; i++)
            {
                var img = FindName("Pay" + i) as Image;
                BrandAssets.TrySet(img, PayDefs[i][0]);
            }
            LogService.Instance.Info("打赏支持窗口已加载完成。");
        }

        private static int IndexOf(object sender)
        {
            var fe = sender as FrameworkElement;
            int i;
            // The Tag is read as text and parsed, so Tag "2" gives 2; a sender that is not a
            // FrameworkElement, or one with a missing or non-numeric Tag, gives -1.
            if (fe != null && fe.Tag != null && int.TryParse(fe.Tag.ToString(), out i)) return i;
            return -1;
        }

        private void OpenQr(int index, string[][] defs)
        {
            // Guards against -1 and against indexes past the chosen table's end, such as a Pay tag
            // of 3, by opening nothing.
            if (index < 0 || index >= defs.Length) return;
            var def = defs[index];
            // The "Resources/" prefix is stripped back to a bare file name by QrViewWindow.
            var win = new QrViewWindow(def[1], "Resources/" + def[0], def[2], def[3], def[4]);
            win.Owner = this;
            win.ShowDialog();
        }

        private void Qr_Click(object sender, MouseButtonEventArgs e) { OpenQr(IndexOf(sender), QrDefs); }

        private void QrTag_Click(object sender, RoutedEventArgs e) { OpenQr(IndexOf(sender), QrDefs); }

        private void Pay_Click(object sender, MouseButtonEventArgs e) { OpenQr(IndexOf(sender), PayDefs); }

        /// <summary>
        /// The fixed index 1 is the second QrDefs row, the only row whose copy text is not empty.
        /// </summary>
        private void Douyin_Click(object sender, RoutedEventArgs e) { OpenQr(1, QrDefs); }

        private void Blog_Click(object sender, RoutedEventArgs e)
        {
            // 零上传红线：只用系统默认浏览器打开网址，不触碰任何本地文件
            string err;
            // When OpenUrl fails, the address and the error text are shown so the page can be
            // opened by hand.
            if (!BrandAssets.OpenUrl("https://blog.example/", out err))
            {
                MessageBox.Show("未能自动打开浏览器，请手动访问：blog.example\n\n" + err,
                    "陈工博客", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                LogService.Instance.Info("已打开陈工博客（仅打开网页，不上传任何文件）。");
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            var win = new AboutWindow { Owner = this };
            win.ShowDialog();
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
