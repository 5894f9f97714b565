/*
 * Turns the whole primary screen into a drag-to-select overlay, then shrinks the window to frame
 * the chosen rectangle and repeatedly OCRs the screen pixels inside its border. A dispatcher timer
 * ticks at _recognitionInterval, and each tick starts at most one background RecognizeFrame,
 * guarded by an interlocked flag. That frame is compared with the last kept frame and skipped when
 * nearly identical. Otherwise the shared engine reads it, and the blocks are put in reading order,
 * filtered by confidence and post-processed. The text then goes back to the UI thread to be
 * deduplicated against the last accepted text and raised through TextRecognized. Outside trial
 * mode, starting requires the logged-in, unexpired membership read from an encrypted per-user
 * file, and _isClosing is checked at every stage so a closing window stops consuming frames.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NorlaTro.Core;
using NorlaTro.Utils;
using PaddleOCRSharp;
using Point = System.Windows.Point;

namespace NorlaTro
{
    public partial class RegionWindow : Window
    {
        /// <summary>
        /// Selecting is the full-screen overlay used for dragging a rectangle; Recognizing is the
        /// small framed window around the captured region. UpdateRecognitionArea does nothing while
        /// in Selecting.
        /// </summary>
        private enum WindowMode { Selecting, Recognizing }

        private WindowMode _mode = WindowMode.Selecting;
        /// <summary>
        /// Canvas position where the left button went down; it stays fixed as one corner while the
        /// other corner follows the mouse.
        /// </summary>
        private Point _dragStartPoint;
        private bool _isDragging;
        /// <summary>
        /// Mouse position inside the window at the moment the indicator was pressed; each move
        /// shifts the window by the cursor's drift away from this point.
        /// </summary>
        private Point _indicatorDragOffset;
        private bool _isIndicatorDragging;

        /// <summary>
        /// Capture rectangle in device pixels, just inside the window's 2-unit frame. It stays the
        /// default empty Rectangle until a region is chosen, and StartRecognition refuses to run
        /// while it is empty.
        /// </summary>
        private Rectangle _recognitionArea;
        /// <summary>
        /// Accepted texts in order of arrival; only the last entry is used for deduplication, and
        /// the list is capped at 5000 entries.
        /// </summary>
        private List<string> _recognizedTexts = new List<string>();
        private bool _isRecognizing = false;
        private DispatcherTimer _recognitionTimer;
        private PaddleOCREngine _ocrEngine;
        private MainWindow _textWindow;
        /// <summary>
        /// Seconds between recognition ticks; 0.3 gives a 300 ms timer interval.
        /// </summary>
        private double _recognitionInterval = 0.3;
        /// <summary>
        /// OCR blocks scoring below this are dropped; at 0.8 a block scoring 0.85 is kept and one
        /// scoring 0.79 is discarded.
        /// </summary>
        private double _confidenceThreshold = 0.8;
        private DispatcherTimer _displayTimer;
        private DateTime _recognitionStartTime;
        /// <summary>
        /// Membership fields are filled by LoadUserInfo; DateTime.MinValue as the expiration fails
        /// every "expiration &lt;= now" check, so it behaves as expired.
        /// </summary>
        private MemberType _memberType = MemberType.Day;
        private bool _isLoggedIn = false;
        private DateTime _memberExpirationTime = DateTime.MinValue;
        /// <summary>
        /// 0 means no frame is in flight and 1 means a frame is running. CompareExchange claims the
        /// flag and RecognizeFrame's finally releases it, so ticks that arrive while it is 1 are
        /// dropped, not queued.
        /// </summary>
        private int _isRecognizingFrame = 0; // Interlocked防止定时器重叠
        /// <summary>
        /// Once set, background frames stop at their next check and queued UI callbacks throw their
        /// results away.
        /// </summary>
        private bool _isClosing = false;
        /// <summary>
        /// Set for the duration of InitializeOCREngine; a caller arriving meanwhile awaits
        /// _ocrInitTask instead of starting a second initialization.
        /// </summary>
        private bool _isInitializingOCR = false; // 防止重复初始化OCR引擎
        private TaskCompletionSource<bool> _ocrInitTask = null; // OCR初始化任务
        /// <summary>
        /// A copy of the most recent frame that was not skipped; OCR reads the capture itself. The
        /// copy is owned by this field under _frameLock, so only the lock holder may dispose or
        /// replace it.
        /// </summary>
        private Bitmap _lastFrameBitmap = null;
        private DateTime _lastFrameTime = DateTime.MinValue;
        private const double FRAME_SIMILARITY_THRESHOLD = 0.95;
        /// <summary>
        /// Guards _lastFrameBitmap between the worker thread in RecognizeFrame and the UI thread in
        /// StopRecognition and OnClosed.
        /// </summary>
        private readonly object _frameLock = new object();

        #region 识别事件
        /// <summary>
        /// Raised on the UI thread once per accepted text, after deduplication.
        /// </summary>
        public event EventHandler<string> TextRecognized;
        /// <summary>
        /// Raised once a second by the display timer with the time elapsed since recognition
        /// started.
        /// </summary>
        public event Action<TimeSpan> RecognitionDurationChanged;
        public event Action RecognitionStarted;
        public event Action RecognitionStopped;
        public bool IsRecognizing => _isRecognizing;
        #endregion


        /// <summary>
        /// If InitializeComponent fails, the constructor returns at once, so none of the later
        /// steps run against missing named elements. Otherwise it shows the full-screen overlay,
        /// loads membership from disk and defers engine creation to Loaded, so building the window
        /// does not wait on the engine.
        /// </summary>
        public RegionWindow()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                // InitializeComponent失败时的静默处理
                return;
            }

            try
            {
                EnterSelectingMode();
                LoadUserInfo();
                Closing += RegionWindow_Closing;
                // Exceptions from engine creation are caught inside InitializeOCREngine, so this
                // async handler does not throw.
                Loaded += async (s, e) => {
                    await InitializeOCREngine();
                };
            }
            catch (Exception ex)
            {
                // 静默处理异常
            }
        }

        /// <summary>
        /// Marks the window as closing and stops the timers, then polls the in-flight flag for up
        /// to 2 seconds (20 × 100 ms). The handler returns to WPF at its first await, so this loop
        /// runs alongside the rest of closing, and OnClosed repeats the same wait.
        /// </summary>
        private async void RegionWindow_Closing(object sender, CancelEventArgs e)
        {
            _isClosing = true;
            if (_isRecognizing)
            {
                StopRecognition();
            }
            
            // 等待后台OCR线程完成
            int waitCount = 0;
            while (_isRecognizingFrame == 1 && waitCount < 20)
            {
                await Task.Delay(100);
                waitCount++;
            }
        }
        
        /// <summary>
        /// Gets the engine from the process-wide singleton on a thread-pool thread so model loading
        /// does not block the UI. If the singleton yields null, the engine is reinitialized once
        /// and read again. Any exception leaves _ocrEngine null, which callers treat as not ready.
        /// </summary>
        private async Task InitializeOCREngine()
        {
            // A second caller during initialization awaits the running attempt and then reads
            // _ocrEngine itself.
            if (_isInitializingOCR && _ocrInitTask != null)
            {
                await _ocrInitTask.Task;
                return;
            }
            if (_isInitializingOCR)
            {
                return;
            }

            _isInitializingOCR = true;
            _ocrInitTask = new TaskCompletionSource<bool>();
            try
            {
                var singleton = OcrEngineSingleton.Instance;
                _ocrEngine = await Task.Run(() => singleton.Engine);
                if (_ocrEngine == null)
                {
                    await Task.Run(() => singleton.Reinitialize());
                    _ocrEngine = singleton.Engine;
                }
                // Queued through the dispatcher so the button refresh runs on the UI thread
                // whatever thread resumes here.
                Dispatcher.BeginInvoke(new Action(() => { UpdateButtonStates(); }));
            }
            catch (Exception)
            {
                _ocrEngine = null;
                Dispatcher.BeginInvoke(new Action(() => { UpdateButtonStates(); }));
            }
            finally
            {
                _isInitializingOCR = false;
                // The field is cleared before the task completes, so a caller that wakes up and
                // retries starts a fresh attempt instead of awaiting a finished task.
                var initTask = _ocrInitTask;
                _ocrInitTask = null;
                initTask?.TrySetResult(_ocrEngine != null);
            }
        }
        
        /// <summary>
        /// Starts initialization without awaiting it, so the caller returns at once; failures are
        /// swallowed inside InitializeOCREngine.
        /// </summary>
        public void PreWarmOCREngine()
        {
            if (_ocrEngine == null && !_isInitializingOCR)
            {
                InitializeOCREngine();
            }
        }

        /// <summary>
        /// Resizing in Recognizing mode changes what gets captured, so the pixel rectangle is
        /// rebuilt.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            UpdateRecognitionArea();
            
        }

        /// <summary>
        /// Moving the window moves the capture rectangle with it; OnRenderSizeChanged covers size
        /// changes the same way.
        /// </summary>
        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            UpdateRecognitionArea();
        }

        /// <summary>
        /// Converts the window's bounds from device-independent units to screen pixels. Example at
        /// 150% scale with the window at (100,50) and 404×204 units: width 398 and height 198 units
        /// become 597×297 pixels, the border becomes 3 pixels, and the area is (154, 79, 597, 297).
        /// </summary>
        private void UpdateRecognitionArea()
        {
            try
            {
                if (_mode == WindowMode.Selecting)
            {
                return;
            }
            

            int border = 2;
            // Subtracts the frame on both sides plus 2 more units; Math.Max keeps at least 1 so
            // the Bitmap in RecognizeFrame always gets a positive size.
            int width = Math.Max(1, (int)this.ActualWidth - 2 * border - 2);
            int height = Math.Max(1, (int)this.ActualHeight - 2 * border - 2);

                double scaleX = 1.0;
                double scaleY = 1.0;
                
                // TransformToDevice's diagonal holds the scale of the monitor the window is on. If
                // no presentation source exists yet, the code falls back to
                // VisualTreeHelper.GetDpi and then to the screen DPI divided by 96.
                var hwndSource = PresentationSource.FromVisual(this);
                if (hwndSource != null && hwndSource.CompositionTarget != null)
                {
                    var matrix = hwndSource.CompositionTarget.TransformToDevice;
                    scaleX = matrix.M11;
                    scaleY = matrix.M22;
                }
                else
                {
                    try
                    {
                        var dpi = VisualTreeHelper.GetDpi(this);
                        scaleX = dpi.DpiScaleX;
                        scaleY = dpi.DpiScaleY;
                    }
                    catch
                    {
                        using (var g = Graphics.FromHwnd(IntPtr.Zero))
                        {
                            scaleX = g.DpiX / 96.0;
                            scaleY = g.DpiY / 96.0;
                        }
                    }
                }
                
                // The truncating casts can move each edge by less than one pixel.
                int left = (int)(this.Left * scaleX);
                int top = (int)(this.Top * scaleY);
                int pixelWidth = (int)(width * scaleX);
                int pixelHeight = (int)(height * scaleY);
                // The border offset is scaled with scaleX and applied to the top as well, which
                // assumes equal horizontal and vertical scale.
                int pixelBorder = (int)(border * scaleX);

            // The extra +1 on each origin steps past the outer pixel of the frame, so the blue
            // border itself is not captured.
            _recognitionArea = new Rectangle(left + pixelBorder + 1, top + pixelBorder + 1, pixelWidth, pixelHeight);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"更新识别区域时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// Outside trial mode, requires a logged-in, unexpired user before toggling between start
        /// and stop. EnterRecognizingMode also calls this handler directly to start automatically
        /// after a selection.
        /// </summary>
        private void BtnStartRecognition_Click(object sender, RoutedEventArgs e)
        {
            if (App.AppMode != AppMode.Trial)
            {
                if (!_isLoggedIn)
                {
                    MessageBox.Show("请先登录后再使用功能。\n\n不想登录？点击右上角「切换体验模式」即可免登录使用。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (_memberExpirationTime <= DateTime.Now)
                {
                    MessageBox.Show("会员已过期，请充值会员后再进行识别。\n\n不想订阅？点击右上角「切换体验模式」即可免登录使用。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }

            if (_isRecognizing)
            {
                StopRecognition();
            }
            else
            {
                StartRecognition();
            }
        }

        private void BtnToggleTextWindow_Click(object sender, RoutedEventArgs e)
        {
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Reads the same DPAPI-encrypted file as LoadUserInfo, which only the same Windows user
        /// can decrypt, and parses it property by property with defaults for missing keys. A
        /// missing or unreadable file leaves loginData null, and the dialog then gets default name,
        /// type and expiration.
        /// </summary>
        private void BtnPerson_Click(object sender, RoutedEventArgs e)
        {
            LoginData loginData = null;
            string userInfoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "static", "userinfo_current.bin");
            if (File.Exists(userInfoPath))
            {
                try
                {
                    byte[] encryptedData = File.ReadAllBytes(userInfoPath);
                    byte[] unprotectedData = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);
                    string json = Encoding.UTF8.GetString(unprotectedData);
                    // GetString or GetBoolean throw when a property has the wrong JSON type; the
                    // catch below then leaves loginData null.
                    JsonElement data = JsonSerializer.Deserialize<JsonElement>(json);
                    loginData = new LoginData()
                    {
                        Openid = data.TryGetProperty("openid", out var o) ? o.GetString() : "",
                        NickName = data.TryGetProperty("nickname", out var n) ? n.GetString() : "微信用户",
                        MemberTypeStr = data.TryGetProperty("memberType", out var mt) ? mt.GetString() : "",
                        EndDateStr = data.TryGetProperty("enddate", out var ed) ? ed.GetString() : "",
                        MemberExpireTimeStr = data.TryGetProperty("memberExpireTime", out var met) ? met.GetString() : "",
                        islogin = data.TryGetProperty("islogin", out var il) ? il.GetBoolean() : false
                    };
                    loginData.MemberExpireTime = loginData.MemberExpireTime;
                    loginData.MemberType = loginData.MemberType; // 强制更新显示值
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"加载用户信息失败: {ex.Message}");
                }
            }

            // Deleting the file is what logs the user out: LoadUserInfo after the dialog finds no
            // file and clears _isLoggedIn, which this action does not touch.
            Action logoutAction = () =>
            {
                try
                {
                    string userInfoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "static", "userinfo_current.bin");
                    if (File.Exists(userInfoPath))
                    {
                        File.Delete(userInfoPath);
                        Console.WriteLine("当前用户信息已删除");
                    }
                    _memberType = MemberType.Day;
                    Console.WriteLine("退出登录成功");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"退出登录失败: {ex.Message}");
                }
            };

            // The arguments are ignored; the state is always reloaded from the file.
            Action<MemberType, DateTime> updateUIAction = (memberType, expirationTime) =>
            {
                LoadUserInfo();
            };

            var userCenterWindow = new UserCenterWindow(logoutAction, loginData?.NickName ?? "微信用户", loginData?.MemberType ?? MemberType.Day, loginData?.MemberExpireTime ?? DateTime.MinValue, updateUIAction);
            userCenterWindow.Owner = this;
            // ShowDialog blocks until the user center closes, so the reload below sees whatever
            // the dialog changed on disk.
            userCenterWindow.ShowDialog();

            // 刷新用户信息
            LoadUserInfo();

        }

        /// <summary>
        /// Any value other than the three listed ones falls to the default label.
        /// </summary>
        private string GetMemberTypeName(MemberType memberType)
        {
            switch (memberType)
            {
                case MemberType.Day:
                    return "天会员";
                case MemberType.Month:
                    return "月会员";
                case MemberType.Year:
                    return "年会员";
                default:
                    return "未知会员";
            }
        }

        /// <summary>
        /// Rebuilds login state from the encrypted file. A missing file, a failed decryption,
        /// failed JSON or islogin false all leave the user logged out, and only islogin true copies
        /// the type and expiration.
        /// </summary>
        private void LoadUserInfo()
        {
            string userInfoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "static", "userinfo_current.bin");
            if (!File.Exists(userInfoPath))
            {
                // 用户信息文件不存在，设置为未登录状态
                _memberType = MemberType.Day;
                _isLoggedIn = false;
                UpdateButtonStates();
                return;
            }

            try
            {
                byte[] encryptedData = File.ReadAllBytes(userInfoPath);
                // DataProtectionScope.CurrentUser means a file written under another Windows
                // account fails to decrypt, which lands in the catch.
                byte[] decryptedData = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(decryptedData);
                LoginData data = JsonSerializer.Deserialize<LoginData>(json);
                
                // Deserialize returns null for a JSON null literal, so the null check is needed
                // before reading islogin.
                if (data != null && data.islogin)
                {
                    _memberType = data.MemberType;
                    _memberExpirationTime = data.MemberExpireTime;
                    _isLoggedIn = true;
                }
                else
                {
                    // 用户信息无效，设置为未登录状态
                    _memberType = MemberType.Day;
                    _memberExpirationTime = DateTime.MinValue;
                    _isLoggedIn = false;
                }
            }
            catch (Exception ex)
            {
                // 加载用户信息失败，设置为未登录状态
                _memberType = MemberType.Day;
                _memberExpirationTime = DateTime.MinValue;
                _isLoggedIn = false;
            }
            finally
            {
                // Runs on every path, including the early-exit cases handled by the catch.
                UpdateButtonStates();
            }
        }

        /// <summary>
        /// Passing true reloads from disk, which can set _isLoggedIn back to false if the file is
        /// absent; passing false only clears the flag and leaves the membership fields as they
        /// were.
        /// </summary>
        public void UpdateLoginStatus(bool isLoggedIn)
        {
            _isLoggedIn = isLoggedIn;
            if (isLoggedIn)
            {
                LoadUserInfo();
            }
        }

        /// <summary>
        /// A running timer picks up the new interval at once; otherwise the value is used by the
        /// next StartRecognition.
        /// </summary>
        public void UpdateRecognitionInterval(double interval)
        {
            _recognitionInterval = interval;
            Console.WriteLine($"识别间隔已更新为: {interval}秒");
            
            if (_recognitionTimer != null && _recognitionTimer.IsEnabled)
            {
                _recognitionTimer.Interval = TimeSpan.FromSeconds(interval);
                Console.WriteLine($"识别计时器间隔已更新为: {interval}秒");
            }
        }

        /// <summary>
        /// The worker reads the threshold while filtering each frame, so the change applies from
        /// the next frame on.
        /// </summary>
        public void UpdateConfidenceThreshold(double threshold)
        {
            _confidenceThreshold = threshold;
            Console.WriteLine($"置信度阈值已更新为: {_confidenceThreshold}");
        }

        private void InitializeTextWindow()
        {
        }

        /// <summary>
        /// Checks the region and engine, re-checks membership from disk, then starts two timers:
        /// one that launches frames and one that updates the elapsed-time label every second.
        /// </summary>
        private async void StartRecognition()
        {
            if (_recognitionArea.IsEmpty)
            {
                MessageBox.Show("请先选择有效的识别区域");
                return;
            }
            
            // The button is disabled during initialization so repeated clicks cannot stack start
            // attempts.
            if (_ocrEngine == null)
            {
                btnStartRecognition.Content = "初始化中...";
                btnStartRecognition.IsEnabled = false;
                
                await InitializeOCREngine();
                
                if (_ocrEngine == null)
                {
                    MessageBox.Show(OcrEngineSingleton.BuildUserFacingFailureMessage(), "识别组件未就绪");
                    btnStartRecognition.IsEnabled = true;
                    btnStartRecognition.Content = "开始识别";
                    return;
                }
            }

            try
            {
                InitializeTextWindow();
                
                // Membership is reloaded from disk before every start, so an expiration written by
                // the user center since the last load is honored.
                LoadUserInfo();
                if (App.AppMode != AppMode.Trial && _memberExpirationTime <= DateTime.Now)
                {
                    MessageBox.Show("会员已过期，请充值会员后再进行识别。\n\n不想订阅？点击右上角「切换体验模式」即可免登录使用。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                
                _isRecognizing = true;
                RecognitionStarted?.Invoke();
                
                // Any earlier timer is stopped and unhooked first, so a repeated start does not
                // leave two timers launching frames.
                if (_recognitionTimer != null)
                {
                    _recognitionTimer.Stop();
                    _recognitionTimer.Tick -= RecognitionTimer_Tick;
                    _recognitionTimer = null;
                }
                
                // Runs one frame right away instead of waiting a full interval, claiming the same
                // flag that the timer ticks use.
                if (Interlocked.CompareExchange(ref _isRecognizingFrame, 1, 0) == 0)
                {
                    Task.Run(() => RecognizeFrame());
                }
                
                _recognitionTimer = new DispatcherTimer();
                _recognitionTimer.Interval = TimeSpan.FromSeconds(_recognitionInterval);
                _recognitionTimer.Tick += RecognitionTimer_Tick;
                _recognitionTimer.Start();
                
                _recognitionStartTime = DateTime.Now;
                
                if (_displayTimer != null)
                {
                    _displayTimer.Stop();
                    _displayTimer.Tick -= DisplayTimer_Tick;
                    _displayTimer = null;
                }
                
                _displayTimer = new DispatcherTimer();
                _displayTimer.Interval = TimeSpan.FromSeconds(1);
                _displayTimer.Tick += DisplayTimer_Tick;
                _displayTimer.Start();
                
                // Called immediately so the label shows the elapsed time without waiting a second
                // for the first display tick.
                UpdateRecognitionDuration();
            }
            catch (Exception ex)
            {
                MessageBox.Show("开始识别时出错: " + ex.Message);
                _isRecognizing = false;
                btnStartRecognition.Content = "开始识别";
            }
        }

        /// <summary>
        /// Clears the running flag, stops and unhooks both timers, resets the label and disposes
        /// the cached frame. Because the cached frame is gone, the first frame after the next start
        /// is always OCR'd. A frame already in flight still finishes, and its queued UI callback
        /// only checks _isClosing.
        /// </summary>
        private void StopRecognition()
        {
            try
            {
            _isRecognizing = false;
                RecognitionStopped?.Invoke();
                
                if (_recognitionTimer != null)
                {
                    _recognitionTimer.Stop();
                    _recognitionTimer.Tick -= RecognitionTimer_Tick;
                    _recognitionTimer = null;
                }
                
                if (_displayTimer != null)
                {
                    _displayTimer.Stop();
                    _displayTimer.Tick -= DisplayTimer_Tick;
                    _displayTimer = null;
                }

                txtRecognitionTimer.Text = "00:00:00";
                
                // Taken under the lock because the worker may be comparing against or replacing
                // this bitmap at the same moment.
                lock (_frameLock)
                {
                    _lastFrameBitmap?.Dispose();
                    _lastFrameBitmap = null;
                    _lastFrameTime = DateTime.MinValue;
                }
            }
            catch (Exception ex)
            {
                // 静默处理异常
            }
        }

        /// <summary>
        /// Example: an elapsed time of 1 h 2 min 5 s is shown as 01:02:05.
        /// </summary>
        private void UpdateRecognitionDuration()
        {
            if (_isRecognizing)
            {
                TimeSpan duration = DateTime.Now - _recognitionStartTime;
                txtRecognitionTimer.Text = $"识别时长: {duration.Hours:D2}:{duration.Minutes:D2}:{duration.Seconds:D2}";
            }
        }

        private void DisplayTimer_Tick(object sender, EventArgs e)
        {
            UpdateRecognitionDuration();
            if (_isRecognizing)
            {
                RecognitionDurationChanged?.Invoke(DateTime.Now - _recognitionStartTime);
            }
        }

        /// <summary>
        /// GetHbitmap allocates a GDI bitmap that the caller must free. WPF copies its pixels into
        /// the BitmapSource, so the finally can delete the handle even when creation throws.
        /// </summary>
        private static BitmapSource ConvertToBitmapSource(Bitmap bitmap)
        {
            IntPtr hBitmap = bitmap.GetHbitmap();
            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                NativeMethods.DeleteObject(hBitmap);
            }
        }

        private static class NativeMethods
        {
            [DllImport("gdi32.dll")]
            public static extern bool DeleteObject(IntPtr hObject);
        }

        /// <summary>
        /// A tick that finds a frame still running is dropped, so frames never overlap. If OCR
        /// takes 700 ms at a 300 ms interval, about two ticks are skipped for each frame.
        /// </summary>
        private void RecognitionTimer_Tick(object sender, EventArgs e)
        {
            if (Interlocked.CompareExchange(ref _isRecognizingFrame, 1, 0) == 0)
            {
                Task.Run(() => RecognizeFrame());
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread: capture, compare with the last kept frame, OCR, then
        /// order, filter and post-process the text. Every path, including early returns, passes
        /// through the outer finally that releases _isRecognizingFrame.
        /// </summary>
        private void RecognizeFrame()
        {
            try
            {
                if (_isClosing)
                {
                    return;
                }
                
            if (_ocrEngine == null)
            {
                Console.WriteLine("OCR引擎为空，跳过识别");
                return;
            }

            // Width and height come from the current capture rectangle, which
            // UpdateRecognitionArea keeps at least 1×1 once set.
            Bitmap currentBitmap = new Bitmap(_recognitionArea.Width, _recognitionArea.Height);
            try
            {
                using (Graphics g = Graphics.FromImage(currentBitmap))
                {
                    // Copies the screen pixels at the area's top-left into the bitmap's origin, so
                    // the window must not cover the area itself.
                    g.CopyFromScreen(_recognitionArea.Left, _recognitionArea.Top, 0, 0, _recognitionArea.Size, CopyPixelOperation.SourceCopy);
                }

                // Checked again because the capture takes time and the window may have started
                // closing meanwhile.
                if (_isClosing)
                {
                    currentBitmap.Dispose();
                    return;
                }

                bool shouldSkipFrame = false;
                // The comparison is always against the last kept frame, not the last captured one,
                // so slow gradual changes add up until they cross the similarity limit.
                lock (_frameLock)
                {
                    if (_lastFrameBitmap != null)
                    {
                        shouldSkipFrame = AreFramesSimilar(_lastFrameBitmap, currentBitmap);
                    }

                    if (!shouldSkipFrame)
                    {
                        _lastFrameBitmap?.Dispose();
                        // The field keeps its own copy, so the UI thread may dispose it while OCR
                        // still reads currentBitmap.
                        _lastFrameBitmap = new Bitmap(currentBitmap);
                        _lastFrameTime = DateTime.Now;
                    }
                }

                if (shouldSkipFrame)
                {
                    currentBitmap.Dispose();
                    return;
                }

                OCRResult ocrResult = _ocrEngine.DetectText(currentBitmap);
                currentBitmap.Dispose();

                if (_isClosing)
                {
                    return;
                }

                if (ocrResult != null && ocrResult.TextBlocks != null && ocrResult.TextBlocks.Count > 0)
                {
                    // Blocks are grouped into rows by the first box point's Y divided by 20, then
                    // sorted left to right within each row. Example: blocks at (X50,Y10), (X5,Y12)
                    // and (X0,Y30) get keys 0, 0 and 1 and come out in the order second, first,
                    // third. Y=19 and Y=21 land in different rows.
                    var sortedBlocks = ocrResult.TextBlocks
                        .GroupBy(block => block.BoxPoints[0].Y / 20)
                        .OrderBy(group => group.Key)
                        .SelectMany(group => group.OrderBy(block => block.BoxPoints[0].X))
                        .Where(block => {
                            // If reading the score throws, the block is kept rather than dropped.
                            try
                            {
                                return block.Score >= _confidenceThreshold;
                            }
                            catch
                            {
                                return true;
                            }
                        })
                        .ToList();

                    string text = string.Join(" ", sortedBlocks.Select(item => item.Text));
                    // Removes every line break and trims, so the result is a single line joined by
                    // spaces.
                    text = text.Replace(Environment.NewLine, "").Replace("\n", "").Replace("\r", "").Trim();

                    // 后处理校正后再去重和上屏
                    string filteredText;
                    try
                    {
                        // If the post-processor throws, the joined text is used unchanged.
                        filteredText = OcrPostProcessor.Process(text);
                    }
                    catch (Exception ex)
                    {
                        filteredText = text;
                        Console.WriteLine($"[实时识别] 后处理异常: {ex.Message}");
                    }
                    Console.WriteLine($"[实时识别] 过滤前: '{text}', 过滤后: '{filteredText}'");

                    // Whitespace-only results never reach the UI thread.
                    if (!string.IsNullOrWhiteSpace(filteredText))
                    {
                        // The list and the events are handled on the UI thread, so
                        // _recognizedTexts is only ever touched there, and callbacks run in the
                        // order they were queued.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (_isClosing)
                            {
                                return;
                            }
                            
                            bool shouldAdd = true;
                            if (_recognizedTexts.Count > 0)
                            {
                                string lastText = _recognizedTexts[_recognizedTexts.Count - 1];
                                // Only the last accepted text is compared, with 85 passed as the
                                // threshold, so a sequence A, B, A adds A twice.
                                if (TextSimilarityUtil.ShouldDeduplicate(lastText, filteredText, 85))
                                {
                                    shouldAdd = false;
                                }
                            }
                            
                            if (shouldAdd)
                            {
                                _recognizedTexts.Add(filteredText);
                                // Keeps the newest 5000; with 5001 entries, one entry is removed
                                // from the front.
                                if (_recognizedTexts.Count > 5000)
                                    _recognizedTexts.RemoveRange(0, _recognizedTexts.Count - 5000);

                                Console.WriteLine($"[实时识别] 添加文本到列表: '{filteredText}'");
                                if (_textWindow != null)
                                {
                                    _textWindow.AddRecognizedText(filteredText);
                                }
                                TextRecognized?.Invoke(this, filteredText);
                            }
                            else
                            {
                                Console.WriteLine($"[实时识别] 文本被去重: '{filteredText}'");
                            }
                        }));
                    }
                }
            }
            catch
            {
                // The capture is never the field's bitmap, so it is disposed here; the exception is
                // then rethrown to the logging handler below.
                currentBitmap?.Dispose();
                throw;
            }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"识别帧时出错: {ex.Message}");
                Console.WriteLine($"错误堆栈: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    Console.WriteLine($"内部错误: {ex.InnerException.Message}");
                    Console.WriteLine($"内部错误堆栈: {ex.InnerException.StackTrace}");
                }
                
                // Errors whose message mentions the engine trigger a re-initialization on the UI
                // thread, but only while recognition is still on.
                if (ex.Message.Contains("PaddleOCR") || ex.Message.Contains("DetectText"))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (_isRecognizing && _ocrEngine != null)
                        {
                            Console.WriteLine("检测到OCR引擎错误，尝试重新初始化...");
                            InitializeOCREngine();
                        }
                    }));
                }
            }
            finally
            {
                // Releases the flag on every path so the next tick can claim it.
                Interlocked.Exchange(ref _isRecognizingFrame, 0);
            }
        }

        private void ShowTextWindow()
        {
        }

        /// <summary>
        /// Switching Topmost off and on again puts the window back at the top of the topmost
        /// windows; Activate then gives it focus.
        /// </summary>
        private void EnsureMainWindowOnTop()
        {
            this.Topmost = false;
            this.Topmost = true;
            this.Activate();
        }

        private void EnsureTextWindowWithinScreenBounds()
        {
        }

        private void HideTextWindow()
        {
        }

        private void UpdateButtonStates()
        {
        }

        /// <summary>
        /// Repeats the stop and the 2-second wait, then drops the engine reference, disposes the
        /// cached frame and clears the texts. Because of the awaits, base.OnClosed and the Closed
        /// event run only after the wait ends. The engine is only dereferenced here, not disposed,
        /// since the singleton keeps it.
        /// </summary>
        protected override async void OnClosed(EventArgs e)
        {
            try
            {
                _isClosing = true;

                if (_isRecognizing)
                {
                    StopRecognition();
                }

                // 等待后台OCR线程完成
                int waitCount = 0;
                while (_isRecognizingFrame == 1 && waitCount < 20)
                {
                    await Task.Delay(100);
                    waitCount++;
                }

                // 关闭时释放引擎，避免访问已释放对象
                _ocrEngine = null;

                lock (_frameLock)
                {
                    _lastFrameBitmap?.Dispose();
                    _lastFrameBitmap = null;
                }

                Closing -= RegionWindow_Closing;
                _recognizedTexts.Clear();
            }
            catch (Exception)
            {
            }
            finally
            {
                base.OnClosed(e);
            }
        }
        
        /// <summary>
        /// Shrinks both frames to 50×15 and samples every second pixel, which gives 25 × 8 = 200
        /// samples. A sample counts as different when the summed R, G and B differences exceed 30,
        /// e.g. (100,100,100) against (110,110,115) gives 35. Frames count as similar when fewer
        /// than 10% of samples differ: 19 of 200 skips the frame, while 20 sends it to OCR. An
        /// error returns false, so the frame is OCR'd.
        /// </summary>
        private bool AreFramesSimilar(Bitmap frame1, Bitmap frame2)
        {
            try
            {
                int width = 50;
                int height = 15;
                
                using (Bitmap bitmap1 = new Bitmap(frame1, width, height))
                using (Bitmap bitmap2 = new Bitmap(frame2, width, height))
                {
                    int differentPixels = 0;
                    int totalPixels = 0;
                    int step = 2; // 采样步长
                    
                    for (int x = 0; x < width; x += step)
                    {
                        for (int y = 0; y < height; y += step)
                        {
                            System.Drawing.Color pixel1 = bitmap1.GetPixel(x, y);
                            System.Drawing.Color pixel2 = bitmap2.GetPixel(x, y);
                            
                            // 使用更简单的RGB比较，减少计算量
                            int colorDiff = Math.Abs(pixel1.R - pixel2.R) + 
                                          Math.Abs(pixel1.G - pixel2.G) + 
                                          Math.Abs(pixel1.B - pixel2.B);
                            
                            if (colorDiff > 30)
                            {
                                differentPixels++;
                            }
                            totalPixels++;
                        }
                    }
                    
                    // totalPixels is always 200 here, so the division cannot be by zero.
                    double differenceRatio = (double)differentPixels / totalPixels;
                    return differenceRatio < 0.1;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"比较帧相似度时出错: {ex.Message}");
                return false;
            }
        }

        private void HideRecognitionHint()
        {
            // Hidden keeps the element's layout space, unlike Collapsed.
            txtRecognitionHint.Visibility = Visibility.Hidden;
        }

        private void ShowRecognitionHint()
        {
            txtRecognitionHint.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Edit distance by the full (m+1)×(n+1) table. Row 0 and column 0 hold pure insertion and
        /// deletion counts, and each cell takes the cheapest of delete, insert or substitute.
        /// Example: "abc" and "abd" give 1.
        /// </summary>
        private int CalculateLevenshteinDistance(string s1, string s2)
        {
            int[,] d = new int[s1.Length + 1, s2.Length + 1];

            for (int i = 0; i <= s1.Length; i++)
                d[i, 0] = i;
            for (int j = 0; j <= s2.Length; j++)
                d[0, j] = j;

            for (int i = 1; i <= s1.Length; i++)
            {
                for (int j = 1; j <= s2.Length; j++)
                {
                    int cost = (s1[i - 1] == s2[j - 1]) ? 0 : 1;
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                }
            }

            return d[s1.Length, s2.Length];
        }

        /// <summary>
        /// One minus the edit distance divided by the longer length. Two empty strings give 1 and
        /// exactly one empty string gives 0, which also avoids dividing by zero. Example: "abc" and
        /// "abd" give 1 − 1/3 ≈ 0.667.
        /// </summary>
        private double CalculateSimilarity(string s1, string s2)
        {
            if (string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2))
                return 1.0;
            if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2))
                return 0.0;

            int maxLength = Math.Max(s1.Length, s2.Length);
            int distance = CalculateLevenshteinDistance(s1, s2);
            return 1.0 - (double)distance / maxLength;
        }

        #region 事件处理
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void Border_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }
        #endregion
        #region 选定状态

        /// <summary>
        /// Hides the window, resizes it over the primary screen at (0,0) and shows it again, so it
        /// does not visibly jump. The alpha-1 background is almost invisible, but unlike fully
        /// transparent pixels in a layered window it still receives mouse input, so the canvas can
        /// catch the drag.
        /// </summary>
        public void EnterSelectingMode()
        {
            _mode = WindowMode.Selecting;
            // Resets the drag flag in case the mode changed partway through a drag.
            _isDragging = false;

            selectionBorder.Visibility = Visibility.Collapsed;
            selectionBorder.Width = 0;
            selectionBorder.Height = 0;

            Hide();
            Left = 0;
            Top = 0;
            Width = SystemParameters.PrimaryScreenWidth;
            Height = SystemParameters.PrimaryScreenHeight;
            ResizeMode = ResizeMode.NoResize;
            Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#01000000"));

            selectingLayer.Visibility = Visibility.Visible;
            recognizingLayer.Visibility = Visibility.Collapsed;

            Show();
            Activate();
        }

        /// <summary>
        /// Example: a 200×100 selection becomes a 204×104 window, which leaves 198×98 units inside
        /// the frame to capture. Selections are enlarged to at least 40×20. The overlay sits at
        /// (0,0), so canvas coordinates can be used directly as Left and Top. Failing the login or
        /// membership check closes the window.
        /// </summary>
        private async void EnterRecognizingMode(double x, double y, double w, double h)
        {
            if (w < 40) w = 40;
            if (h < 20) h = 20;

            _mode = WindowMode.Recognizing;
            
            if (App.AppMode != AppMode.Trial)
            {
                if (!_isLoggedIn)
                {
                    MessageBox.Show("请先登录后再使用功能。\n\n不想登录？点击右上角「切换体验模式」即可免登录使用。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    Close();
                    return;
                }

                if (_memberExpirationTime <= DateTime.Now)
                {
                    MessageBox.Show("会员已过期，请充值会员后再进行识别。\n\n不想订阅？点击右上角「切换体验模式」即可免登录使用。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    Close();
                    return;
                }
            }

            selectingLayer.Visibility = Visibility.Collapsed;
            recognizingLayer.Visibility = Visibility.Visible;
            Background = System.Windows.Media.Brushes.Transparent;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            Left = x;
            Top = y;
            Width = w + 4;
            Height = h + 4;
            UpdateRecognitionArea();

            // After waiting for the engine, the start button's handler is called; it repeats the
            // membership checks and, since nothing is running yet, starts recognition.
            if (_ocrEngine == null)
            {
                await InitializeOCREngine();
            }

            BtnStartRecognition_Click(this, new RoutedEventArgs());
        }
        #endregion

        #region 鼠标事件

        /// <summary>
        /// Mouse capture keeps MouseMove and MouseLeftButtonUp coming to the canvas even if the
        /// cursor leaves it during the drag.
        /// </summary>
        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(mainCanvas);
            _isDragging = true;
            selectionBorder.Visibility = Visibility.Visible;
            Canvas.SetLeft(selectionBorder, _dragStartPoint.X);
            Canvas.SetTop(selectionBorder, _dragStartPoint.Y);
            selectionBorder.Width = 0;
            selectionBorder.Height = 0;
            mainCanvas.CaptureMouse();
        }

        /// <summary>
        /// Normalizes the rectangle so dragging in any direction works: a start at (300,200) with
        /// the cursor at (100,150) gives x=100, y=150, w=200, h=50.
        /// </summary>
        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging) return;

            var pos = e.GetPosition(mainCanvas);
            double x = Math.Min(pos.X, _dragStartPoint.X);
            double y = Math.Min(pos.Y, _dragStartPoint.Y);
            double w = Math.Abs(pos.X - _dragStartPoint.X);
            double h = Math.Abs(pos.Y - _dragStartPoint.Y);

            Canvas.SetLeft(selectionBorder, x);
            Canvas.SetTop(selectionBorder, y);
            selectionBorder.Width = w;
            selectionBorder.Height = h;
        }

        private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging) return;
            _isDragging = false;
            mainCanvas.ReleaseMouseCapture();

            double x = Canvas.GetLeft(selectionBorder);
            double y = Canvas.GetTop(selectionBorder);
            double w = selectionBorder.Width;
            double h = selectionBorder.Height;

            // Selections under 30×15, including a click with no movement, are ignored and the
            // overlay stays up for another try.
            if (w < 30 || h < 15) return;

            EnterRecognizingMode(x, y, w, h);
        }
        #endregion

        #region 识别状态 - 指示器拖动

        private void Indicator_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _indicatorDragOffset = e.GetPosition(this);
            _isIndicatorDragging = true;
            indicatorBorder.CaptureMouse();
        }

        /// <summary>
        /// Example: pressed at (10,8) and moved to (25,8) shifts Left by 15; the window then
        /// follows the cursor, so the next delta starts near zero again.
        /// </summary>
        private void Indicator_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isIndicatorDragging) return;

            var currentPos = e.GetPosition(this);
            double dx = currentPos.X - _indicatorDragOffset.X;
            double dy = currentPos.Y - _indicatorDragOffset.Y;

            Left += dx;
            Top += dy;
            UpdateRecognitionArea();
        }

        private void Indicator_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isIndicatorDragging = false;
            indicatorBorder.ReleaseMouseCapture();
        }

        /// <summary>
        /// Returns to the full-screen overlay without closing, so a new region can be chosen.
        /// </summary>
        private void MenuCancel_Click(object sender, RoutedEventArgs e)
        {
            if (_isRecognizing)
            {
                StopRecognition();
            }
            EnterSelectingMode();
        }

        private void MenuClose_Click(object sender, RoutedEventArgs e)
        {
            if (_isRecognizing)
            {
                StopRecognition();
            }
            Close();
        }

        /// <summary>
        /// Lets outside code end recognition and close the window in one call.
        /// </summary>
        public void StopAndClose()
        {
            if (_isRecognizing)
            {
                StopRecognition();
            }
            Close();
        }

        /// <summary>
        /// PreviewKeyDown tunnels from the window down, so Esc is seen even when a button inside
        /// has focus. Marking it Handled stops the key from going further.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && _mode == WindowMode.Recognizing)
            {
                if (_isRecognizing)
                {
                    StopRecognition();
                }
                EnterSelectingMode();
                e.Handled = true;
            }
        }
        #endregion

        /// <summary>
        /// Cleans one OCR string. It strips leading punctuation, the listed brackets and marks, and
        /// runs of two or more symbols, then rejects short strings made mostly of Latin letters or
        /// digits and keeps only a whitelist of characters. Example: "【A】" loses its leading
        /// bracket, then its closing one, and the single letter that remains returns empty.
        /// </summary>
        private string FilterIrrelevantCharacters(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // 第一步：移除文本开头的标点和符号
            text = Regex.Replace(text, @"^[\p{P}\p{S}]+", "");

            // 第二步：移除文本中的特殊符号
            // 移除连字符和各类括号
            string[] chars = new string[] { "-", "ク", "「", "」", "『", "』", "(", ")", "[", "]", "{", "}", "<", ">", "《", "》", "【", "】" };
            foreach (var ch in chars)
            {
                text = text.Replace(ch, "");
            }
            
            // 替换"混編"为"混编"
            text = text.Replace("混編", "混编");
            
            // A run of two or more symbols is removed entirely, so "好!!" becomes "好" while a
            // single "!" stays.
            text = Regex.Replace(text, @"[\p{P}\p{S}]{2,}", ""); // 移除连续的特殊符号
            
            // 过滤单个英文字母
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^[a-zA-Z]$") && text.Length == 1)
            {
                return string.Empty;
            }
            
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^[a-zA-Z]+$") && text.Length < 2)
            {
                return string.Empty;
            }
            
            // 过滤单个数字
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^[0-9]$") && text.Length == 1)
            {
                return string.Empty;
            }
            
            // 过滤乱码模式
            System.Text.RegularExpressions.MatchCollection chineseChars = System.Text.RegularExpressions.Regex.Matches(text, @"[\u4E00-\u9FA5]");
            System.Text.RegularExpressions.MatchCollection englishChars = System.Text.RegularExpressions.Regex.Matches(text, @"[a-zA-Z]");
            int chineseCount = chineseChars.Count;
            int englishCount = englishChars.Count;
            
            // 如果中文字符很少但英文字母很多，且文本很短，可能是误识别
            if (chineseCount < 2 && englishCount > 0 && (double)englishCount / text.Length > 0.8 && text.Length < 5)
            {
                return string.Empty;
            }
            
            // 如果文本包含大量无意义英文字母组合
            if (chineseCount <= 2 && englishCount >= 2 && text.Length <= 5)
            {
                return string.Empty;
            }
            
            // 只保留中文、英文、数字和常用标点符号
            text = Regex.Replace(text, @"[^\u4E00-\u9FA5a-zA-Z0-9\s，。；：！？'（）【】《》,.!?'""]", "");

            return text.Trim();
        }
    }
}
