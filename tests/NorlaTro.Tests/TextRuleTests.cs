using System.Collections.Generic;
using System.Drawing;
using NorlaTro.Core;
using NorlaTro.Utils;
using Xunit;

namespace NorlaTro.Tests
{
    public class TextRuleTests
    {
        [Theory]
        [InlineData("你好世界 seyyr", "你好世界")]          // rare doubled letters
        [InlineData("今天开会 xxdisk", "今天开会")]         // glued nonsense tail
        [InlineData("我在看 CCTV 新闻", "我在看 CCTV 新闻")]  // acronym kept
        [InlineData("hello world", "hello world")]
        [InlineData("好+-*/=%^&~啊", "")]                   // mostly symbols
        [InlineData("Press sTArt now", "Press now")]        // case flips inside a word
        public void PostProcessor_DropsNonsense(string input, string expected)
        {
            Assert.Equal(expected, OcrPostProcessor.Process(input));
        }

        [Fact]
        public void Similarity_UsesEditDistancePercent()
        {
            Assert.True(TextSimilarityUtil.ShouldDeduplicate("今天天气很好啊", "今天天气很好", 85));
            Assert.False(TextSimilarityUtil.ShouldDeduplicate("今天天气很好", "明天天气不好", 85));
            Assert.False(TextSimilarityUtil.ShouldDeduplicate("", "", 85));
        }

        [Fact]
        public void FrameDeduper_RepeatsWithinTwoSecondsOnly()
        {
            var deduper = new FrameDeduper();
            Assert.False(deduper.IsDuplicate("第一句", 0));
            Assert.True(deduper.IsDuplicate("第一句", 0.5));
            Assert.True(deduper.IsDuplicate("第一句", 2.5));
            Assert.False(deduper.IsDuplicate("第二句话", 3));
            Assert.False(deduper.IsDuplicate("第二句话", 6));
        }

        [Fact]
        public void Stabilizer_CommitsOnSecondFrameOnceAndFlushesTheRest()
        {
            var s = new SubtitleStabilizer();
            Assert.False(s.TryCommit("我们出发吧", 1.0, out _, out _));
            Assert.True(s.TryCommit("我们出发吧", 1.5, out string line, out double t));
            Assert.Equal(("我们出发吧", 1.0), (line, t));
            Assert.False(s.TryCommit("我们出发吧", 2.0, out _, out _));
            Assert.False(s.TryCommit("", 2.5, out _, out _));
            Assert.False(s.TryCommit("再见", 3.0, out _, out _));
            Assert.True(s.TryFlush(out line, out t));
            Assert.Equal(("再见", 3.0), (line, t));
            Assert.False(s.TryFlush(out _, out _));
        }

        private static OcrTextRegion Region(string text, int x, int y, int height, float score = 0.95f) =>
            new OcrTextRegion { Text = text, Score = score, Box = new Rectangle(x, y, 100, height) };

        [Fact]
        public void SubtitleLine_OrdersLinesAndDropsSmallOrUnsureText()
        {
            var regions = new List<OcrTextRegion>
            {
                Region("world", 300, 100, 40),
                Region("Hello", 50, 105, 40),
                Region("台标", 0, 0, 12),
                Region("next", 50, 160, 40),
                Region("???", 400, 160, 40, 0.2f),
            };
            Assert.Equal("Hello world next", OcrEngine.ToSubtitleLine(regions, true, true));
            Assert.Equal("台标 Hello world next ???", OcrEngine.ToSubtitleLine(regions, false, false));
            Assert.Equal("你好世界", OcrEngine.ToSubtitleLine(new List<OcrTextRegion> { Region("你好", 0, 0, 30), Region("世界", 200, 0, 30) }, false, false));
        }

        [Fact]
        public void VideoLine_WatermarksAndNoiseAreRemoved()
        {
            Assert.Equal("真的 假的", OcrEngine.StripEdgeWatermarkTokens("@someone 真的 假的 www.site.com"));
            Assert.Equal("去 abc.com 看", OcrEngine.StripEdgeWatermarkTokens("去 abc.com 看"));
            Assert.True(OcrEngine.IsVideoNoiseFrame("00:12:31"));
            Assert.False(OcrEngine.IsVideoNoiseFrame("好"));
        }
    }
}
