using System.IO;
using NorlaTro.Core;
using Xunit;

namespace NorlaTro.Tests
{
    public class OcrRecognitionTests
    {
        [Fact]
        public void ImageFile_IsRecognisedAsLinesAndAsTable()
        {
            string path = Path.Combine(TestMedia.TempDir("image"), "table.png");
            File.WriteAllBytes(path, TestMedia.RenderPng(800, 260,
                ("Name", 40, 80, 40), ("Price", 480, 80, 40),
                ("Apple", 40, 190, 40), ("Orange", 480, 190, 40)));

            OcrDetectResult result = OcrEngine.Detect(path);
            string table = OcrEngine.ToTableText(result.Regions);

            Assert.Equal(new[] { "Name Price", "Apple Orange" }, result.Text.Split('\n'));
            Assert.Equal(new[] { "Name\tPrice", "Apple\tOrange" }, table.Split('\n'));
        }

        [Fact]
        public void ScreenFrame_GivesOneSubtitleLine()
        {
            byte[] frame = TestMedia.RenderPng(700, 200, ("Good morning", 30, 80, 40), ("everyone", 30, 160, 40));

            var regions = OcrEngine.DetectScreenWithFallback(frame, true).Regions;
            string line = OcrPostProcessor.Process(OcrEngine.ToSubtitleLine(regions, false, false));

            Assert.Equal("Good morning everyone", line);
        }
    }
}
