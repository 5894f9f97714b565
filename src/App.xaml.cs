using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using NorlaTro.Services;

namespace NorlaTro
{
    public partial class App : Application
    {
        private static AppMode _appMode = AppMode.Standard;
        private static Task<CoreWebView2Environment> _webViewEnvironment;

        public static event EventHandler<AppModeChangedEventArgs> AppModeChanged;

        /// <summary>当前应用模式，默认标准版；变更时发出 AppModeChanged</summary>
        public static AppMode AppMode
        {
            get => _appMode;
            set
            {
                if (_appMode == value) return;
                AppMode old = _appMode;
                _appMode = value;
                AppModeChanged?.Invoke(null, new AppModeChangedEventArgs(old, value));
            }
        }

        /// <summary>所有 WebView2 共用一个环境，用户数据放在本地应用数据目录</summary>
        public static Task<CoreWebView2Environment> GetWebViewEnvironmentAsync() =>
            _webViewEnvironment ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(SettingsStore.DataDirectory, "WebView2"));

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var splash = new StartupSplash(DialogTheme.IsLight(SettingsStore.Load().Theme));
            splash.Show();
            var main = new MainWindow();
            MainWindow = main;
            main.ContentRendered += (_, _) => splash.Close();
            main.Show();
        }
    }
}
