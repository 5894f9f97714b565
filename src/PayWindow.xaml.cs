/*
 * Hosts a remote payment page in WebView2 and turns a successful payment into a dialog result that
 * carries a membership end date. The constructor builds the page URL, and Loaded starts a
 * 15-second load timeout, initialises WebView2 and navigates. Success arrives in one of two ways:
 * navigation to success.html on the payment origin, with the end date taken from the query or
 * computed from the member type, or a web message with an endDate field. Both paths end in
 * ProcessPaymentSuccess, which acts once per load through an interlocked flag. Closing without
 * either signal marks the user as cancelled.
 */
using System;
using System.Threading;
using NorlaTro.Services;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace NorlaTro;

public partial class PayWindow : Window
{
    private readonly string _paymentUrl;
    private readonly string _memberType;
    /// <summary>
    /// Kept as an int rather than a bool so that Interlocked.Exchange can set it, where 1 means a
    /// success has already been handled for the current load.
    /// </summary>
    private int _paymentProcessed;
    /// <summary>
    /// Set by navigation to the success page, and OnClosed checks it together with
    /// _paymentProcessed to decide whether the user cancelled.
    /// </summary>
    private bool _successPageDetected;
    private DispatcherTimer? _timeoutTimer;

    public string? EndDate { get; private set; }

    public bool IsPaymentProcessed => _paymentProcessed == 1;
    public bool IsUserCancelled { get; private set; }
    public bool SuccessPageDetected => _successPageDetected;

    public PayWindow(int amount, string? openid, string memberType)
    {
        InitializeComponent();
        DialogTheme.Apply(this, SettingsStore.Load().Theme);
        _memberType = memberType;
        txtTitle.Text = $"开通会员 · {memberType}卡 ¥{amount:0.##}"; // 明确标识正在加载的会员类型和金额
        _paymentUrl = GeneratePaymentUrl(amount, openid, memberType);
        Loaded += PayWindow_Loaded;
        Closed += (_, _) => { _timeoutTimer?.Stop(); };
    }

    private static string GeneratePaymentUrl(int amount, string? openid, string memberType)
    {
        // Converts the amount to cents, so 30 becomes 3000, and a null openid is sent as an empty
        // escaped value.
        int cents = amount * 100;
        return $"{SettingsStore.Load().PaymentBaseUrl.TrimEnd('/')}/erwem/pay/showpayHtml?amount={cents}&openid={Uri.EscapeDataString(openid ?? "")}&membertype={Uri.EscapeDataString(memberType)}";
    }

