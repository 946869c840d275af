/*
 * Runs the main window: paths enter an observable file list from drag-drop, a file dialog or a
 * folder's top-level files, and duplicates are skipped by case-insensitive path. The category menu
 * rebuilds the tool buttons from ToolRegistry. A tool click keeps only files the tool accepts, may
 * collect options in a dialog, then runs JobRunner on a worker thread. Progress and log callbacks
 * from that thread are posted back to the UI thread through Dispatcher.BeginInvoke. The _busy flag
 * and _cts are shared by the run, the Stop button and the click guard, and LogService lines are
 * mirrored into a text box that is cleared once it passes 400 lines.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using TelvaRia.Core;
using TelvaRia.Models;

namespace TelvaRia.Views
{
    /// <summary>
    /// 主窗口。
    /// 布局：左侧"纵向功能分类菜单"（不用标签页），右侧根据当前分类动态渲染该分类下的
    /// 功能按钮，中间是文件列表（支持拖入 / 多选），底部是输出目录 + 进度条 + 运行日志。
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>文件列表（绑定到 ListBox）。</summary>
        private readonly ObservableCollection<FileItem> _files = new ObservableCollection<FileItem>();

        /// <summary>当前选中的功能分类。</summary>
        private ToolCategory _category;

        /// <summary>当前任务的取消令牌，以及是否正在处理任务（处理期间禁用所有入口）。</summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set to true before the job starts and back to false after it returns. ToolButton_Click
        /// uses it to reject a second run, and Stop_Click uses it to allow cancellation only during
        /// a run.
        /// </summary>
        private bool _busy;

        /// <summary>日志已写入的行数（超过一定数量会自动清理，避免无限增长）。</summary>
        private int _logLines;

        public MainWindow()
        {
            // Named XAML elements such as FileList and OutputDirBox are only assigned inside
            // InitializeComponent, so every line below depends on it running first.
            InitializeComponent();
            FileList.ItemsSource = _files;
            OutputDirBox.Text = AppSettings.OutputDirectory;

            // Lines written later reach the box through OnLogMessage. The lines LogService already
            // holds are copied in by the Snapshot loop that follows.
            LogService.Instance.MessageAdded += OnLogMessage;
            foreach (string line in LogService.Instance.Snapshot()) AppendLog(line);
            LogService.Instance.Info("就绪。① 拖入文件 → ② 点功能按钮 → ③ 看底部进度和日志。");
            LogService.Instance.Info("隐私承诺：全部处理在本机完成，不联网、不上传、不收集任何文件。");
            // Shows the empty-list placeholder and sets the count to 0 at startup.
            UpdateEmptyHint();

            // 恢复上次使用的分类
            if (!Enum.TryParse(AppSettings.LastCategory, out ToolCategory lastCategory))
            {
                // Used when the saved value is missing or is not a ToolCategory name.
                // Enum.TryParse also accepts numeric text, and an undefined number falls into
                // SetCategory's default branch.
                lastCategory = ToolCategory.ToPdf;
            }
            // SetCategory also writes the category back to AppSettings, so the restored value is
            // saved again.
            SetCategory(lastCategory);
        }

        // ==================== 左侧分类菜单 ====================

        /// <summary>点击左侧分类菜单项。</summary>
        private void Category_Click(object sender, RoutedEventArgs e)
        {
            // Each menu button's Tag holds the enum name as text. Senders that are not buttons,
            // and buttons with no Tag, are ignored.
            if (!(sender is Button button) || button.Tag == null) return;
            if (!Enum.TryParse(button.Tag.ToString(), out ToolCategory category)) return;
            SetCategory(category);
        }

        /// <summary>切换功能分类：更新菜单高亮、标题，并按分类重新生成功能按钮。</summary>
        private void SetCategory(ToolCategory category)
        {
            _category = category;
            // Saved on every switch so the next launch can restore it in the constructor.
            AppSettings.LastCategory = category.ToString();

            // 菜单高亮
            SetMenuActive(CatToPdf, category == ToolCategory.ToPdf);
            SetMenuActive(CatFromPdf, category == ToolCategory.FromPdf);
            SetMenuActive(CatPageTools, category == ToolCategory.PageTools);
            SetMenuActive(CatSecurity, category == ToolCategory.Security);

            // 分类标题与说明
            switch (category)
            {
                case ToolCategory.ToPdf:
                    CategoryTitle.Text = "转 PDF";
                    CategoryDesc.Text = "Word / Excel / PPT / TXT / 图片 → PDF，不依赖本机 Office";
                    break;
                case ToolCategory.FromPdf:
                    CategoryTitle.Text = "PDF 转出";
                    CategoryDesc.Text = "PDF → Word / 图片 / TXT，扫描件可本地离线 OCR";
                    break;
                case ToolCategory.PageTools:
                    CategoryTitle.Text = "页面工具";
                    CategoryDesc.Text = "压缩 / 合并 / 拆分 / 删页 / 旋转 / 重排 / 去白边";
                    break;
                // Covers Security and any other value, including an undefined number parsed from
                // settings.
                default:
                    CategoryTitle.Text = "安全工具";
                    CategoryDesc.Text = "密码 / 水印 / 页码 / 简易去水印";
                    break;
            }

            // 按分类渲染功能按钮
            ToolsPanel.Children.Clear();
            // Each generated button stores its ToolItem in Tag, and ToolButton_Click reads it back
            // from there. The old buttons were removed just above, so switching categories never
            // stacks buttons.
            List<ToolItem> tools = ToolRegistry.ByCategory(category);
            foreach (ToolItem tool in tools)
            {
                Button button = new Button
                {
                    Style = (Style)FindResource("ToolButtonStyle"),
                    Tag = tool,
                    ToolTip = tool.Description,
                    Margin = new Thickness(7)
                };
                // 按钮内容用独立的纵排小面板，避免受全局按钮内边距影响
                StackPanel content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
                content.Children.Add(new TextBlock
                {
                    Text = tool.Name,
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                content.Children.Add(new TextBlock
                {
                    Text = tool.Description,
                    FontSize = 12,
                    Foreground = (System.Windows.Media.Brush)FindResource("BrushPale"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 190
                });
                button.Content = content;
                button.Click += ToolButton_Click;
                ToolsPanel.Children.Add(button);
            }
            // Counts the buttons just created. For example, a category with 7 registered tools
            // shows 7.
            ToolCountText.Text = $"共 {tools.Count} 项功能";
        }

        private void SetMenuActive(Button button, bool active)
        {
            // Both styles are looked up as resources. FindResource throws if a key is missing, so
            // the XAML must define both.
            button.Style = (Style)FindResource(active ? "MenuButtonActiveStyle" : "MenuButtonStyle");
        }

        // ==================== 执行功能 ====================

        /// <summary>点击右侧功能按钮：校验 → 收集有效文件 → 需要参数就先弹窗 → 启动后台任务。</summary>
        private void ToolButton_Click(object sender, RoutedEventArgs e)
        {
            // The tool panel is already disabled while busy, so this guard only matters if a click
            // still reaches the handler during a run.
            if (_busy)
            {
                System.Windows.MessageBox.Show("正在处理文件，请等待完成，或点击底部「停止」按钮。",
                    "请稍候", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!(sender is Button button) || !(button.Tag is ToolItem tool)) return;

            // 收集与该功能匹配的文件；不匹配的文件直接跳过（不报错，保持流程顺滑）
            List<string> validFiles = _files.Where(f => tool.Accepts(f.FullPath)).Select(f => f.FullPath).ToList();
            // Files rejected by tool.Accepts are counted, not reported as errors. For example, 5
            // listed files with 3 accepted gives 2 skipped. The skip is logged only after the
            // options dialog is confirmed.
            int skipped = _files.Count - validFiles.Count;

            if (validFiles.Count == 0)
            {
                // A tool with no Extensions shows an empty supported-type list.
                string accepted = tool.Extensions == null ? "" : string.Join(" / ", tool.Extensions);
                System.Windows.MessageBox.Show(
                    $"列表里没有可用于「{tool.Name}」的文件。\n\n支持的类型：{accepted}\n\n请先拖入对应文件，或切换左侧功能分类。",
                    "没有可处理的文件", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only accepted files count toward the two-file minimum. A tool that needs several
            // files therefore refuses even if the list holds other types.
            if (tool.RequireMultiple && validFiles.Count < 2)
            {
                System.Windows.MessageBox.Show($"「{tool.Name}」需要至少 2 个文件，请再拖入几个。",
                    "文件数量不足", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 需要参数的功能：先弹出参数窗口让用户填写
            Dictionary<string, string> options = new Dictionary<string, string>();
            if (tool.Parameters != null && tool.Parameters.Length > 0)
            {
                ToolOptionsWindow optionsWindow = new ToolOptionsWindow(tool) { Owner = this };
                // ShowDialog returns a nullable bool. Anything other than true, such as closing
                // the window, abandons the click without starting a job.
                if (optionsWindow.ShowDialog() != true) return; // 用户取消
                options = optionsWindow.Values;
            }

            // The output folder is read from the text box as currently typed, not from
            // AppSettings. A path the user typed without browsing is used as-is.
            ToolRequest request = new ToolRequest
            {
                Files = validFiles,
                OutputDirectory = OutputDirBox.Text,
                Options = options
            };

            if (skipped > 0)
            {
                LogService.Instance.Info($"已自动跳过 {skipped} 个与「{tool.Name}」类型不匹配的文件。");
            }

            // RunToolAsync is async void. It runs synchronously up to its first await and then
            // returns, so this handler finishes while the job is still running.
            RunToolAsync(tool, request);
        }

        /// <summary>后台执行任务，不阻塞界面。</summary>
        private async void RunToolAsync(ToolItem tool, ToolRequest request)
        {
            // Set before the first await so a click that arrives during the job is rejected at
            // once.
            _busy = true;
            _cts = new CancellationTokenSource();
            SetBusyState(true);

            // 重置文件状态
            foreach (FileItem f in _files) f.Status = "待处理";

            // The token is taken before Task.Run. Stop_Click cancels this same source through
            // _cts.
            CancellationToken token = _cts.Token;
            // JobRunner.Run executes on a thread-pool thread and calls OnProgress and OnJobLog
            // from there. The continuation after await resumes on the UI thread, so the lines
            // below can touch controls directly.
            JobResult result = await Task.Run(() => JobRunner.Run(tool, request, OnProgress, OnJobLog, token));

            // 任务结束：更新参与处理的文件状态（按整体成功情况标记），跳过的文件不变
            foreach (FileItem f in _files) if (request.Files.Contains(f.FullPath)) f.Status = result.Success ? "已完成" : "失败";
            // Forces the bar to a final 100 or 0, whatever percentage the last progress callback
            // reported.
            ProgressBar.Value = result.Success ? 100 : 0;
            StatusText.Text = result.Success ? "处理完成" : "处理失败";

            // Cleared before the result dialogs, so the window is usable again while the message
            // box is open.
            _busy = false;
            SetBusyState(false);

            if (result.Success)
            {
                string message = $"「{tool.Name}」处理完成！\n\n共生成 {result.OutputFiles.Count} 个文件，保存在：\n{request.OutputDirectory}";
                if (result.Warnings.Count > 0)
                {
                    message += "\n\n【提醒】\n" + string.Join("\n", result.Warnings);
                }
                message += "\n\n是否现在打开输出文件夹？";
                if (System.Windows.MessageBox.Show(message, "处理完成 · 示例工作室全能 PDF 工具箱",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // The last generated file is passed so the folder opens with it in view. The
                    // value is null when nothing was produced.
                    string lastOutput = result.OutputFiles.Count > 0 ? result.OutputFiles[result.OutputFiles.Count - 1] : null;
                    FileHelper.OpenFolder(request.OutputDirectory, lastOutput);
                }
            }
            else
            {
                // 强加密 / 无法解密的 PDF：用更醒目的标题。
                bool encrypted = result.Error != null && result.Error.Contains("无法解密");
                // The title is chosen only by searching the error text for the phrase meaning
                // "cannot decrypt". Any other error text gets the generic failure title.
                string title = encrypted ? "强加密文档无法解密" : "处理失败 · 示例工作室全能 PDF 工具箱";
                System.Windows.MessageBox.Show($"「{tool.Name}」未能完成：\n\n{result.Error}\n\n详细原因已写入底部运行日志框。",
                    title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>进度回调（可能来自后台线程，需要切回 UI 线程）。</summary>
        private void OnProgress(double percent, string message)
        {
            // Errors from posting to the dispatcher are swallowed, so a progress report never
            // throws back into the running job.
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ProgressBar.Value = percent;
                    // An empty or null message falls back to a generic "processing" text.
                    StatusText.Text = string.IsNullOrEmpty(message) ? "处理中…" : message;
                }));
            }
            catch { }
        }

        /// <summary>
        /// Posts the job's message into LogService on the UI thread. LogService then raises
        /// MessageAdded, which reaches OnLogMessage and AppendLog.
        /// </summary>
        private void OnJobLog(string message)
        {
            try { Dispatcher.BeginInvoke(new Action(() => LogService.Instance.Info(message))); } catch { }
        }

        /// <summary>处理中/空闲状态下启用或禁用界面。</summary>
        private void SetBusyState(bool busy)
        {
            // Stop is the only control enabled during a run, and it is disabled again when idle.
            ToolsPanel.IsEnabled = !busy;
            CategoryPanel.IsEnabled = !busy;
            BtnStop.IsEnabled = busy;
            BtnAbout.IsEnabled = !busy;
            BtnOpenOutput.IsEnabled = !busy;
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            // Cancel only signals the token, and the job decides when to observe it. The busy
            // flags are still reset by RunToolAsync after Run returns.
            if (_cts != null && _busy)
            {
                _cts.Cancel();
                StatusText.Text = "正在停止…";
                LogService.Instance.Warn("已请求停止，当前步骤完成后会安全退出。");
            }
        }

        // ==================== 拖入 / 选择文件 ====================

        private void DropZone_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops show the copy cursor. Any other data shows the no-drop cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void DropZone_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void DropZone_Drop(object sender, DragEventArgs e)
        {
            // FileDrop data is an array of paths. Drops carrying anything else are ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            {
                AddPaths(paths);
            }
            e.Handled = true;
        }

        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            // The "all files" filter lets any type into the list. Each tool later keeps only the
            // types it accepts.
            OpenFileDialog dialog = new OpenFileDialog
            {
                Multiselect = true,
                Title = "选择要处理的文件（可多选）",
                Filter = "支持的文件|*.pdf;*.doc;*.docx;*.xls;*.xlsx;*.ppt;*.pptx;*.txt;*.log;*.csv;*.md;*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.gif;*.tif;*.tiff|所有文件|*.*"
            };
            if (dialog.ShowDialog() == true)
            {
                AddPaths(dialog.FileNames);
            }
        }

        /// <summary>把传入的路径（文件或文件夹）加入列表，自动去重。</summary>
        private void AddPaths(IEnumerable<string> paths)
        {
            int added = 0;
            foreach (string path in paths)
            {
                try
                {
                    // Directory.GetFiles lists only the folder's top level, not its subfolders.
                    if (Directory.Exists(path))
                    {
                        foreach (string file in Directory.GetFiles(path))
                        {
                            if (AddFile(file)) added++;
                        }
                    }
                    else if (File.Exists(path))
                    {
                        if (AddFile(path)) added++;
                    }
                }
                catch (Exception ex)
                {
                    // A failing path is logged and the loop moves to the next one. If the failure
                    // happens inside a folder, that folder's remaining files are skipped, but
                    // files already added stay in the list.
                    LogService.Instance.Warn("添加文件失败：" + ExceptionHelper.Friendly(ex));
                }
            }
            UpdateEmptyHint();
            // Only newly added files are counted. Dropping duplicates alone logs nothing.
            if (added > 0) LogService.Instance.Info($"已导入 {added} 个文件，共 {_files.Count} 个。");
        }

        /// <summary>添加单个文件；已存在则跳过，返回是否新增。</summary>
        private bool AddFile(string path)
        {
            // Paths are compared ignoring case, with a linear scan over the current list for each
            // file.
            if (_files.Any(f => string.Equals(f.FullPath, path, StringComparison.OrdinalIgnoreCase))) return false;

            // FileInfo.Length throws if the file no longer exists. That exception propagates to
            // the catch in AddPaths.
            FileInfo info = new FileInfo(path);
            // The type label is the extension without its dot, in upper case. For example, ".pdf"
            // becomes "PDF", and a file with no extension gets the generic "file" label.
            string ext = info.Extension;
            _files.Add(new FileItem
            {
                FullPath = path,
                FileName = info.Name,
                Size = info.Length,
                SizeText = FileHelper.FormatSize(info.Length),
                TypeText = string.IsNullOrEmpty(ext) ? "文件" : ext.TrimStart('.').ToUpperInvariant(),
                Status = "待处理"
            });
            return true;
        }

        /// <summary>切换空列表占位提示。</summary>
        private void UpdateEmptyHint()
        {
            // Called after every change to the list, so the placeholder and the count stay in sync
            // with _files.
            EmptyHint.Visibility = _files.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            FileCountText.Text = $"共 {_files.Count} 个文件";
        }

        private void RemoveSelected_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied with ToList first. Removing items changes SelectedItems,
            // which cannot be enumerated while it is being modified.
            foreach (FileItem item in FileList.SelectedItems.Cast<FileItem>().ToList())
            {
                _files.Remove(item);
            }
            UpdateEmptyHint();
        }

        private void ClearFiles_Click(object sender, RoutedEventArgs e)
        {
            // Only the list is emptied. The files on disk are left untouched.
            _files.Clear();
            UpdateEmptyHint();
            LogService.Instance.Info("已清空文件列表（磁盘上的原文件不受影响）。");
        }

        private void FileList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            PreviewSelected();
        }

        private void Preview_Click(object sender, RoutedEventArgs e)
        {
            PreviewSelected();
        }

        private void PreviewSelected()
        {
            // Only the single SelectedItem is previewed, even when several items are selected.
            if (!(FileList.SelectedItem is FileItem item))
            {
                System.Windows.MessageBox.Show("请先单击选中一个文件，再点预览。", "预览",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Errors from the PreviewWindow constructor or from the dialog are caught below
                // and shown as a warning.
                PreviewWindow preview = new PreviewWindow(item.FullPath) { Owner = this };
                preview.ShowDialog();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("无法预览该文件：\n" + ExceptionHelper.Friendly(ex),
                    "预览失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ==================== 输出目录 / 其他 ====================

        private void BrowseOutput_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "选择转换结果的保存目录";
                // The dialog starts in the text box's folder if that folder exists, otherwise in
                // the saved output directory.
                dialog.SelectedPath = Directory.Exists(OutputDirBox.Text)
                    ? OutputDirBox.Text
                    : AppSettings.OutputDirectory;
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    OutputDirBox.Text = dialog.SelectedPath;
                    // Persisted so the next launch fills OutputDirBox with this folder.
                    AppSettings.OutputDirectory = dialog.SelectedPath;
                    LogService.Instance.Info("输出目录已改为：" + dialog.SelectedPath);
                }
            }
        }

        private void OpenOutput_Click(object sender, RoutedEventArgs e)
        {
            // Opens whatever the text box holds, with no file highlighted.
            FileHelper.OpenFolder(OutputDirBox.Text, null);
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow about = new AboutWindow { Owner = this };
            about.ShowDialog();
        }

        /// <summary>「打赏支持」入口：打开支持弹窗。</summary>
        private void Support_Click(object sender, RoutedEventArgs e)
        {
            LogService.Instance.Info("打开「打赏支持」窗口（关注二维码 + 微信 / 支付宝打赏码）。");
            // Shown modally, with this window as its owner.
            SupportWindow support = new SupportWindow { Owner = this };
            support.ShowDialog();
        }

        /// <summary>「抖音」入口：弹窗显示抖音主页二维码 + 抖音号文字。</summary>
        private void Douyin_Click(object sender, RoutedEventArgs e)
        {
            // The image path is relative to the application. The last argument is passed
            // separately from the display text.
            QrViewWindow window = new QrViewWindow("抖音主页",
                "Resources/qr_douyin.png",
                "抖音号：12345678900",
                "用抖音 App 扫一扫，或复制抖音号在抖音里搜索关注。",
                "12345678900")
            { Owner = this };
            // Shown modally, with this window as its owner.
            window.ShowDialog();
        }

        /// <summary>「官网」入口：调起系统浏览器打开博客主页（仅打开网页，不上传任何文件）。</summary>
        private void Blog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute must be true for a web address to open through the system's
                // default handler. On .NET Core the default is false.
                Process.Start(new ProcessStartInfo("https://www.toolbox.example/") { UseShellExecute = true });
                LogService.Instance.Info("已用系统浏览器打开示例工作室博客 www.toolbox.example（仅打开网页，不上传任何文件）。");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "未能自动打开浏览器，请手动访问：www.toolbox.example\n\n" + ex.Message,
                    "示例工作室博客", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void ClearLog_Click(object sender, RoutedEventArgs e)
        {
            // The box, the line counter and LogService's stored lines are all reset together. The
            // confirmation logged afterwards arrives through the event as the first new line.
            LogBox.Clear();
            _logLines = 0;
            LogService.Instance.Clear();
            LogService.Instance.Info("日志已清空。");
        }

        // ==================== 日志显示 ====================

        private void OnLogMessage(string line)
        {
            // 日志可能从后台线程产生，投递回 UI 线程显示
            try { Dispatcher.BeginInvoke(new Action(() => AppendLog(line))); } catch { }
        }

        private void AppendLog(string line)
        {
            // Trace: after 401 appended lines, _logLines is 401, so the next call clears the box.
            // It then writes the notice, which is not counted, and the new line, which sets the
            // count to 1.
            if (_logLines > 400)
            {
                // 日志过长自动清理，避免框体无限增长导致卡顿
                LogBox.Clear();
                _logLines = 0;
                LogBox.AppendText("[日志过长，已自动清理，仅保留最近记录]" + Environment.NewLine);
            }
            // Each line is appended on its own row and the view scrolls so the newest entry stays
            // visible.
            LogBox.AppendText(line + Environment.NewLine);
            _logLines++;
            LogBox.ScrollToEnd();
        }
    }
}
