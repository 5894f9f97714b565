using System;
using System.Diagnostics;
using System.IO;
using SkiaSharp;

namespace NorlaTro.Tests
{
    /// <summary>Generates test images (SkiaSharp) and videos (ffmpeg drawtext) with known text.</summary>
    internal static class TestMedia
    {
        public static string TempDir(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "norlatro_tests", name + "_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Black text on white; each line is (text, x, baseline y, size).</summary>
        public static byte[] RenderPng(int width, int height, params (string Text, float X, float Y, float Size)[] lines)
        {
            using var bitmap = new SKBitmap(width, height);
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.White);
                using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
                foreach (var line in lines)
                {
                    using var font = new SKFont(SKTypeface.FromFamilyName("DejaVu Sans"), line.Size);
                    canvas.DrawText(line.Text, line.X, line.Y, font, paint);
                }
            }
            using SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }

        /// <summary>A 640x360 clip of the given seconds: topText near the top, bottomText near the bottom.</summary>
        public static string MakeVideo(string dir, string name, string topText, string bottomText, int seconds = 3)
        {
            string filter = $"drawtext=text='{bottomText}':fontcolor=white:fontsize=44:x=(w-tw)/2:y=h-90";
            if (topText.Length > 0)
                filter = $"drawtext=text='{topText}':fontcolor=white:fontsize=44:x=(w-tw)/2:y=40," + filter;
            return MakeClip(dir, name, seconds, filter);
        }

        /// <summary>A 640x360 black clip with Chinese subtitles at the bottom, each shown from From to To seconds.</summary>
        public static string MakeChineseVideo(string dir, string name, int seconds, params (string Text, int From, int To)[] cues)
        {
            string filter = string.Join(",", Array.ConvertAll(cues, c =>
                $"drawtext=font='WenQuanYi Micro Hei':text='{c.Text}':fontcolor=white:fontsize=44:x=(w-tw)/2:y=h-90:enable='between(t,{c.From},{c.To})'"));
            return MakeClip(dir, name, seconds, filter);
        }

        /// <summary>A 640x360 black clip of the given seconds with the ffmpeg video filter applied.</summary>
        private static string MakeClip(string dir, string name, int seconds, string filter)
        {
            string path = Path.Combine(dir, name);
            Run("ffmpeg", "-y", "-v", "error", "-f", "lavfi", "-i", $"color=c=black:s=640x360:d={seconds}",
                "-vf", filter, "-pix_fmt", "yuv420p", path);
            return path;
        }

        /// <summary>The program looks for ffmpeg.exe and ffprobe.exe in ffmpeg/ beside itself.</summary>
        public static void LinkFfmpegBesideApp()
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg");
            Directory.CreateDirectory(dir);
            foreach (string tool in new[] { "ffmpeg", "ffprobe" })
            {
                string link = Path.Combine(dir, tool + ".exe");
                if (!File.Exists(link))
                    File.CreateSymbolicLink(link, "/usr/bin/" + tool);
            }
        }

        private static void Run(string file, params string[] args)
        {
            var info = new ProcessStartInfo(file) { RedirectStandardError = true };
            foreach (string a in args) info.ArgumentList.Add(a);
            using var p = Process.Start(info);
            string err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException(err);
        }
    }
}
