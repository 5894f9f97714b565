/*
 * Declares the application modes, with Standard as 0 and Trial as 1; the payment dialog's
 * membership link switches the app to Standard. MainWindow hosts the WebView2 page and its JsBridge.
 */
using System;
using System.ComponentModel;
using System.IO;
using Microsoft.Web.WebView2.Core;
using NorlaTro.Host;
using System.Windows;

namespace NorlaTro
{
    public enum AppMode
    {
        Standard = 0,
        Trial = 1
    }

    /// <summary>主窗口：整个界面是 WebView2 里的网页，消息交给 JsBridge 处理</summary>
    public partial class MainWindow : Window
    {
        private const string UiHost = "norlatro.ui.local";
        private JsBridge _bridge;
        private bool _flushed;

        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
            StateChanged += (_, _) => _bridge?.NotifyWindowState(WindowState == WindowState.Maximized);
            Closing += MainWindow_Closing;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await webView.EnsureCoreWebView2Async(await App.GetWebViewEnvironmentAsync());
            }
            catch (Exception ex)
            {
                MessageBox.Show("界面组件 WebView2 无法启动：" + ex.Message, "NorlaTro");
                Application.Current.Shutdown();
                return;
            }
            // 视频样帧所在目录，JsBridge 按此主机名生成样帧地址
            string frames = Path.Combine(Path.GetTempPath(), "norlatro_frames");
            Directory.CreateDirectory(frames);
            webView.CoreWebView2.SetVirtualHostNameToFolderMapping("melronix.frames.local", frames, CoreWebView2HostResourceAccessKind.Allow);
            webView.CoreWebView2.SetVirtualHostNameToFolderMapping(UiHost,
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web"), CoreWebView2HostResourceAccessKind.Allow);
            _bridge = new JsBridge(webView);
            webView.CoreWebView2.WebMessageReceived += _bridge.OnWebMessageReceived;
            webView.CoreWebView2.Navigate($"https://{UiHost}/index.html");
            _bridge.CheckUpdateOnStartup();
        }

        /// <summary>关闭前先让网页保存，再停掉识别任务</summary>
        private async void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (_flushed || _bridge == null) return;
            e.Cancel = true;
            _flushed = true;
            await _bridge.FlushBeforeExitAsync();
            _bridge.Shutdown();
            Close();
        }

        public void ShowAndActivate()
        {
            Show();
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Activate();
        }

        public void AddRecognizedText(string text)
        {
            txtResult.AppendText(text + Environment.NewLine);
        }
    }
}
