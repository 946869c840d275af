/*
 * Maps an exception to a short Chinese message for the user. Friendly walks to the innermost
 * exception and lower-cases the outer and innermost messages into one search string. It then
 * checks categories in a fixed order (memory, path length, permissions, file lock, decryption,
 * password, corruption, disk space, not found, general IO) and returns the first match. The order
 * matters because one message can contain several keywords. Anything unmatched returns the outer
 * message with the innermost cause appended.
 */
using System;
using System.IO;
using System.Security;

namespace TelvaRia.Core
{
    // 友好错误文案（给用户看的话，不显示英文堆栈）
    public static class ExceptionHelper
    {
        public static string Friendly(Exception ex)
        {
            if (ex == null) { return "未知错误。"; }
            Exception inner = ex;
            // Only the outer and innermost messages are searched; messages of exceptions in the
            // middle of the chain are ignored.
            while (inner.InnerException != null) { inner = inner.InnerException; }
            string all = ((ex.Message ?? string.Empty) + " " + (inner.Message ?? string.Empty)).ToLowerInvariant();

            if (ex is OutOfMemoryException || inner is OutOfMemoryException)
            {
                return "内存不足：请关闭其它程序，或减小图片分辨率 / 分批处理文件。";
            }
            if (ex is PathTooLongException || inner is PathTooLongException || all.Contains("path too long"))
            {
                return "文件路径太长：请把文件移到磁盘根目录或改短文件名后重试。";
            }
            if (ex is UnauthorizedAccessException || inner is UnauthorizedAccessException
                || ex is SecurityException || all.Contains("access denied") || all.Contains("access to the path"))
            {
                return "权限不足：当前目录不可写或文件被系统保护。请更换输出目录（例如桌面），或右键「以管理员身份运行」。";
            }
            // These are plain substring matches, so any message containing "locked" or "another
            // process" lands here before the password and corruption checks.
            if (all.Contains("being used by another process") || all.Contains("another process")
                || all.Contains("正由另一进程使用") || all.Contains("文件占用") || all.Contains("locked"))
            {
                return "文件被占用：请先关闭正在打开该文件的 Word / Excel / PDF 阅读器，再重试。";
            }
            // 「无法解密」原样保留（主窗口据此选对话框标题），以免文件名里的「加密」等字样把它改写
            if ((inner.Message ?? string.Empty).Contains("无法解密")) { return inner.Message; }
            // Reached only when the innermost message lacks the decryption phrase. The Chinese
            // keywords are matched against the combined text, which can include a file name.
            if (all.Contains("password") || all.Contains("encrypted") || all.Contains("bad user password")
                || all.Contains("密码") || all.Contains("加密"))
            {
                return "文档已加密或密码不正确：请先用「移除密码」功能处理，或输入正确的打开密码。";
            }
            if (all.Contains("corrupt") || all.Contains("损坏") || all.Contains("trailer")
                || all.Contains("unexpected end of file") || all.Contains("not a valid pdf")
                || all.Contains("invalid pdf") || all.Contains("xref") || all.Contains("broken file"))
            {
                return "文件损坏或不是有效的 PDF：请确认文件完整、扩展名正确，或重新下载/复制一份源文件。";
            }
            if (all.Contains("no space") || all.Contains("disk full") || all.Contains("磁盘空间"))
            {
                return "磁盘空间不足：请清理目标磁盘后重试。";
            }
            // Checked late, so more specific causes such as a locked or encrypted file are
            // reported first.
            if (all.Contains("not found") || all.Contains("找不到") || ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                return "找不到文件或目录：源文件可能已被移动、重命名或删除，请重新导入。";
            }
            // Only the innermost exception's type is checked here, and its raw message is embedded
            // in the text.
            if (inner is IOException)
            {
                return "读写文件失败：" + inner.Message + "。常见原因：文件被占用、路径无权限、磁盘已满。";
            }
            // For example, an outer "Save failed" wrapping an innermost "Bad data" gives "Save
            // failed（原因：Bad data）". Without an inner exception, only the message is returned.
            return (ex.Message ?? "未知错误") + (inner != ex ? "（原因：" + inner.Message + "）" : string.Empty);
        }
    }
}
