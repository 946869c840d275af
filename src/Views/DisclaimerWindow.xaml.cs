/*
 * A modal confirmation dialog whose DialogResult carries the choice: accept sets true and exit
 * sets false, and startup quits on anything other than true.
 */
using System.Windows;
using TelvaRia.Core;

namespace TelvaRia.Views
{
    /// <summary>
    /// 免责声明窗口：启动时展示（不点「确认并继续使用」就无法进入工具），
    /// 显示软件名 + 作者。
    /// </summary>
    public partial class DisclaimerWindow : Window
    {
        public DisclaimerWindow() => InitializeComponent();

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>稍后再用 -> 直接退出软件。</summary>
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
