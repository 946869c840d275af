using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using iTextSharp.text.pdf;
using TelvaRia.Core;

namespace TelvaRia.Pdf
{
    /// <summary>设置 / 移除 PDF 密码（AES-128）。</summary>
    public static class PdfSecurityService
    {
        public static List<string> SetPassword(ToolRequest r)
        {
            RequestHelper.Validate(r, 1, ".pdf");
            string user = r.Get("UserPassword", "");
            // 权限密码留空时自动生成，只用来限制权限
            string owner = r.Get("OwnerPassword", Guid.NewGuid().ToString("N"));
            bool forbidCopy = r.GetBool("ForbidCopy", false);
            // 始终允许打印；勾选「禁止复制」时不给复制权限
            int permissions = PdfWriter.ALLOW_PRINTING | (forbidCopy ? 0 : PdfWriter.ALLOW_COPY);

            RequestHelper.ForEachFile(r, (file, idx) =>
            {
                string outputFile = RequestHelper.NewOutput(r, file, "_已加密.pdf");
                using (var reader = Open(file, RequestHelper.OpenPassword(r)))
                using (var fs = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
                {
                    var stamper = new PdfStamper(reader, fs);
                    // 与 PdfIO.Open 一样按 UTF-8 取密码字节，程序自己能再打开
                    stamper.SetEncryption(Encoding.UTF8.GetBytes(user), Encoding.UTF8.GetBytes(owner),
                        permissions, PdfWriter.ENCRYPTION_AES_128);
                    stamper.Close();
                }
                RequestHelper.Done(r, outputFile);
            }, "设置密码");

            return r.Context.OutputFiles;
        }

        public static List<string> RemovePassword(ToolRequest r)
        {
            RequestHelper.Validate(r, 1, ".pdf");
            // 只有权限密码的文件可不填密码
            string password = r.Get("SourcePassword", RequestHelper.OpenPassword(r));

            RequestHelper.ForEachFile(r, (file, idx) =>
            {
                string outputFile = RequestHelper.NewOutput(r, file, "_已解密.pdf");
                using (var reader = Open(file, password))
                using (var fs = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
                {
                    // 用打开密码读入时移植版默认拒绝另存，只在这里临时放开
                    bool allow = PdfReader.AllowOpenWithFullPermissions;
                    PdfReader.AllowOpenWithFullPermissions = true;
                    try
                    {
                        // 不调用 SetEncryption，另存的副本即不再加密
                        var stamper = new PdfStamper(reader, fs);
                        stamper.Close();
                    }
                    finally
                    {
                        PdfReader.AllowOpenWithFullPermissions = allow;
                    }
                }
                RequestHelper.Done(r, outputFile);
            }, "移除密码");

            return r.Context.OutputFiles;
        }

        private static PdfReader Open(string file, string password)
        {
            try
            {
                return PdfIO.Open(file, password);
            }
            catch (IOException ex) when (ex.InnerException != null
                && (ex.InnerException.Message ?? "").IndexOf("encryption", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // 移植版不认识的保护方式（证书、未知算法）：提示语避开「密码 / 加密」等词，保留「无法解密」
                throw new NotSupportedException("无法解密：此文件使用了本程序不支持的保护方式（如证书保护或更新的算法），请先用 Adobe Acrobat 等软件另存为无保护副本后再处理。");
            }
        }
    }
}
