/*
 * Shows the about dialog, fills each of the two reward image slots from its own ordered list of
 * candidate file names, and either clears the slot's hint or shows a placeholder. Buttons open the
 * disclaimer or support dialog modally, owned by this window, or close it.
 */
using System.Windows;
using System.Windows.Controls;
using TelvaRia.Core;

namespace TelvaRia.Views
{
    /// <summary>
    /// 打赏 / 关于对话框：展示软件名、作者，
    /// 带微信 / 支付宝打赏码区域（图片缺失时显示预留提示，绝不崩溃）。
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            // 每个打赏码支持两个文件名（新名 wechat.png / alipay.png 与旧名 pay_wechat.jpg / pay_alipay.jpg）
            LoadRewardImage(new[] { "wechat.png", "pay_wechat.jpg" }, WechatImage, WechatHint, "微信打赏码");
            LoadRewardImage(new[] { "alipay.png", "pay_alipay.jpg" }, AlipayImage, AlipayHint, "支付宝打赏码");
        }

        /// <summary>带回退的打赏码加载：第一项找不到就试下一项；全部失败才显示预留提示。</summary>
        private void LoadRewardImage(string[] fileNames, Image imageControl, TextBlock hint, string label)
        {
            // Names are tried in array order and the first one TrySet accepts wins: if wechat.png
            // fails but pay_wechat.jpg loads, the hint is cleared.
            foreach (string name in fileNames)
            {
                if (BrandAssets.TrySet(imageControl, name))
                {
                    hint.Text = ""; // 图片存在 -> 隐藏预留提示
                    return;
                }
            }
            // The placeholder text names only the first candidate file.
            hint.Text = label + "\n（预留位置）\n\n把图片放到：\nResources\\" + fileNames[0];
        }

        private void Disclaimer_Click(object sender, RoutedEventArgs e)
        {
            new DisclaimerWindow { Owner = this }.ShowDialog();
        }

        /// <summary>支持赞助：打开赞助说明窗口。</summary>
        private void Support_Click(object sender, RoutedEventArgs e)
        {
            new SupportWindow { Owner = this }.ShowDialog();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
