using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PaddleOCRSharp;
using SkiaSharp;

namespace NorlaTro.Core
{
    /// <summary>一个识别出的文字块：文字、置信度和在图中的外接矩形（像素）</summary>
    public class OcrTextRegion
    {
        public string Text { get; set; }
        public float Score { get; set; }
        public Rectangle Box { get; set; }
    }

    public class OcrDetectResult
    {
        public List<OcrTextRegion> Regions { get; set; } = new List<OcrTextRegion>();
        /// <summary>按版面排成的多行文字</summary>
        public string Text => OcrEngine.ToMultiLineText(Regions);
    }

    /// <summary>
    /// 识别入口：图片文件、屏幕帧、视频帧都经共享的 OcrEngineSingleton 引擎识别，
    /// 再按版面拼成多行文字、表格文字或一行字幕。
    /// </summary>
    public static class OcrEngine
    {
        // 平均置信度低于它时，放大一倍再认一遍
        private const float LowScore = 0.8f;
        // 字幕模式下丢弃的低置信度文字块
        private const float MinSubtitleScore = 0.5f;
        // 字幕模式下，比最高文字块矮过 60% 的小字（台标、角标）不算字幕
        private const double MainTextHeightRatio = 0.6;

        private static readonly Regex CjkChar = new Regex(@"[\u3000-\u303f\u3400-\u4dbf\u4e00-\u9fff\uf900-\ufaff\uff00-\uffef]");
        private static readonly Regex WatermarkToken = new Regex(@"^@\S+$|www\.|^[\w.-]+\.(com|cn|net|org|tv)$", RegexOptions.IgnoreCase);

        /// <summary>视频二次识别闸门：放大重认连续 3 次没带来更好结果，就先停 10 帧再试</summary>
        public class VideoSecondPassGate
        {
            private int _misses;
            private int _skipLeft;

            internal bool ShouldRun()
            {
                if (_skipLeft <= 0)
                    return true;
                _skipLeft--;
                return false;
            }

            internal void Report(bool helped)
            {
                if (helped)
                    _misses = 0;
                else if (++_misses >= 3)
                {
                    _misses = 0;
                    _skipLeft = 10;
                }
            }
        }

        public static void Prewarm()
        {
            _ = Task.Run(() => OcrEngineSingleton.Instance.Engine);
        }

        public static OcrDetectResult Detect(string filePath) => Recognize(File.ReadAllBytes(filePath));

        /// <summary>识别屏幕帧；没认出字（单次取词时还包括置信度偏低）就放大一倍再认，取更可信的结果</summary>
        public static OcrDetectResult DetectScreenWithFallback(byte[] frame, bool subtitleMode)
        {
            OcrDetectResult first = Recognize(frame);
            if (first.Regions.Count > 0 && (subtitleMode || MeanScore(first) >= LowScore))
                return first;
            using SKBitmap bitmap = Decode(frame);
            OcrDetectResult second = RecognizeEnlarged(bitmap);
            return MeanScore(second) > MeanScore(first) ? second : first;
        }

        /// <summary>只认视频帧里用户框出的区域（归一化坐标）；第一遍不可信时经闸门放大重认</summary>
        public static OcrDetectResult DetectVideoTwoPass(string framePath, RectangleF normRegion, VideoSecondPassGate gate)
        {
            using SKBitmap frame = Decode(File.ReadAllBytes(framePath));
            var crop = SKRectI.Round(new SKRect(
                normRegion.Left * frame.Width, normRegion.Top * frame.Height,
                normRegion.Right * frame.Width, normRegion.Bottom * frame.Height));
            crop.Intersect(new SKRectI(0, 0, frame.Width, frame.Height));
            using var part = new SKBitmap();
            if (crop.Width < 2 || crop.Height < 2 || !frame.ExtractSubset(part, crop))
                return new OcrDetectResult();
            OcrDetectResult first = Recognize(Encode(part));
            if ((first.Regions.Count > 0 && MeanScore(first) >= LowScore) || !gate.ShouldRun())
                return first;
            OcrDetectResult second = RecognizeEnlarged(part);
            bool helped = MeanScore(second) > MeanScore(first);
            gate.Report(helped);
            return helped ? second : first;
        }

        public static string ComputeFrameHash(byte[] frame) => Convert.ToHexString(SHA256.HashData(frame));

        public static string ToMultiLineText(List<OcrTextRegion> regions) =>
            string.Join("\n", GroupLines(regions).Select(line => JoinLine(line)));

        /// <summary>按行排版，同一行的各块用制表符分开，可直接粘贴进表格</summary>
        public static string ToTableText(List<OcrTextRegion> regions) =>
            string.Join("\n", GroupLines(regions).Select(line => string.Join("\t", line.Select(r => r.Text.Trim()))));

