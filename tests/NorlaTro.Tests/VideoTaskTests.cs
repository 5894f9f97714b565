using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NorlaTro.Core;
using Xunit;

namespace NorlaTro.Tests
{
    public class VideoTaskTests
    {
        private readonly RecognitionTaskRunner _runner = new RecognitionTaskRunner();
        private readonly ConcurrentQueue<(int Item, string Text, double Start)> _texts = new();
        private readonly ConcurrentQueue<List<string>> _frames = new();
        private readonly ConcurrentQueue<(int Index, string State)> _items = new();
        private readonly ConcurrentQueue<int> _progressItems = new();
        private readonly string _dir = TestMedia.TempDir("video");
        private bool? _cancelled;
        private string _error;

        public VideoTaskTests()
        {
            TestMedia.LinkFfmpegBesideApp();
            _runner.OnText += (_, text, start) => _texts.Enqueue((-1, text, start));
            _runner.OnItemText += (_, item, text, start) => _texts.Enqueue((item, text, start));
            _runner.OnFramesReady += (_, paths) => _frames.Enqueue(paths);
            _runner.OnItemState += (_, index, state, _) => _items.Enqueue((index, state));
            _runner.OnItemProgress += (_, index, _, _, _) => _progressItems.Enqueue(index);
            _runner.OnDone += (_, cancelled, _) => _cancelled = cancelled;
            _runner.OnError += (_, message) => _error = message;
        }

        private static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.Now.AddSeconds(120);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void SingleVideo_GivesSubtitlesFromTheChosenRegionOnly()
        {
            string video = TestMedia.MakeVideo(_dir, "clip.mp4", "APPLE", "HELLO WORLD");

            _runner.StartFileTask("v1", video, 0.5);
            WaitFor(() => _frames.Count > 0);
            Assert.Equal(4, _frames.Single().Count);
            _runner.SetVideoRegion("v1", 0f, 0.5f, 1f, 0.5f);
            WaitFor(() => _cancelled != null || _error != null);

            Assert.Null(_error);
            Assert.False(_cancelled);
            var cue = Assert.Single(_texts);
            Assert.Equal("HELLO WORLD", cue.Text);
            Assert.Equal(0, cue.Start);
        }

        [Fact]
        public void SingleVideo_ReadsChineseSubtitlesWithTheirTimes()
        {
            string video = TestMedia.MakeChineseVideo(_dir, "zh.mp4", 4, ("你要去哪里", 0, 2), ("我去市场买菜", 2, 4));

            _runner.StartFileTask("z1", video, 0.5);
            WaitFor(() => _frames.Count > 0);
            _runner.SetVideoRegion("z1", 0f, 0.5f, 1f, 0.5f);
            WaitFor(() => _cancelled != null || _error != null);

            Assert.Null(_error);
            Assert.Equal(new[] { ("你要去哪里", 0.0), ("我去市场买菜", 2.0) }, _texts.Select(t => (t.Text, t.Start)).ToArray());
        }

        [Fact]
        public void Batch_SharesOneRegionAndReportsEachVideo()
        {
            string broken = Path.Combine(_dir, "a_broken.mp4");
            File.WriteAllText(broken, "not a video");
            string video = TestMedia.MakeVideo(_dir, "b_clip.mp4", "", "SECOND VIDEO", 2);

            _runner.StartFileTask("b1", new[] { broken, video }, 0.5);
            WaitFor(() => _frames.Count > 0);
            _runner.SetVideoRegion("b1", 0f, 0f, 1f, 1f);
            WaitFor(() => _cancelled != null || _error != null);

            Assert.False(_cancelled);
            Assert.Equal(new[] { (0, "running"), (0, "error"), (1, "running"), (1, "done") }, _items.ToArray());
            Assert.Equal(new[] { (1, "SECOND VIDEO") }, _texts.Select(t => (t.Item, t.Text)).ToArray());
            Assert.Equal(new[] { 1 }, _progressItems.Distinct().ToArray());
        }

        [Fact]
        public void WaitingForRegion_CanResampleAndStop()
        {
            string video = TestMedia.MakeVideo(_dir, "clip.mp4", "", "TEXT", 2);

            _runner.StartFileTask("r1", video, 0.5);
            WaitFor(() => _frames.Count == 1);
            _runner.ResampleFrames("r1");
            WaitFor(() => _frames.Count == 2);
            Assert.All(_frames.Last(), p => Assert.Contains("sample_g1_", p));
            Assert.True(_runner.StopTask("r1"));
            WaitFor(() => _cancelled != null);

            Assert.True(_cancelled);
            Assert.False(_runner.HasRunningTask);
            Assert.Empty(_texts);
        }

        [Fact]
        public void NonVideoFiles_ReportErrors()
        {
            string text = Path.Combine(_dir, "notes.txt");
            File.WriteAllText(text, "x");
            _runner.StartFileTask("e1", text);
            Assert.Equal("不支持的文件类型: .txt", _error);

            string broken = Path.Combine(_dir, "broken.mp4");
            File.WriteAllText(broken, "not a video");
            _error = null;
            _runner.StartFileTask("e2", broken);
            WaitFor(() => _error != null);
            Assert.StartsWith("视频识别翻车了", _error);
        }
    }
}
