/*
 * Runs the built-in self-test and reads its line-based report. Only the window-loading steps may
 * fail, and the number of passing lines must match exactly.
 */
using System.Linq;
using TelvaRia.Core;
using Xunit;

namespace TelvaRia.Tests
{
    public class SelfTestTests
    {
        /// <summary>
        /// Prefixes of the only step names whose "[失败] " lines are tolerated.
        /// </summary>
        private static readonly string[] WindowSteps =
        {
            "主窗口 + 蓝白主题 XAML 加载", "关于 / 免责声明 / 参数窗口 XAML 加载", "预览窗口（PDF 首页渲染）",
            "打赏支持窗口 + 8 个品牌素材加载", "二维码放大窗口 XAML 加载"
        };

        [Fact]
        public void EveryStepButTheWindowsPasses()
        {
            string report = SelfTest.Run();
            var failed = report.Split('\n').Where(l => l.StartsWith("[失败] ")).ToList();
            Assert.True(failed.All(l => WindowSteps.Any(w => l.StartsWith("[失败] " + w))), report);
            // Exactly 32 steps must pass, so adding or removing a self-test step changes this
            // count.
            Assert.Equal(32, report.Split('\n').Count(l => l.StartsWith("[通过] ")));
        }
    }
}