        /// <summary>把一帧里的文字块拼成一行字幕</summary>
        public static string ToSubtitleLine(List<OcrTextRegion> regions, bool dropLowScore, bool mainTextOnly)
        {
            var kept = regions.Where(r => !string.IsNullOrWhiteSpace(r.Text)).ToList();
            if (dropLowScore)
                kept = kept.Where(r => r.Score >= MinSubtitleScore).ToList();
            if (mainTextOnly && kept.Count > 0)
            {
                int tallest = kept.Max(r => r.Box.Height);
                kept = kept.Where(r => r.Box.Height >= tallest * MainTextHeightRatio).ToList();
            }
            return string.Join(" ", GroupLines(kept).Select(line => JoinLine(line)));
        }

        /// <summary>去掉字幕行首尾的水印词（@账号、网址）</summary>
        public static string StripEdgeWatermarkTokens(string line)
        {
            var tokens = (line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            while (tokens.Count > 0 && WatermarkToken.IsMatch(tokens[0]))
                tokens.RemoveAt(0);
            while (tokens.Count > 0 && WatermarkToken.IsMatch(tokens[tokens.Count - 1]))
                tokens.RemoveAt(tokens.Count - 1);
            return string.Join(" ", tokens);
        }

        /// <summary>一个字母或汉字都没有的帧（时间码、页码、符号）不是字幕</summary>
        public static bool IsVideoNoiseFrame(string line) => !(line ?? "").Any(char.IsLetter);

        private static OcrDetectResult Recognize(byte[] image)
        {
            PaddleOCREngine engine = OcrEngineSingleton.Instance.Engine
                ?? throw new InvalidOperationException(OcrEngineSingleton.BuildUserFacingFailureMessage());
            OCRResult result = engine.DetectText(image);
            var regions = (result?.TextBlocks ?? new List<TextBlock>())
                .Where(b => !string.IsNullOrWhiteSpace(b.Text) && b.BoxPoints.Count > 0)
                .Select(b =>
                {
                    int left = b.BoxPoints.Min(p => p.X), top = b.BoxPoints.Min(p => p.Y);
                    return new OcrTextRegion
                    {
                        Text = b.Text,
                        Score = b.Score,
                        Box = Rectangle.FromLTRB(left, top, b.BoxPoints.Max(p => p.X), b.BoxPoints.Max(p => p.Y))
                    };
                }).ToList();
            return new OcrDetectResult { Regions = regions };
        }

        private static float MeanScore(OcrDetectResult result) =>
            result.Regions.Count == 0 ? 0f : result.Regions.Average(r => r.Score);

        /// <summary>从上到下分行：竖直中心落在行首块上下边之间的块归入该行，行内从左到右</summary>
        private static List<List<OcrTextRegion>> GroupLines(IEnumerable<OcrTextRegion> regions)
        {
            var lines = new List<List<OcrTextRegion>>();
            foreach (OcrTextRegion r in regions.OrderBy(r => r.Box.Top + r.Box.Height / 2))
            {
                int center = r.Box.Top + r.Box.Height / 2;
                List<OcrTextRegion> line = lines.LastOrDefault();
                if (line != null && center >= line[0].Box.Top && center <= line[0].Box.Bottom)
                    line.Add(r);
                else
                    lines.Add(new List<OcrTextRegion> { r });
            }
            foreach (List<OcrTextRegion> line in lines)
                line.Sort((a, b) => a.Box.Left.CompareTo(b.Box.Left));
            return lines;
        }

        /// <summary>同行各块相连；两侧都是中文时不加空格</summary>
        private static string JoinLine(List<OcrTextRegion> line)
        {
            string text = "";
            foreach (string part in line.Select(r => r.Text.Trim()))
            {
                bool glue = text.Length == 0 || (CjkChar.IsMatch(text[^1].ToString()) && CjkChar.IsMatch(part[0].ToString()));
                text += glue ? part : " " + part;
            }
            return text;
        }

        private static SKBitmap Decode(byte[] image) =>
            SKBitmap.Decode(image) ?? throw new InvalidDataException("图片无法解码");

        private static byte[] Encode(SKBitmap bitmap)
        {
            using SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }

        private static OcrDetectResult RecognizeEnlarged(SKBitmap bitmap)
        {
            using SKBitmap enlarged = bitmap.Resize(new SKImageInfo(bitmap.Width * 2, bitmap.Height * 2),
                new SKSamplingOptions(SKCubicResampler.Mitchell));
            return Recognize(Encode(enlarged));
        }
    }
}
