/*
 * Runs application startup. A leading --selftest argument runs the self-test and exits before any
 * handlers are bound. Otherwise it loads settings, binds three global exception handlers, requires
 * the disclaimer dialog to be accepted, shows a non-administrator notice once per settings store,
 * and creates the main window. Because shutdown is explicit, the process ends only through the
 * Shutdown calls: after the self-test, on disclaimer refusal, on main-window failure, or when the
 * main window closes.
 */
using System;
using System.IO;
using System.Windows;
using TelvaRia.Core;
using TelvaRia.Views;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;

namespace TelvaRia
{
    /// <summary>
    /// 全能 PDF 工具箱 · 应用程序入口。
    /// 启动流程：
    ///   0 加载设置并绑定关键异常事件 ->
    ///   1 免责声明（不确认就退出） ->
    ///   2 非管理员运行时的一次性权限提示 ->
    ///   3 创建并显示主窗口 ->
    ///   4 最终兜底异常处理（界面异常留在软件里、弹窗告知，不强退）。
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>软件名称（全局统一引用，无混杂名称）。</summary>
        public const string SoftwareName = "小林全能 PDF 工具箱";

        /// <summary>软件作者（全局统一引用）。</summary>
        public const string AuthorName = "示例作者小林";

        /// <summary>软件版本（与 .csproj 的 Version 保持一致）。</summary>
        public const string VersionText = "v1.1.0";

        protected override void OnStartup(StartupEventArgs e)
        {
            // 手动管理生命周期：主窗口关闭后再关掉应用（主窗口创建失败也要退出）
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // 自检模式：exe --selftest（优先！必须在绑定异常事件之前并立即退出）
            if (e.Args != null && e.Args.Length > 0 && e.Args[0] == "--selftest")
            {
                // The self-test is wrapped so a failure still reaches Shutdown, and the inner try
                // swallows a failure to write the log so nothing escapes before exit.
                try { SelfTest.Run(); }
                catch (Exception ex)
                {
                    try { System.IO.File.WriteAllText(SelfTest.LogPath, "自检启动失败：" + ExceptionHelper.Friendly(ex)); } catch { }
                }
                // Shutdown only requests exit, so the return below is needed or normal startup
                // would continue and open windows.
                Shutdown();
                return;
            }

            // 0 加载设置 + 绑定关键异常事件
            AppSettings.Load();
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                // ExceptionObject is typed as object and need not be an Exception, so the cast can
                // yield null, which is logged as unknown.
                var ex = args.ExceptionObject as Exception;
                LogService.Instance.Error("未处理的后台异常：" + (ex == null ? "未知" : ExceptionHelper.Friendly(ex)));
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                LogService.Instance.Error("后台任务异常：" + ExceptionHelper.Friendly(args.Exception));
                // Marking the exception observed stops the runtime from escalating it, so a
                // faulted background task only produces a log line.
                args.SetObserved();
            };

            LogService.Instance.Info($"{SoftwareName} {VersionText} 启动（本地离线模式，无任何联网行为）");

            // 1 免责声明（确认才启动；窗口显示失败只记日志，不影响启动）
            try
            {
                var disclaimer = new DisclaimerWindow();
                // ShowDialog returns a nullable bool, and closing the dialog without accepting
                // does not give true, so any result other than an explicit true quits.
                if (disclaimer.ShowDialog() != true)
                {
                    // 用户选择稍后再用 -> 退出
                    Shutdown();
                    return;
                }
            }
            catch (Exception ex)
            {
                // If the dialog itself throws, startup continues without a confirmation and only a
                // warning is logged.
                LogService.Instance.Warn("免责声明窗口显示异常：" + ex.Message);
            }

            // 2 管理员权限：非管理员运行时只提示一次
            if (!FileHelper.IsAdministrator() && AppSettings.Get("AdminTipShown") != "1")
            {
                // The flag is stored before the message box is shown, so the tip counts as shown
                // even if the box fails.
                AppSettings.Set("AdminTipShown", "1");
                System.Windows.MessageBox.Show(
                    "当前为普通权限运行。\n\n处理系统保护目录（如 C:\\Program Files）、被其它程序锁定的文件时可能失败。\n如遇「权限不足」，请右键本软件选择「以管理员身份运行」。\n\n一般放在桌面、文档目录的文件无需管理员权限。\n\n（此提示只出现一次）",
                    "权限提示 · " + SoftwareName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }

            // 3 创建并显示主窗口（失败 -> 记日志并优雅退出）
            base.OnStartup(e);
            try
            {
                var mainWindow = new MainWindow();
                MainWindow = mainWindow;
                // With explicit shutdown mode, closing the main window would not end the process
                // on its own, so Closed calls Shutdown.
                mainWindow.Closed += (_, _2) => Shutdown();
                mainWindow.Show();
                LogService.Instance.Info("主窗口已显示，软件可以正常使用。");
            }
            catch (Exception ex)
            {
                string msg = ExceptionHelper.Friendly(ex);
                LogService.Instance.Error("主窗口创建失败：" + msg);
                System.Windows.MessageBox.Show(
                    "主界面启动失败：\n\n" + msg + "\n\n详细原因已写入 %AppData%\\TelvaRia\\run.log，请把日志发给作者。",
                    "启动失败 · " + SoftwareName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Shutdown();
            }
        }

        /// <summary>界面事件异常兜底：统一记日志，弹窗告知，软件不强行退出。</summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            string msg = ExceptionHelper.Friendly(e.Exception);
            LogService.Instance.Error("界面异常：" + msg);
            System.Windows.MessageBox.Show(
                "操作未能完成：\n\n" + msg + "\n\n（详细原因已写入运行日志框）",
                "出错了 · " + SoftwareName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            e.Handled = true; // 不强制退出，软件内部继续可用
        }

        /// <summary>软件退出时再写一行收尾日志，方便排查。</summary>
        protected override void OnExit(ExitEventArgs e)
        {
            LogService.Instance.Info("软件退出。");
            base.OnExit(e);
        }
    }
}
