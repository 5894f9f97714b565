/*
 * Runs OCR jobs under a caller-chosen task id, over a screen region, one image, one video, or a
 * batch of images or videos, and reports every result, progress step and hint through events. Each
 * Start method registers a CancellationTokenSource in _tasks under _lock and then hands the work
 * to the thread pool. Every worker calls RemoveTask before it raises its final OnDone or OnError,
 * and HasRunningTask and StopAllAndWait rely on that. Video jobs first extract sample frames, then
 * wait on a TaskCompletionSource until SetVideoRegion supplies a normalized subtitle region, and
 * ResampleFrames may add sample batches during that wait. After that, ffmpeg writes frames into a
 * temp folder, each frame is recognized as soon as it is complete, and the folder is deleted at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xabe.FFmpeg;

namespace NorlaTro.Core;

/// <summary>
/// Most events are raised on thread-pool threads. Only the validation errors in the Start methods
/// are raised synchronously on the caller's thread, so handlers that touch UI must marshal
/// themselves.
/// </summary>
public class RecognitionTaskRunner
{
    /// <summary>
    /// 判断识别区域是否被主界面挡住；挡住时暂停识别，挪开后继续。
    /// </summary>
    public Func<Rectangle, bool>? RegionBlocker;
    // 连续失败达到这个帧数才终止任务（防止识别引擎彻底坏掉时一直循环）
    private const int MaxConsecutiveFrameFailures = 5;

    // 视频批量一次最多识别的个数，超出的部分不认
    public const int MaxBatchVideos = 6;

    /// <summary>
    /// Set by SetupFfmpeg and read by ExtractSingleFrameAsync as the process to launch, so
    /// SetupFfmpeg must have run first. It is static and therefore shared by every runner instance.
    /// </summary>
    private static string? _ffmpegExe;

    /// <summary>
    /// The timestamp is -1 for single-shot screen capture and for images. In continuous screen mode
    /// it is whatever the stabilizer reports, and for a single video it is the frame's offset in
    /// seconds.
    /// </summary>
    public event Action<string, string, double>? OnText;            // taskId, text, timestampSeconds (-1=无)
    /// <summary>
    /// For image batches this carries finished images and the image count. For a single video it
    /// carries processed frames and an estimated total, which the processed count can exceed.
    /// Screen tasks never raise it.
    /// </summary>
    public event Action<string, int, int>? OnProgress;              // taskId, frameIndex, totalFrames
    public event Action<string, string>? OnNote;                    // taskId, note —— 进度/避让提示
    /// <summary>
    /// Raised once for the first sample batch and again after each successful ResampleFrames. The
    /// paths live in the task's temp folder and are deleted when the task ends.
    /// </summary>
    public event Action<string, List<string>>? OnFramesReady;       // taskId, frame paths (视频样帧就绪)
    /// <summary>
    /// 批量图片：一张认完推一次（taskId, 结果）。
    /// Index 是在队列里的位置——一共 6 张就是 0..5；失败的话 Text 为空、Error 带原因，
    /// 跳过它接着往下做。
    /// </summary>
    public event Action<string, BatchItemResult>? OnBatchItem;
    /// <summary>
    /// Raised only by the video batch, with the zero-based index of the video in the trimmed list.
    /// </summary>
    public event Action<string, int, string, double>? OnItemText;   // taskId, itemIndex, text, tSeconds —— 多视频批量字幕行
    /// <summary>
    /// Each video goes to "running" first, then to "done" if it produced at least one cue, "empty"
    /// if it produced none, or "error" with a summarized message.
    /// </summary>
    public event Action<string, int, string, string>? OnItemState;  // taskId, itemIndex, state(running/done/empty/error), note
    public event Action<string, int, int, int, int>? OnItemProgress; // taskId, itemIndex, itemTotal, processed, framesTotal
    /// <summary>
    /// The cancelled flag is true after StopTask or StopAll. doneReason is set only when a
    /// continuous screen task hits its auto-stop limit.
    /// </summary>
    public event Action<string, bool, string?>? OnDone;             // taskId, cancelled, doneReason(自动停止原因 null)
    /// <summary>
    /// Raised in place of OnDone when a task fails, and also for requests rejected before a task is
    /// registered.
    /// </summary>
    public event Action<string, string>? OnError;                   // taskId, message

    /// <summary>
    /// Holds one entry per live task. The presence of an id is the duplicate guard in the Start
    /// methods and what StopTask cancels, and RemoveTask disposes the source when the entry is
    /// removed.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _tasks = new();
    /// <summary>
    /// Present only while a video task is waiting for the user to choose a region. SetVideoRegion
    /// completes the entry.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<RectangleF>> _videoRegions = new();
    /// <summary>
    /// Has the same lifetime as _videoRegions. It holds what ResampleFrames needs to extract
    /// another batch from the same video.
    /// </summary>
    private readonly Dictionary<string, VideoContext> _videoContexts = new();
    /// <summary>
    /// Holds the ids that have a resample in progress, so repeated requests cannot run two
    /// extractions at once.
    /// </summary>
    private readonly HashSet<string> _resampling = new();
    /// <summary>
    /// Guards all four collections above. Events are raised outside it.
    /// </summary>
    private readonly object _lock = new();

    public RecognitionTaskRunner()
    {
    }

    /// <summary>
    /// Stays true while any id remains registered, including a video task that is only waiting for
    /// region selection.
    /// </summary>
    public bool HasRunningTask
    {
        get
        {
            lock (_lock)
            {
                return _tasks.Count > 0;
            }
        }
    }

    /// <summary>
    /// intervalMs is a minimum period per round, not a fixed sleep. once=true captures a single
    /// frame. table only matters together with once, and autoStopMin of 0 disables auto-stop.
    /// </summary>
    public void StartScreenTask(string taskId, Rectangle region, int intervalMs = 500, bool once = false,
        bool table = false, int autoStopMin = 0)
    {
        // A region smaller than 2 px in either dimension is rejected before registration, so the
        // id stays free.
        if (region.Width < 2 || region.Height < 2)
        {
            OnError?.Invoke(taskId, "识别区域无效");
            return;
        }
        var cts = new CancellationTokenSource();
        lock (_lock)
        {
            if (_tasks.ContainsKey(taskId))
            {
                OnError?.Invoke(taskId, "任务已存在");
                return;
            }
            // Registering before the loop starts means StopTask works at once and a second start
            // with the same id fails.
            _tasks[taskId] = cts;
        }

        // 启动屏幕识别循环（后台运行）
        _ = Task.Run(() => ScreenLoopAsync(taskId, region, intervalMs, once, table, autoStopMin, cts.Token));
    }

    /// <summary>
    /// 屏幕识别主循环。
    /// 三段式职责：
    ///   1. 遮挡/自动停止监控（RegionBlocker 检测区域是否被挡 + 自动停止倒计时）；
    ///   2. 截图+OCR（Task.Run 卸到线程池后台，通过 await 返回主流程）；
    ///   3. 下一帧调度（Task.Delay 实现帧节流）。
    /// once 识别产出整段文字（可选表格格式）；连续模式是字幕类，经稳定化后产出字幕行。
    /// </summary>
    private async Task ScreenLoopAsync(string taskId, Rectangle region, int intervalMs, bool once,
        bool table, int autoStopMin, CancellationToken token)
    {
        // Used only in continuous mode. Every combined line goes through TryCommit, and whatever
        // is still pending is flushed after the loop.
        var stabilizer = new SubtitleStabilizer();
        // Drives both the auto-stop check and the capture timestamps, so timestamps are seconds
        // since the task started.
        var stopwatch = Stopwatch.StartNew();
        // Remembers the previous round's blocked state, so the cover note and the clearing note
        // fire only on a change.
        bool blocked = false;
        // Counts consecutive failed rounds. Any round without an exception resets it, including a
        // blocked round that did no capture.
        int failures = 0;
        // Consulted after the loop only in once mode, where one failure becomes an OnError instead
        // of an OnDone.
        string? lastError = null;
        string? doneReason = null;

        // 增量 OCR：帧哈希缓存——上一帧相同就复用上一帧的结果
        string? lastFrameHash = null;
        // Paired with lastFrameHash. Both are written inside the Task.Run lambda, but rounds are
        // awaited one after another, so two rounds never touch them at the same time.
        List<string>? lastFrameLines = null;

        try
        {
            while (!token.IsCancellationRequested)
            {
                // 1. 自动停止守卫
                if (!once && autoStopMin > 0 && stopwatch.Elapsed.TotalMinutes >= autoStopMin)
                {
                    // The loop exits normally, so the task ends with OnDone(cancelled=false) and
                    // this reason.
                    doneReason = $"已到设定的 {autoStopMin} 分钟，自动停止";
                    break;
                }

                // Taken after the auto-stop check, so the throttle below includes capture and OCR
                // time in the interval.
                long tickStartMs = stopwatch.ElapsedMilliseconds;

                try
                {
                    // The blocker is skipped in once mode, so a single shot always captures, even
                    // when covered. A null blocker counts as not blocked.
                    bool isBlocked = !once && (RegionBlocker?.Invoke(region) ?? false);
                    if (isBlocked)
                    {
                        // Announces only the first blocked round. The empty note sent after
                        // unblocking is the signal to clear it.
                        if (!blocked)
                            OnNote?.Invoke(taskId, "主界面挡住了识别区域，把它挪开就继续识别");
                        blocked = true;
                    }
                    else
                    {
                        if (blocked)
                            OnNote?.Invoke(taskId, "");
                        blocked = false;

                        // 2. 后台截图+OCR
                        var (lines, capturedAt) = await Task.Run(() =>
                        {
                            // Taken before the capture, so the timestamp marks when the frame was
                            // grabbed, not when OCR finished.
                            double sampledAt = stopwatch.Elapsed.TotalSeconds;
                            byte[] frame = ScreenCapture.CaptureBytes(region);
                            // In once mode no hash is computed, so the cache below can never hit.
                            string? frameHash = once ? null : OcrEngine.ComputeFrameHash(frame);
                            // An unchanged frame, such as a subtitle held on screen, reuses the
                            // previous lines without running OCR. The cached lines then reach the
                            // stabilizer again.
                            if (frameHash != null && frameHash == lastFrameHash)
                            {
                                OcrDiagnostics.Log($"屏幕拍 cache-hit t={sampledAt:F2}");
                                return (lastFrameLines!, sampledAt);
                            }
                            var result = OcrEngine.DetectScreenWithFallback(frame, !once);
                            OcrDiagnostics.Log($"屏幕拍 ocr t={sampledAt:F2} blocks={result.Regions.Count}");
                            var regions = result.Regions;
                            // Either way the list has exactly one element: the whole text in once
                            // mode, or one post-processed subtitle line in continuous mode.
                            List<string> frameLines = once
                                ? new List<string> { table ? OcrEngine.ToTableText(regions) : OcrEngine.ToMultiLineText(regions) }
                                : new List<string> { OcrPostProcessor.Process(OcrEngine.ToSubtitleLine(regions, false, false)) };
                            // The cache is updated only after OCR succeeds. A failed round leaves
                            // the previous hash and lines in place.
                            lastFrameHash = frameHash;
                            lastFrameLines = frameLines;
                            return (frameLines, sampledAt);
                        }, token);

                        // A result that arrives after cancellation is dropped without being
                        // reported.
                        if (!token.IsCancellationRequested)
                        {
                            if (once)
                            {
                                string text = lines.Count > 0 ? lines[0] : "";
                                // A blank single-shot result raises no OnText, but the task still
                                // ends with OnDone.
                                if (!string.IsNullOrWhiteSpace(text))
                                    OnText?.Invoke(taskId, text, -1);
                            }
                            else
                            {
                                // 屏幕模式是字幕类：一帧里的多行拼成一条，交给稳定化整体提交
                                string combined = string.Join(" ",
                                    lines.Select(t => (t ?? "").Trim()).Where(t => t.Length > 0));
                                // Blank frames are passed in too, because the stabilizer decides
                                // when a line is ready. Only the line and ts it returns are
                                // emitted.
                                if (stabilizer.TryCommit(combined, capturedAt, out var line, out var ts))
                                    OnText?.Invoke(taskId, line, ts);
                            }
                        }
                    }

                    // Reached only if the round raised no exception.
                    failures = 0;   // 成功清零，避免偶发失败累积
                    lastError = null;
                }
                catch (OperationCanceledException)
                {
                    // Reached when Task.Run or the capture work observes the token. The loop exits
                    // and the code below reports a cancelled done.
                    break;
                }
                catch (Exception ex)
                {
                    // 偶发失败不当成识别结果推送；连续失败达到阈值再抛出，交给外层 catch 走 OnError。
                    lastError = ex.Message;
                    // Below the threshold the failure is swallowed and the loop retries on the
                    // next round. For example, four failures in a row pass quietly and the fifth
                    // throws.
                    failures++;
                    // The exception escapes this try and reaches the outer catch, which removes
                    // the task and raises OnError. Once mode breaks out after its single round,
                    // before the threshold can be reached.
                    if (failures >= MaxConsecutiveFrameFailures)
                        throw new InvalidOperationException(
                            $"连续 {failures} 帧识别失败，已停止：{ex.Message}", ex);
                }

                // 单次模式下跑完一帧就退出
                if (once) break;

                // 3. 节流（补足本轮之外的剩余间隔，保证单轮间隔 >= intervalMs）
                int elapsedMs = (int)(stopwatch.ElapsedMilliseconds - tickStartMs);
                // With intervalMs 500 and a 180 ms round the loop waits 320 ms. With a 700 ms
                // round it waits 0 and starts the next round at once.
                int delayMs = Math.Max(0, intervalMs - elapsedMs);

                try
                {
                    await Task.Delay(delayMs, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            // Removed before the final events, so handlers already see HasRunningTask false and
            // can reuse the id.
            RemoveTask(taskId);
            // Emits any line the stabilizer still holds, including after a cancellation.
            if (!once && stabilizer.TryFlush(out var tail, out var tailTs))
                OnText?.Invoke(taskId, tail, tailTs);
            // A failed single shot becomes OnError instead of OnDone, unless the failure came with
            // a cancellation.
            if (once && lastError != null && !token.IsCancellationRequested)
            {
                OnError?.Invoke(taskId, "屏幕取词失败：" + lastError);
                return;
            }
            OnDone?.Invoke(taskId, token.IsCancellationRequested, doneReason);
        }
        catch (Exception ex)
        {
            // Reached by the threshold exception above and by any exception raised from the final
            // event handlers.
            RemoveTask(taskId);
            OnError?.Invoke(taskId, ex.Message);
        }
    }

    /// <summary>
    /// Lowercasing the extension makes the test case-insensitive, so ".PNG" matches.
    /// </summary>
    private static bool IsImageFile(string path) =>
        ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    private static bool IsVideoFile(string path) =>
        VideoExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// Dispatches on the file extension. frameInterval is the number of seconds between video
    /// frames, and table applies only to images.
    /// </summary>
    public void StartFileTask(string taskId, string filePath, double frameInterval = 0.5, bool table = false)
    {
        // A missing file is rejected before registration, so the id stays free.
        if (!File.Exists(filePath))
        {
            OnError?.Invoke(taskId, "文件不存在");
            return;
        }
        string ext = Path.GetExtension(filePath).ToLowerInvariant();
        var cts = new CancellationTokenSource();
        lock (_lock)
        {
            if (_tasks.ContainsKey(taskId))
            {
                OnError?.Invoke(taskId, "任务已存在");
                return;
            }
            _tasks[taskId] = cts;
        }

        if (ImageExtensions.Contains(ext))
        {
            _ = Task.Run(() => RecognizeImageAsync(taskId, filePath, table, cts.Token));
            return;
        }
        if (VideoExtensions.Contains(ext))
        {
            _ = Task.Run(() => RecognizeVideoAsync(taskId, filePath, frameInterval, cts.Token));
            return;
        }
        // The id was already registered, so it must be removed before the error is reported.
        RemoveTask(taskId);
        OnError?.Invoke(taskId, "不支持的文件类型: " + ext);
    }

    /// <summary>
    /// The multi-file overload filters the list and falls back to the single-file path whenever
    /// exactly one usable file is left.
    /// </summary>
    public void StartFileTask(string taskId, IReadOnlyList<string> filePaths, double frameInterval = 0.5, bool table = false)
    {
        if (filePaths == null || filePaths.Count == 0)
        {
            OnError?.Invoke(taskId, "未选择文件");
            return;
        }
        // A lone path goes straight to the single-file overload, which does its own existence and
        // extension checks.
        if (filePaths.Count == 1)
        {
            StartFileTask(taskId, filePaths[0], frameInterval, table);
            return;
        }

        // Blank and missing paths are dropped silently instead of failing the whole request.
        var existing = filePaths.Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p)).ToList();
        var images = existing.Where(IsImageFile).ToList();
        var videos = existing.Where(IsVideoFile).ToList();
        // Files with other extensions have already been dropped. Mixing the two kinds of file is
        // rejected outright.
        if (images.Count > 0 && videos.Count > 0)
        {
            OnError?.Invoke(taskId, "一次批量只认同一类，图片和视频请分开识别");
            return;
        }
        var chosen = images.Count > 0 ? images : videos;
        if (chosen.Count == 0)
        {
            OnError?.Invoke(taskId, "选的文件里没有能识别的图片或视频");
            return;
        }
        // For example, if three files are chosen and two are missing, the remaining one runs as a
        // plain single-file task.
        if (chosen.Count == 1)
        {
            StartFileTask(taskId, chosen[0], frameInterval, table);
            return;
        }

        var cts = new CancellationTokenSource();
        lock (_lock)
        {
            if (_tasks.ContainsKey(taskId))
            {
                OnError?.Invoke(taskId, "任务已存在");
                return;
            }
            _tasks[taskId] = cts;
        }

        if (images.Count > 0)
        {
            _ = Task.Run(() => RecognizeImageBatchAsync(taskId, images, table, cts.Token));
            return;
        }
        // Videos beyond MaxBatchVideos are trimmed inside the worker, not here.
        _ = Task.Run(() => RecognizeVideoBatchAsync(taskId, videos, frameInterval, cts.Token));
    }

    /// <summary>
    /// In table mode the text is rebuilt from the detected regions. Otherwise the engine's own text
    /// is used.
    /// </summary>
    private static string ImageText(string filePath, bool table)
    {
        var result = OcrEngine.Detect(filePath);
        return table ? OcrEngine.ToTableText(result.Regions) : result.Text;
    }

    private async Task RecognizeImageBatchAsync(string taskId, List<string> filePaths, bool table, CancellationToken token)
    {
        int total = filePaths.Count;
        OnNote?.Invoke(taskId, Pick(
            $"一共 {total} 张，我按顺序一张一张来~",
            $"{total} 张图收到，排好队挨个开工，稍等哈…",
            $"批量模式：{total} 张，一张一张念给你听~"));
        int finished = 0;
        int failed = 0;
        try
        {
            for (int i = 0; i < total; i++)
            {
                // Cancellation is checked before each image. An image already being recognized is
                // awaited to the end, because the token only stops a Task.Run that has not started
                // yet.
                token.ThrowIfCancellationRequested();
                string path = filePaths[i];
                string fileName = Path.GetFileName(path);
                try
                {
                    string text = await Task.Run(() => ImageText(path, table), token);
                    // A null result is reported as an empty string.
                    OnBatchItem?.Invoke(taskId, new BatchItemResult { Index = i, FileName = fileName, Text = text ?? "" });
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so that cancellation ends the whole batch instead of counting as
                    // one failed image.
                    throw;
                }
                catch (Exception ex)
                {
                    // A failed image is reported with an Error and still counts toward finished
                    // and progress.
                    failed++;
                    OnBatchItem?.Invoke(taskId, new BatchItemResult { Index = i, FileName = fileName, Text = "", Error = ex.Message });
                }
                finished++;
                OnProgress?.Invoke(taskId, finished, total);
            }

            RemoveTask(taskId);
            if (failed > 0)
                OnNote?.Invoke(taskId, $"有 {failed} 张没认出来，其余都好了~");
            // The batch finishes with a normal done even if every image failed. Failures show up
            // only through the per-item Error and the note.
            OnDone?.Invoke(taskId, false, null);
        }
        catch (OperationCanceledException)
        {
            RemoveTask(taskId);
            OnDone?.Invoke(taskId, true, null);
        }
        catch (Exception ex)
        {
            RemoveTask(taskId);
            OnError?.Invoke(taskId, "批量识别失败: " + ex.Message);
        }
    }

    /// <summary>
    /// A blank result raises no OnText, but the task still ends with OnDone.
    /// </summary>
    private async Task RecognizeImageAsync(string taskId, string filePath, bool table, CancellationToken token)
    {
        try
        {
            string text = await Task.Run(() => ImageText(filePath, table), token);
            RemoveTask(taskId);
            if (!string.IsNullOrWhiteSpace(text))
                OnText?.Invoke(taskId, text, -1);
            OnDone?.Invoke(taskId, false, null);
        }
        catch (OperationCanceledException)
        {
            RemoveTask(taskId);
            OnDone?.Invoke(taskId, true, null);
        }
        catch (Exception ex)
        {
            RemoveTask(taskId);
            OnError?.Invoke(taskId, "图片识别失败: " + ex.Message);
        }
    }

    private static string Pick(params string[] options)
    {
        // Random is not thread-safe, and notes come from several task threads, so access is
        // serialized.
        lock (_noteRandom)
        {
            return options[_noteRandom.Next(options.Length)];
        }
    }

    private async Task RecognizeVideoAsync(string taskId, string filePath, double frameInterval, CancellationToken token)
    {
        // Each task gets its own folder under the system temp path. ResampleFrames builds the same
        // path, so its samples are removed with the task.
        string tempDir = Path.Combine(Path.GetTempPath(), "norlatro_frames", taskId);
        try
        {
            Directory.CreateDirectory(tempDir);
            // Throws when the executables are missing. The catch below turns that into OnError.
            SetupFfmpeg();
            // A non-positive interval falls back to 0.5 s, which keeps the fps calculation from
            // dividing by zero.
            if (frameInterval <= 0)
                frameInterval = 0.5;

            OnNote?.Invoke(taskId, Pick("收到视频！让我先瞅瞅这是个啥…", "视频到手，先做个体检，看看多长~", "好嘞，先摸摸底，别急哈…"));
            var info = await FFmpeg.GetMediaInfo(filePath);
            double durationSeconds = info.Duration.TotalSeconds;
            RequireReadableVideo(info, filePath, durationSeconds);
            var videoStream = info.VideoStreams.First();
            int width = videoStream.Width;
            int height = videoStream.Height;
            // Videos longer than two minutes get 6 samples and others get 4. ResampleFrames and
            // the batch apply the same rule.
            int sampleCount = durationSeconds > 120 ? 6 : 4;
            OnNote?.Invoke(taskId, Pick(
                $"时长 {FormatDuration(durationSeconds)}，{width}×{height}。先揪 {sampleCount} 张样帧，找找字幕躲哪儿了~",
                $"这视频 {FormatDuration(durationSeconds)}，{width}×{height}。抽 {sampleCount} 张样帧探探路~",
                $"体检完毕：{FormatDuration(durationSeconds)}、{width}×{height}。现在抽 {sampleCount} 张样帧~"));

            var samples = await ExtractSampleFramesAsync(taskId, tempDir, filePath, durationSeconds, sampleCount, 0, token);
            // The task was registered, so it is removed before the error. The finally block still
            // deletes the folder.
            if (samples.Count == 0)
            {
                RemoveTask(taskId);
                OnError?.Invoke(taskId, "没能从视频里抠出样帧，这视频有点难搞~");
                return;
            }

            OnNote?.Invoke(taskId, Pick(
                "样帧出炉！👀 挑一张顺眼的，把字幕框出来，我在这儿等你~",
                "搞定！👇 在下面挑张样帧，按住拖一拖，把字幕圈出来~",
                "样帧备好啦~ 挑一张，把字幕框住，框完点确认我就开工~"));

            // 等用户在样帧上框出字幕区域（SetVideoRegion 回填）
            var regionTcs = new TaskCompletionSource<RectangleF>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Stored so that ResampleFrames knows which file and duration to sample from. Group
            // counts the batches requested so far.
            var context = new VideoContext { FilePath = filePath, Duration = durationSeconds, Group = 0 };
            // Registered before OnFramesReady fires, so a handler that calls SetVideoRegion
            // immediately finds the waiting source.
            lock (_lock)
            {
                _videoRegions[taskId] = regionTcs;
                _videoContexts[taskId] = context;
            }
            OnFramesReady?.Invoke(taskId, samples);

            RectangleF normRegion;
            // Cancellation completes the wait as canceled. Awaiting it then throws an
            // OperationCanceledException, which the first catch handles.
            using (token.Register(() => regionTcs.TrySetCanceled()))
            {
                normRegion = await regionTcs.Task;
            }
            // Cleared right after selection, so later SetVideoRegion or ResampleFrames calls for
            // this id are ignored.
            ClearVideoState(taskId);
            token.ThrowIfCancellationRequested();

            // An itemIndex of -1 selects the single-video events. Streamed frames go to the same
            // folder as the samples but use different file names.
            await RecognizeVideoFramesAsync(taskId, filePath, frameInterval, normRegion, tempDir, -1, 0, token);
            OnNote?.Invoke(taskId, Pick("收工！🎉 帧全部啃完，字幕都在这儿啦~", "搞定！识别完毕，成果奉上~", "完美收官！一帧都没落下~"));
            RemoveTask(taskId);
            OnDone?.Invoke(taskId, false, null);
        }
        catch (OperationCanceledException)
        {
            ClearVideoState(taskId);
            RemoveTask(taskId);
            OnDone?.Invoke(taskId, true, null);
        }
        catch (Exception ex)
        {
            ClearVideoState(taskId);
            RemoveTask(taskId);
            // SummarizeFfmpegError trims long ffmpeg output down to the last useful lines.
            OnError?.Invoke(taskId, "视频识别翻车了: " + SummarizeFfmpegError(ex.Message));
        }
        finally
        {
            // Cleanup is best effort. A locked file leaves the folder behind without raising an
            // error.
            try
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
            }
            catch
            {
            }
        }
    }

    private static void RequireReadableVideo(IMediaInfo info, string filePath, double durationSeconds)
    {
        string fileName = Path.GetFileName(filePath);
        // Checked before the callers use VideoStreams.First(), which would throw on a file without
        // a video stream.
        if (!info.VideoStreams.Any())
            throw new InvalidOperationException("《" + fileName + "》里没有视频画面，提取不了字幕");
        if (durationSeconds <= 0)
            throw new InvalidOperationException("《" + fileName + "》读不出时长，文件可能已损坏");
    }

    /// <summary>
    /// 边切帧边识别：ffmpeg 往 frameDir 写帧，写完一帧就认一帧、认完即删。
    /// itemIndex &lt; 0 表示单视频，否则是批量中的第几个。返回产出的字幕条数。
    /// </summary>
    private async Task<int> RecognizeVideoFramesAsync(string taskId, string filePath, double frameInterval,
        RectangleF normRegion, string frameDir, int itemIndex, int itemTotal, CancellationToken token)
    {
        // A single video uses the task folder, while batch items each use their own subfolder.
        Directory.CreateDirectory(frameDir);
        // The file is probed again here because batch items other than the sample video have not
        // been probed yet.
        var info = await FFmpeg.GetMediaInfo(filePath);
        double durationSeconds = info.Duration.TotalSeconds;
        RequireReadableVideo(info, filePath, durationSeconds);
        var videoStream = info.VideoStreams.First();

        OnNote?.Invoke(taskId, itemIndex < 0
            ? Pick("区域锁定！🎯 开始抽帧，只盯你框的那一小块，别的文字一概不理~",
                "收到！就认你框的这块地，现在把视频切成一帧帧~",
                "好嘞，锁定目标！先切帧，马上开啃~")
            : Pick($"第 {itemIndex + 1}/{itemTotal} 个：{FormatDuration(durationSeconds)}，切帧开啃~",
                $"轮到第 {itemIndex + 1}/{itemTotal} 个（{FormatDuration(durationSeconds)}），照你框的那块认~"));

        // The numbering starts at 1 by ffmpeg's image sequence default, and that matches the
        // starting value of expected below.
        string outputPattern = Path.Combine(frameDir, "frame_%d.jpg");
        var conversion = FFmpeg.Conversions.New();
        conversion.AddStream(videoStream);
        conversion.SetOutput(outputPattern);
        // -an drops audio, which only the frames need to leave out.
        conversion.AddParameter("-an", ParameterPosition.PostInput);
        conversion.AddParameter("-vsync vfr", ParameterPosition.PostInput);
        // The rate is 1 divided by the interval, so 0.5 s gives fps=2. The invariant culture keeps
        // the decimal point whatever the system locale.
        conversion.AddParameter("-vf fps=" + (1d / frameInterval).ToString(CultureInfo.InvariantCulture), ParameterPosition.PostInput);
        conversion.AddParameter("-qscale:v 2", ParameterPosition.PostInput);
        conversion.SetOverwriteOutput(true);
        conversion.AddParameter("-preset ultrafast", ParameterPosition.PostInput);
        conversion.AddParameter("-threads 0", ParameterPosition.PostInput);

        // A linked source lets the finally block stop ffmpeg even when the outer token was never
        // cancelled, for example after too many OCR failures.
        using var ffmpegCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        var deduper = new FrameDeduper();
        // The deduper and the gate are shared by all frames of this video and start fresh for each
        // video.
        var secondPassGate = new OcrEngine.VideoSecondPassGate();
        int processed = 0;
        // This is only an estimate, the duration divided by the interval rounded up and at least
        // 1. For example, 61 s at 0.5 s gives 122, and the real frame count can differ.
        int total = Math.Max(1, (int)Math.Ceiling(durationSeconds / frameInterval));
        int cues = 0;
        int frameFailures = 0;
        // The number of the next frame to read, counting from 1 to match ffmpeg's file names.
        int expected = 1;
        bool flowAnnounced = false;
        Task? ffmpegTask = null;
        try
        {
            ffmpegTask = conversion.Start(ffmpegCts.Token);
            while (true)
            {
                token.ThrowIfCancellationRequested();
                string framePath = Path.Combine(frameDir, $"frame_{expected}.jpg");
                bool frameExists = File.Exists(framePath);
                bool ffmpegDone = ffmpegTask.IsCompleted;
                // 下一帧已落盘（或 ffmpeg 已结束）才说明当前帧写完了
                bool ready = frameExists
                    && (ffmpegDone || File.Exists(Path.Combine(frameDir, $"frame_{expected + 1}.jpg")));
                // For example, if frame_3 exists but frame_4 does not and ffmpeg is still running,
                // frame_3 may be half written, so the loop waits 50 ms and checks again.
                if (!ready)
                {
                    // Once ffmpeg has finished and there is no file for the expected number, every
                    // frame has been consumed. A failed ffmpeg also ends here, and the await below
                    // rethrows its error.
                    if (ffmpegDone && !frameExists)
                        break;
                    await Task.Delay(50, token);
                    continue;
                }

                if (!flowAnnounced)
                {
                    flowAnnounced = true;
                    OnNote?.Invoke(taskId, Pick(
                        "边抽边认开跑！帧一落盘就啃、认完就删，磁盘上不留存货~",
                        "流水线走起~抽一帧认一帧删一帧，第一条字幕马上就来~"));
                }

                // Stays empty when OCR fails, so the frame is counted but produces no cue.
                string text = "";
                try
                {
                    text = await Task.Run(() =>
                    {
                        string line = OcrPostProcessor.Process(OcrEngine.ToSubtitleLine(
                            OcrEngine.DetectVideoTwoPass(framePath, normRegion, secondPassGate).Regions, true, true));
                        line = OcrEngine.StripEdgeWatermarkTokens(line);
                        // Frames classed as noise after watermark stripping are treated as having
                        // no text.
                        return OcrEngine.IsVideoNoiseFrame(line) ? "" : line;
                    }, token);
                    frameFailures = 0;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Counts consecutive failures only. Reaching the limit throws through the
                    // finally block, which stops ffmpeg.
                    frameFailures++;
                    if (frameFailures >= MaxConsecutiveFrameFailures)
                        throw new InvalidOperationException($"连续 {frameFailures} 帧识别失败，已中止：{ex.Message}", ex);
                }

                try
                {
                    // Each frame is deleted right after OCR to keep disk use small. A failed
                    // delete is ignored, and the folder cleanup removes the file later.
                    File.Delete(framePath);
                }
                catch
                {
                }

                processed++;
                if (itemIndex < 0)
                    OnProgress?.Invoke(taskId, processed, total);
                else
                    OnItemProgress?.Invoke(taskId, itemIndex, itemTotal, processed, total);

                // A note goes out about every fifth of the estimate, and not once processed
                // reaches the total. With total 122 that is at frames 24, 48, 72, 96 and 120, and
                // below 5 frames the divisor becomes 1.
                if (processed % Math.Max(1, total / 5) == 0 && processed < total)
                {
                    OnNote?.Invoke(taskId, itemIndex < 0
                        ? Pick($"吭哧吭哧…已啃 {processed}/{total} 帧，快了快了~",
                            $"进度 {processed}/{total}，字幕一条条被我揪出来~",
                            $"干到第 {processed} 帧啦，还剩 {Math.Max(0, total - processed)} 帧，稳住~",
                            $"识别中 {processed}/{total}，别眨眼，马上收工~")
                        : Pick($"第 {itemIndex + 1}/{itemTotal} 个啃到 {processed}/{total} 帧，已经逮了 {cues} 条~",
                            $"{itemIndex + 1}/{itemTotal} 个视频进度 {processed}/{total} 帧，还剩 {Math.Max(0, total - processed)} 帧~"));
                }

                // The timestamp is derived from the frame number and the interval, not from the
                // video's own timestamps. At 0.5 s, frame 1 is 0 s and frame 5 is 2.0 s.
                double timestamp = (expected - 1) * frameInterval;
                // A repeated or blank line produces no cue, but its frame has already been counted
                // as processed.
                if (!string.IsNullOrWhiteSpace(text) && !deduper.IsDuplicate(text, timestamp))
                {
                    cues++;
                    if (itemIndex < 0)
                        OnText?.Invoke(taskId, text, timestamp);
                    else
                        OnItemText?.Invoke(taskId, itemIndex, text, timestamp);
                }
                expected++;
            }

            // Awaited after the loop so that an ffmpeg failure surfaces as an exception.
            await ffmpegTask;
            // If ffmpeg exits cleanly without producing a single frame, that still counts as a
            // failure.
            if (processed == 0)
                throw new InvalidOperationException("切帧的时候翻了车，一帧都没切出来~");
        }
        finally
        {
            try
            {
                // Stops ffmpeg if it is still running after a cancellation or an exception. On the
                // normal path it has already finished.
                ffmpegCts.Cancel();
            }
            catch
            {
            }
            if (ffmpegTask != null)
            {
                try
                {
                    // Waits at most 3 s for ffmpeg to exit. Any fault is ignored here.
                    ffmpegTask.Wait(3000);
                }
                catch
                {
                }
                // Reading Exception marks a fault as observed, so it is not reported later as an
                // unobserved task exception.
                _ = ffmpegTask.Exception;
            }
        }
        return cues;
    }

    private async Task RecognizeVideoBatchAsync(string taskId, List<string> videos, double frameInterval, CancellationToken token)
    {
        string tempDir = Path.Combine(Path.GetTempPath(), "norlatro_frames", taskId);
        try
        {
            Directory.CreateDirectory(tempDir);
            SetupFfmpeg();
            if (frameInterval <= 0)
                frameInterval = 0.5;
            // Extra videos are dropped with a note rather than rejected.
            if (videos.Count > MaxBatchVideos)
            {
                OnNote?.Invoke(taskId, $"视频批量一次最多 {MaxBatchVideos} 个，先认前 {MaxBatchVideos} 个，剩下的麻烦再发一次~");
                videos = videos.Take(MaxBatchVideos).ToList();
            }
            int total = videos.Count;
            OnNote?.Invoke(taskId, Pick(
                $"{total} 个视频收到！字幕位置只框一次，认完一个接着认下一个~",
                $"一共 {total} 个视频，我先抽几张样帧，你把字幕框一次就行~"));

            // 从第一个能读出样帧的视频取样
            string? sampleVideo = null;
            double sampleDuration = 0;
            List<string>? samples = null;
            // Stops at the first video that yields samples. Videos that could not be read stay in
            // the list and are attempted again in the recognition loop.
            for (int i = 0; i < total && samples == null; i++)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    var info = await FFmpeg.GetMediaInfo(videos[i]);
                    double dur = info.Duration.TotalSeconds;
                    // A zero duration is skipped silently, without a note.
                    if (dur <= 0)
                        continue;
                    var frames = await ExtractSampleFramesAsync(taskId, tempDir, videos[i], dur, dur > 120 ? 6 : 4, 0, token);
                    if (frames.Count > 0)
                    {
                        sampleVideo = videos[i];
                        sampleDuration = dur;
                        samples = frames;
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    OnNote?.Invoke(taskId, Path.GetFileName(videos[i]) + " 读不出来，先拿下一个试试：" + SummarizeFfmpegError(ex.Message));
                }
            }

            if (samples == null)
            {
                RemoveTask(taskId);
                OnError?.Invoke(taskId, "这些视频一张样帧都没抠出来，批量先不跑了~");
                return;
            }

            OnNote?.Invoke(taskId, Pick(
                $"样帧来自《{Path.GetFileName(sampleVideo)}》。👀 把字幕框出来，这一处套给 {total} 个视频~",
                $"样帧出炉！框一次字幕区域，{total} 个视频都照它来~"));

            var regionTcs = new TaskCompletionSource<RectangleF>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_lock)
            {
                _videoRegions[taskId] = regionTcs;
                // Points at the sample video, so ResampleFrames draws new batches from that same
                // file.
                _videoContexts[taskId] = new VideoContext { FilePath = sampleVideo!, Duration = sampleDuration, Group = 0 };
            }
            OnFramesReady?.Invoke(taskId, samples);

            RectangleF normRegion;
            using (token.Register(() => regionTcs.TrySetCanceled()))
            {
                normRegion = await regionTcs.Task;
            }
            ClearVideoState(taskId);
            token.ThrowIfCancellationRequested();

            int failed = 0;
            for (int i = 0; i < total; i++)
            {
                token.ThrowIfCancellationRequested();
                OnItemState?.Invoke(taskId, i, "running", "");
                // Each item gets a subfolder (v0, v1, ...) under the task folder, and the
                // subfolder is removed after that item.
                string videoDir = Path.Combine(tempDir, "v" + i);
                try
                {
                    int cues = await RecognizeVideoFramesAsync(taskId, videos[i], frameInterval, normRegion, videoDir, i, total, token);
                    // "empty" means the video was processed but produced no cue.
                    OnItemState?.Invoke(taskId, i, cues > 0 ? "done" : "empty", "");
                    OnNote?.Invoke(taskId, $"第 {i + 1}/{total} 个搞定，{cues} 条字幕~");
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so that cancellation stops the whole batch instead of marking one
                    // item as failed.
                    throw;
                }
                catch (Exception ex)
                {
                    // A failed video is marked "error" and the batch moves on to the next one.
                    failed++;
                    OnItemState?.Invoke(taskId, i, "error", SummarizeFfmpegError(ex.Message));
                    OnNote?.Invoke(taskId, $"第 {i + 1}/{total} 个翻车了，先跳过接着认下一个~");
                }
                finally
                {
                    try
                    {
                        if (Directory.Exists(videoDir))
                            Directory.Delete(videoDir, true);
                    }
                    catch
                    {
                    }
                }
            }

            OnNote?.Invoke(taskId, failed > 0
                ? $"全部跑完，有 {failed} 个没认出来，其余都在这儿了~"
                : $"全部搞定！{total} 个视频的字幕都在这儿啦~");
            RemoveTask(taskId);
            // The batch ends with a normal done even if every item failed.
            OnDone?.Invoke(taskId, false, null);
        }
        catch (OperationCanceledException)
        {
            ClearVideoState(taskId);
            RemoveTask(taskId);
            OnDone?.Invoke(taskId, true, null);
        }
        catch (Exception ex)
        {
            ClearVideoState(taskId);
            RemoveTask(taskId);
            OnError?.Invoke(taskId, "批量视频识别翻车了: " + SummarizeFfmpegError(ex.Message));
        }
        finally
        {
            try
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Requires both ffmpeg.exe and ffprobe.exe in the "ffmpeg" folder under the application base
    /// directory. It runs at the start of every video task and every resample, and configures the
    /// library's global executable path.
    /// </summary>
    private static void SetupFfmpeg()
    {
        string ffmpegDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg");
        string ffmpegExe = Path.Combine(ffmpegDir, "ffmpeg.exe");
        if (!File.Exists(ffmpegExe) || !File.Exists(Path.Combine(ffmpegDir, "ffprobe.exe")))
            throw new FileNotFoundException("ffmpeg.exe / ffprobe.exe 缺失，无法识别视频");
        _ffmpegExe = ffmpegExe;
        FFmpeg.SetExecutablesPath(ffmpegDir, "ffmpeg", "ffprobe");
    }

    private static async Task ExtractSingleFrameAsync(string videoPath, double t, string outPath, CancellationToken token)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = _ffmpegExe,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // -y overwrites an existing output file. Placing -ss before -i seeks in the input before
        // decoding, and -frames:v 1 writes a single frame.
        startInfo.ArgumentList.Add("-y");
        startInfo.ArgumentList.Add("-ss");
        startInfo.ArgumentList.Add(t.ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("-i");
        startInfo.ArgumentList.Add(videoPath);
        startInfo.ArgumentList.Add("-frames:v");
        startInfo.ArgumentList.Add("1");
        startInfo.ArgumentList.Add("-qscale:v");
        startInfo.ArgumentList.Add("2");
        startInfo.ArgumentList.Add(outPath);

        using var proc = Process.Start(startInfo)!;
        // Cancellation kills ffmpeg's whole process tree, so no stray process keeps the output
        // file open.
        using (token.Register(() =>
        {
            try
            {
                if (!proc.HasExited)
                    proc.Kill(true);
            }
            catch
            {
            }
        }))
        {
            await proc.WaitForExitAsync(token);
        }
        token.ThrowIfCancellationRequested();
        // A non-zero exit throws, which aborts the whole sample extraction instead of skipping one
        // time point.
        if (proc.ExitCode != 0)
            throw new InvalidOperationException(
                $"ffmpeg 抽取 {t.ToString(CultureInfo.InvariantCulture)}s 样帧失败（exit={proc.ExitCode}）");
    }

    /// <summary>
    /// 均匀抽样帧；group 每加一，时间点按黄金分割错开，换一批样帧不会和上一批重复。
    /// </summary>
    private async Task<List<string>> ExtractSampleFramesAsync(string taskId, string tempDir, string videoPath,
        double durationSeconds, int sampleCount, int group, CancellationToken token)
    {
        var frames = new List<string>();
        // The shift is group times the golden-ratio fraction, taken modulo 1. At 100 s with 4
        // samples, group 0 gives 12.5, 37.5, 62.5 and 87.5 s, while group 1 gives about 74.3,
        // 99.3, 24.3 and 49.3 s.
        double shift = group * 0.6180339887498949 % 1d;
        for (int i = 0; i < sampleCount; i++)
        {
            token.ThrowIfCancellationRequested();
            double t = durationSeconds * (((i + 0.5) / sampleCount + shift) % 1d);
            // The clamp keeps every seek at least 0.1 s away from both ends of the video.
            t = Math.Max(0.1, Math.Min(durationSeconds - 0.1, t));
            string outPath = Path.Combine(tempDir, $"sample_g{group}_{i}.jpg");
            await ExtractSingleFrameAsync(videoPath, t, outPath, token);
            // Only files that actually exist are returned, so the list can be shorter than
            // sampleCount.
            if (File.Exists(outPath))
                frames.Add(outPath);
            OnNote?.Invoke(taskId, Pick(
                $"样帧 {frames.Count}/{sampleCount} 到手，继续~",
                $"咔嚓！第 {frames.Count}/{sampleCount} 张~",
                $"抓到了第 {frames.Count}/{sampleCount} 张，还差 {sampleCount - frames.Count} 张~"));
        }
        return frames;
    }

    /// <summary>用户等待框选期间要求换一批样帧。</summary>
    public void ResampleFrames(string taskId)
    {
        CancellationTokenSource? cts;
        VideoContext? ctx;
        lock (_lock)
        {
            // Ignored unless the task is waiting for a region, is still registered, and has no
            // resample already running.
            if (!_videoContexts.TryGetValue(taskId, out ctx))
                return;
            if (!_tasks.TryGetValue(taskId, out cts))
                return;
            if (_resampling.Contains(taskId))
                return;
            _resampling.Add(taskId);
        }

        _ = Task.Run(async () =>
        {
            try
            {
                var token = cts.Token;
                token.ThrowIfCancellationRequested();
                // Incremented before extraction, so every request gets new time points even if the
                // previous one failed.
                ctx.Group++;
                int sampleCount = ctx.Duration > 120 ? 6 : 4;
                string tempDir = Path.Combine(Path.GetTempPath(), "norlatro_frames", taskId);
                Directory.CreateDirectory(tempDir);
                SetupFfmpeg();
                OnNote?.Invoke(taskId, Pick("好嘞，换一批时间点再瞅瞅~", "收到，换个角度重新抽几张~", "没问题，再揪一组样帧出来~"));
                var frames = await ExtractSampleFramesAsync(taskId, tempDir, ctx.FilePath, ctx.Duration, sampleCount, ctx.Group, token);
                token.ThrowIfCancellationRequested();
                // An empty batch only produces a note. The region wait carries on with the earlier
                // samples.
                if (frames.Count == 0)
                {
                    OnNote?.Invoke(taskId, "这组没抽到，再点一次试试~");
                    return;
                }
                OnNote?.Invoke(taskId, Pick("新一组样帧出炉！👀 看看这组有没有字幕~", "换好啦~ 挑一张把字幕框出来~", "新样帧到位！这次应该能逮到字幕了~"));
                // The region wait is unaffected. SetVideoRegion still completes it with whichever
                // sample the user framed.
                OnFramesReady?.Invoke(taskId, frames);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                OnNote?.Invoke(taskId, "换样帧翻车了: " + ex.Message);
            }
            finally
            {
                // Released on every path, including cancellation and errors, so a later request
                // can run.
                lock (_lock)
                {
                    _resampling.Remove(taskId);
                }
            }
        });
    }

    /// <summary>
    /// Examples: 3725 s gives 1小时2分5秒, 75 s gives 1分15秒, and 42 s gives 42秒.
    /// </summary>
    private static string FormatDuration(double seconds)
    {
        var span = TimeSpan.FromSeconds(seconds);
        if (span.TotalHours >= 1)
            return $"{(int)span.TotalHours}小时{span.Minutes}分{span.Seconds}秒";
        if (span.Minutes > 0)
            return $"{span.Minutes}分{span.Seconds}秒";
        return $"{span.Seconds}秒";
    }

    /// <summary>把 ffmpeg 的长篇报错压缩成最后几行有用的信息。</summary>
    private static string SummarizeFfmpegError(string message)
    {
        if (string.IsNullOrEmpty(message))
            return "未知错误";
        if (message.Contains("both -y and -n supplied"))
            return "ffmpeg 参数冲突（-y/-n），请重试";
        // Output of one or two non-empty lines is returned unchanged.
        var lines = message.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (lines.Count <= 2)
            return message;
        // Keeps the last three non-empty lines, minus ffmpeg's version and build banner lines. If
        // all three are banner lines, only the very last line is returned.
        var tail = lines.Skip(Math.Max(0, lines.Count - 3))
            .Where(l => !l.StartsWith("configuration:") && !l.Contains("libav") && !l.StartsWith("ffmpeg version"))
            .ToList();
        if (tail.Count <= 0)
            return lines[lines.Count - 1];
        return string.Join(" ", tail);
    }

    /// <summary>用户框好字幕区域（归一化坐标）后回填，唤醒等待中的视频任务。</summary>
    public void SetVideoRegion(string taskId, float x, float y, float w, float h)
    {
        // The values are stored exactly as given, without validation. TrySetResult makes any call
        // after the first, or for an id that is not waiting, have no effect.
        lock (_lock)
        {
            if (_videoRegions.TryGetValue(taskId, out var tcs))
                tcs.TrySetResult(new RectangleF(x, y, w, h));
        }
    }

    /// <summary>
    /// Called on every exit path of the video workers, so a late SetVideoRegion or ResampleFrames
    /// finds nothing.
    /// </summary>
    private void ClearVideoState(string taskId)
    {
        lock (_lock)
        {
            _videoRegions.Remove(taskId);
            _videoContexts.Remove(taskId);
        }
    }

    /// <summary>
    /// 图片扩展名（png/jpg/jpeg/bmp/gif/webp/tiff）。
    /// </summary>
    public static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tiff" };

    /// <summary>
    /// 视频扩展名（mp4/avi/mkv/mov/flv/wmv/ts/m4v/webm）。
    /// </summary>
    public static readonly string[] VideoExtensions = { ".mp4", ".avi", ".mkv", ".mov", ".flv", ".wmv", ".ts", ".m4v", ".webm" };

    /// <summary>识别过程中穿插的随机提示语用的随机数。</summary>
    private static readonly Random _noteRandom = new();

    /// <summary>批量图片识别中单张图片的结果（供 OnBatchItem 逐张回调）。</summary>
    public class BatchItemResult
    {
        public int Index;            // 0 起
        public string FileName = "";
        public string Text = "";     // 识别文本（失败时为空）
        public string? Error;        // 单项异常信息（有则 Text 为空）
    }

    /// <summary>
    /// Group is changed from the resample task, while the video worker only reads it indirectly
    /// through ResampleFrames.
    /// </summary>
    private class VideoContext
    {
        public string FilePath = "";
        public double Duration;
        public int Group;            // 已换过几批样帧
    }

    /// <summary>
    /// This only signals cancellation. The worker removes itself later. The method returns true for
    /// any registered id, including one that is already stopping.
    /// </summary>
    public bool StopTask(string taskId)
    {
        lock (_lock)
        {
            if (_tasks.TryGetValue(taskId, out var cts))
            {
                cts.Cancel();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Calling this again for an id that is already gone does nothing. The source is disposed
    /// together with its entry.
    /// </summary>
    private void RemoveTask(string taskId)
    {
        lock (_lock)
        {
            if (_tasks.TryGetValue(taskId, out var cts))
            {
                _tasks.Remove(taskId);
                cts.Dispose();
            }
        }
    }

    public void StopAll()
    {
        List<CancellationTokenSource> all;
        lock (_lock)
        {
            // A snapshot is taken under the lock and the sources are cancelled outside it.
            // Exceptions from a source that a finishing task has just disposed are ignored.
            all = _tasks.Values.ToList();
        }
        foreach (var cts in all)
        {
            try
            {
                cts.Cancel();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Blocks the calling thread, polling every 100 ms until no task is registered or the timeout
    /// passes. On timeout it returns quietly, without reporting which tasks remain.
    /// </summary>
    public void StopAllAndWait(int timeoutMs = 125000)
    {
        StopAll();
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.ElapsedMilliseconds < timeoutMs)
        {
            lock (_lock)
            {
                if (_tasks.Count == 0)
                    break;
            }
            Thread.Sleep(100);
        }
    }
}