    private async void PayWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The timer starts before the awaits, so a slow WebView2 initialisation also ends in the
        // timeout message.
        StartTimeoutTimer();
        try
        {
            // 使用 App 的共享 WebView2 环境
            var env = await App.GetWebViewEnvironmentAsync();
            await webView.EnsureCoreWebView2Async(env);
            webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // The handlers are attached only after EnsureCoreWebView2Async, because CoreWebView2
            // does not exist before then.
            webView.NavigationCompleted += WebView2_NavigationCompleted;
            webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
            webView.CoreWebView2.Navigate(_paymentUrl);
        }
        catch (Exception)
        {
            txtLoadingText.Text = "支付页加载失败";
            btnRefresh.Visibility = Visibility.Visible;
            spinnerBox.Visibility = Visibility.Collapsed;
        }
    }

    private void StartTimeoutTimer()
    {
        _timeoutTimer?.Stop();
        _timeoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _timeoutTimer.Tick += (s, e) =>
        {
            _timeoutTimer.Stop();
            // The timeout is reported only while the mask is still visible, because a successful
            // navigation collapses the mask and stops the timer first.
            if (loadingMask.Visibility == Visibility.Visible)
            {
                txtLoadingText.Text = "加载超时，请检查网络后重试";
                btnRefresh.Visibility = Visibility.Visible;
                spinnerBox.Visibility = Visibility.Collapsed;
            }
        };
        _timeoutTimer.Start();
    }

    private async void MatchPageTheme()
    {
        // 给远程支付页 body 注入背景/文字色,使其与本窗口(系统标题栏 + web 区)统一
        try
        {
            await webView.CoreWebView2.ExecuteScriptAsync(
                $"if(document.body){{document.body.style.background='{DialogTheme.BackgroundHex}';" +
                $"document.body.style.color='{DialogTheme.TextHex}';}}");
        }
        catch { /* 页面未就绪/被重定向时忽略 */ }
    }

    private void WebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            loadingMask.Visibility = Visibility.Collapsed;
            _timeoutTimer?.Stop();
            // Not awaited, since MatchPageTheme is async void and swallows its own script errors.
            MatchPageTheme();
        }

        Uri? uri = null;
        try { uri = webView?.CoreWebView2?.Source != null ? new Uri(webView.CoreWebView2.Source) : null; }
        catch { /* 页面跳到 about:blank 等时访问 Source 可能抛错,忽略 */ }

        // Only success.html on the same scheme, host and port as the payment URL counts, and every
        // other navigation, including failed ones, returns here.
        if (uri == null || !IsPaymentOrigin(uri) ||
            !uri.AbsolutePath.EndsWith("/erwem/success.html", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _successPageDetected = true;
        string? endDate = ParseQueryValue(uri.Query, "endDate");
        // An endDate that is missing, unparseable or outside the years 2000 to 2999 is replaced by
        // FallbackEndDate, so member type "月" gives today plus 30 days.
        ProcessPaymentSuccess(IsValidEndDate(endDate) ? endDate! : FallbackEndDate());
    }

    /// <summary>
    /// 备用方案:接收 success.html 通过 WebMessage 发送的支付成功通知
    /// 解决:子框架 JS 设置 top.location.href 在 WebView2 中被拦截的问题
    /// </summary>
    private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Messages from other origins are ignored, and an invalid endDate on this path is
            // dropped without the fallback the navigation path uses.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var source) || !IsPaymentOrigin(source)) return;
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            if (doc.RootElement.TryGetProperty("endDate", out var val))
            {
                string? endDate = val.GetString();
                if (IsValidEndDate(endDate)) ProcessPaymentSuccess(endDate!);
            }
        }
        catch { /* 忽略格式错误的消息 */ }
    }

    private bool IsPaymentOrigin(Uri uri)
    {
        // Uri fills in the scheme's default port, so an explicit default port and an omitted one
        // compare equal.
        var pay = new Uri(_paymentUrl);
        return string.Equals(uri.Scheme, pay.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, pay.Host, StringComparison.OrdinalIgnoreCase)
            && uri.Port == pay.Port;
    }

    private static bool IsValidEndDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        // DateTime.TryParse uses the current culture, so the accepted date formats depend on the
        // machine's settings.
        return DateTime.TryParse(s, out var d) && d.Year >= 2000 && d.Year <= 2999;
    }

    private void ProcessPaymentSuccess(string endDate)
    {
        // Exchange returns the previous value, so only the first caller from either the navigation
        // or the message path proceeds and later calls return here.
        if (Interlocked.Exchange(ref _paymentProcessed, 1) != 0) return;
        EndDate = endDate;
        // WebMessage 事件在 WPF UI 线程触发,DialogResult/Close 必须在此线程执行
        Dispatcher.Invoke(() =>
        {
            try { DialogResult = true; }
            catch (InvalidOperationException) { /* 非 ShowDialog 开启时,忽略 */ }
            try { Close(); }
            catch { }
        });
    }

    private string FallbackEndDate()
    {
        DateTime now = DateTime.Now;
        // Unknown member types get one day, the same as "天".
        DateTime end = _memberType switch
        {
            "天" => now.AddDays(1),
            "月" => now.AddDays(30),
            "年" => now.AddDays(365),
            _ => now.AddDays(1)
        };
        return end.ToString("yyyy-MM-dd");
    }

    private static string? ParseQueryValue(string? query, string key)
    {
        if (string.IsNullOrEmpty(query)) return null;
        // A leading '?' is stripped and pairs are split on '&'. The key match is case-sensitive,
        // pairs with no '=' or an empty key are skipped, and the first match wins, so
        // "?a=1&endDate=x%20y" returns "x y" for endDate.
        foreach (var pair in (query.StartsWith("?") ? query[1..] : query).Split('&'))
        {
            int idx = pair.IndexOf('=');
            if (idx > 0 && pair[..idx] == key) return System.Net.WebUtility.UrlDecode(pair[(idx + 1)..]);
        }
        return null;
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            try { DragMove(); } catch { }
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        // There is nothing to reload when WebView2 never finished initialising.
        if (webView?.CoreWebView2 == null) return;
        // Resets the once-only flag and the success marker so that the reloaded page can report
        // success again, and the event handlers stay attached from the first load.
        _paymentProcessed = 0;
        _successPageDetected = false;
        loadingMask.Visibility = Visibility.Visible;
        txtLoadingText.Text = "正在加载支付页...";
        btnRefresh.Visibility = Visibility.Collapsed;
        spinnerBox.Visibility = Visibility.Visible;
        StartTimeoutTimer();
        webView.CoreWebView2.Navigate(_paymentUrl);
    }

    protected override void OnClosed(EventArgs e)
    {
        try
        {
            // Cancellation is flagged only when neither a processed payment nor a success page was
            // seen.
            if (_paymentProcessed == 0 && !_successPageDetected)
                IsUserCancelled = true;
            // Handlers are detached inside the try so that an exception from WebView2 cannot skip
            // base.OnClosed, which the finally block always runs.
            if (webView?.CoreWebView2 != null)
                webView.CoreWebView2.WebMessageReceived -= CoreWebView2_WebMessageReceived;
            if (webView != null)
                webView.NavigationCompleted -= WebView2_NavigationCompleted;
        }
        catch { }
        finally
        {
            base.OnClosed(e);
        }
    }
}
