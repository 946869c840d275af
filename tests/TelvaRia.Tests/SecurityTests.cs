/*
 * Exercises the "setpwd" and "removepwd" tools through ToolHarness on a small PDF that Encrypt
 * builds and then password-protects. The encrypted output is checked both through PdfIO and
 * through the reader's permission bits. The removal tests cover three cases: a correct password, a
 * wrong password, and an encryption dictionary altered so that it can no longer be decrypted.
 */
using System;
using System.IO;
using System.Text;
using iTextSharp.text.pdf;
using TelvaRia.Pdf;
using Xunit;

namespace TelvaRia.Tests
{
    public class SecurityTests
    {
        /// <summary>
        /// Compared with Assert.Equal, so any change to this wording in the tool breaks the
        /// wrong-password test.
        /// </summary>
        private const string Friendly = "文档已加密或密码不正确：请先用「移除密码」功能处理，或输入正确的打开密码。";

        /// <summary>
        /// Builds a.pdf in dir, encrypts it with user password 123456, owner password admin888 and
        /// copying forbidden, and returns the single output path.
        /// </summary>
        private static string Encrypt(string dir)
        {
            string pdf = ToolHarness.MakePdf(dir, "a.pdf", "机密内容 Secret");
            var result = ToolHarness.Run("setpwd", new[] { pdf }, dir,
                "UserPassword", "123456", "OwnerPassword", "admin888", "ForbidCopy", "True");
            Assert.True(result.Success, result.Error);
            return Assert.Single(result.OutputFiles);
        }

        [Fact]
        public void SetPasswordEncryptsWithUserPasswordAndForbidsCopy()
        {
            string output = Encrypt(ToolHarness.NewDir());
            Assert.EndsWith("_已加密.pdf", output);
            // Without a password the file must not open at all.
            Assert.ThrowsAny<Exception>(() => PdfIO.Open(output).Dispose());
            Assert.True(PdfIO.ReadInfo(output, "123456").Encrypted);
            using (var reader = PdfIO.Open(output, "123456"))
            {
                // Permissions is a bit mask: the copy bit must be cleared while printing stays
                // allowed.
                Assert.Equal(0, reader.Permissions & PdfWriter.ALLOW_COPY);
                Assert.NotEqual(0, reader.Permissions & PdfWriter.ALLOW_PRINTING);
            }
        }

        [Fact]
        public void RemovePasswordWritesUnencryptedCopyWithText()
        {
            string dir = ToolHarness.NewDir();
            var result = ToolHarness.Run("removepwd", new[] { Encrypt(dir) }, dir, "SourcePassword", "123456");
            Assert.True(result.Success, result.Error);
            string output = Assert.Single(result.OutputFiles);
            Assert.False(PdfIO.ReadInfo(output).Encrypted);
            Assert.Contains("机密内容 Secret", PdfTextExtractor.ExtractAll(output));
            // The static full-permissions flag must still be off after the run, so later readers
            // are not affected by it.
            Assert.False(PdfReader.AllowOpenWithFullPermissions);
        }

        [Fact]
        public void RemovePasswordWithWrongPasswordGivesReadableMessage()
        {
            string dir = ToolHarness.NewDir();
            var result = ToolHarness.Run("removepwd", new[] { Encrypt(dir) }, dir, "SourcePassword", "wrong");
            Assert.False(result.Success);
            Assert.Equal(Friendly, result.Error);
        }

        [Fact]
        public void UnreadableEncryptionSaysCannotDecrypt()
        {
            // 把加密字典的 /R 改成移植版不认识的版本（等长替换，交叉引用表不变）
            string dir = ToolHarness.NewDir();
            string encrypted = Encrypt(dir);
            // Latin-1 maps each byte to exactly one char, so the string round trip rewrites
            // nothing but the replaced text.
            var latin1 = Encoding.GetEncoding("ISO-8859-1");
            string raw = latin1.GetString(File.ReadAllBytes(encrypted));
            // Confirms that setpwd wrote revision 4, so the replacement really changes the file.
            Assert.Contains("/R 4", raw);
            File.WriteAllBytes(encrypted, latin1.GetBytes(raw.Replace("/R 4", "/R 9")));

            var result = ToolHarness.Run("removepwd", new[] { encrypted }, dir, "SourcePassword", "123456");
            Assert.False(result.Success);
            Assert.Contains("无法解密", result.Error);
        }
    }
}
