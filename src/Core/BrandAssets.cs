/*
 * Loads image assets and performs simple shell actions for the UI. LoadImage first looks for a
 * loose file in a Resources folder next to the executable. If there is none, it builds a pack URI
 * into the application's embedded resources, so a file placed beside the EXE overrides the
 * built-in one. Every method reports failure through a null result, a false return or an out error
 * message instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace TelvaRia.Core
{
    // 品牌素材与联系入口统一工具：
    //   - 优先使用 EXE 同目录 Resources 下的「外部素材」；
    //   - 回退到内嵌资源；
    //   - 使用默认浏览器（ShellExecute）打开链接。
    public static class BrandAssets
    {
        public static string ExternalDirectory
        {
            // BaseDirectory is the executable's folder, not the current working directory.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources"); }
        }

        // 加载图片：外部 Resources/xxx 优先，回退内嵌
        public static BitmapImage LoadImage(string fileName)
        {
            string external = Path.Combine(ExternalDirectory, fileName);
            try
            {
                if (File.Exists(external))
                {
                    BitmapImage bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad decodes the whole image during EndInit, so the file is not held open
                    // afterwards and any decode error is raised inside this try.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(external, UriKind.Absolute);
                    bmp.EndInit();
                    return bmp;
                }
                // Reached only when no external file exists. A missing embedded resource throws
                // here, is logged, and the method returns null.
                Uri resUri = new Uri("pack://application:,,,/Resources/" + fileName, UriKind.Absolute);
                BitmapImage embedded = new BitmapImage();
                embedded.BeginInit();
                embedded.CacheOption = BitmapCacheOption.OnLoad;
                embedded.UriSource = resUri;
                embedded.EndInit();
                return embedded;
            }
            catch (Exception ex)
            {
                LogService.Instance.Warn("素材读取失败：" + fileName + " → " + ex.Message);
                return null;
            }
        }

        // 给 Image 控件设置素材；返回是否成功取到
        public static bool TrySet(Image control, string fileName)
        {
            BitmapImage bmp = LoadImage(fileName);
            if (control == null)
            {
                return false;
            }
            // A null image is still assigned, which clears any previous source, and is reported as
            // false.
            control.Source = bmp;
            return bmp != null;
        }

        // 用系统默认浏览器打开 URL
        public static bool OpenUrl(string url, out string error)
        {
            error = null;
            try
            {
                // UseShellExecute hands the URL to the system so that its registered handler opens
                // it.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        // 复制文本到剪贴板（带错误兜底）
        public static bool CopyText(string text, out string error)
        {
            error = null;
            try
            {
                // Null becomes empty text, and clipboard failures are returned in error instead of
                // propagating.
                Clipboard.SetText(text ?? string.Empty);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
