/*
 * Shows the signed-in user's nickname, masked OpenID, avatar and membership state, and lets the
 * user pay for a Day, Month or Year membership. The constructor stores the caller's values, then
 * LoadLoginData reads protected JSON from static/userinfo_current.bin, which replaces the member
 * type and expiry when it decodes. RechargeMember opens PayWindow modally and turns its end date
 * into a local expiry through ParseEndDate, or through CalculateFallbackExpireTime when no usable
 * date comes back. UpdateMembershipAndNotify then writes the new state into _loginData, saves it
 * with SaveUserInfo, redraws and invokes the callback. The remaining handlers open help resources
 * or run a manual update check that reuses UpdateWindow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Security.Cryptography;
using System.Text;
using NorlaTro.Utils;

namespace NorlaTro
{
    public partial class UserCenterWindow : Window
    {
        private Action _logoutCallback;
        private string _weChatNickname = "微信用户";
        /// <summary>
        /// Seeded from the constructor arguments but overwritten by LoadLoginData whenever the file
        /// decodes to a non-null object.
        /// </summary>
        private MemberType _memberType;
        private DateTime _memberExpirationTime = DateTime.MinValue;
        private Action<MemberType, DateTime> _rechargeSuccessCallback;
        /// <summary>
        /// After construction this is never null, because every failure path in LoadLoginData
        /// substitutes an empty LoginData; RechargeMember and UpdateMembershipAndNotify dereference
        /// it on that basis.
        /// </summary>
        private LoginData _loginData;

        /// <summary>
        /// 官网地址
        /// </summary>
        private const string OfficialSite = "https://www.ocr-site.example";

        /// <summary>
        /// 用户个人中心
        /// </summary>
        /// <param name="logoutCallback">退出登陆回调</param>
        /// <param name="weChatNickname">微信昵称</param>
        /// <param name="memberType">会员类型</param>
        /// <param name="memberExpirationTime">会员到期时间</param>
        /// <param name="rechargeSuccessCallback">充值成功回调</param>
        public UserCenterWindow(Action logoutCallback, string weChatNickname = "微信用户", MemberType memberType = MemberType.Day, DateTime memberExpirationTime = default, Action<MemberType, DateTime> rechargeSuccessCallback = null)
        {
            // Must run before UpdateDisplay, which writes to the named controls that the XAML
            // creates here.
            InitializeComponent();

            // 保存回调和用户数据
            _logoutCallback = logoutCallback;
            _weChatNickname = weChatNickname;
            _memberType = memberType;
            // An omitted expiry is default(DateTime), which equals DateTime.MinValue, so the
            // window shows no membership unless the login file supplies a later time.
            _memberExpirationTime = memberExpirationTime;
            _rechargeSuccessCallback = rechargeSuccessCallback;

            // 初始化登陆数据
            _loginData = new LoginData();

            // 加载登陆数据
            LoadLoginData();

            // 更新显示内容
            UpdateDisplay();
        }

        /// <summary>
        /// 更新显示内容
        /// </summary>
        private void UpdateDisplay()
        {
            // 设置微信昵称和会员类型
            txtWeChatNickname.Text = _weChatNickname;

            // 加载头像（个人中心固定使用 static/avatar.png）
            LoadAvatar();

            // 显示 OpenID 而不是 UserID
            if (_loginData != null && !string.IsNullOrEmpty(_loginData.Openid))
            {
                // 显示完整的 OpenID 或脱敏后的 OpenID（前10位+...）
                if (_loginData.Openid.Length > 10)
                {
                    // Example: a 28-character OpenID shows its first 10 characters followed by
                    // "..."; one of 10 characters or fewer is shown whole.
                    txtUserId.Text = _loginData.Openid.Substring(0, 10) + "...";
                }
                else
                {
                    txtUserId.Text = _loginData.Openid;
                }
            }
            else
            {
                // 如果没有 OpenID，显示占位符
                txtUserId.Text = "--";
            }

            // 更新会员类型和到时间显示
            UpdateMemberInfoDisplay();

            // 始终显示会员充值卡片，支持续开会员
            rechargeCard.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 加载个人中心用户头像（仅使用固定文件 static/avatar.png）
        /// </summary>
        private void LoadAvatar()
        {
            try
            {
                // 个人中心用户头像始终使用固定文件：{exe所在目录}\static\avatar.png
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string staticPath = Path.Combine(baseDir, "static");
                string avatarPath = Path.Combine(staticPath, "avatar.png");

                // 兜底：如果 avatar.png 不存在，尝试 p.png（保持旧兼容）
                if (!File.Exists(avatarPath))
                {
                    string fallback = Path.Combine(staticPath, "p.png");
                    // p.png is used only when avatar.png is missing and p.png exists. When neither
                    // exists, the check below skips loading and the default icon stays.
                    if (File.Exists(fallback)) avatarPath = fallback;
                }

                if (File.Exists(avatarPath))
                {
                    BitmapImage bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(avatarPath);
                    // OnLoad reads the whole image during EndInit, so the file is not held open
                    // afterwards and any read error is raised inside this try block.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    imgAvatarBrush.ImageSource = bmp;
                }
            }
            catch (Exception)
            {
                // 加载失败时保持默认图标（不打印异常堆栈）
            }
        }

        /// <summary>
        /// 更新会员信息显示
        /// </summary>
        private void UpdateMemberInfoDisplay()
        {
            // Paid status depends only on the expiry compared with local now; _memberType is not
            // consulted. An expiry exactly equal to now already counts as not a member.
            if (_memberExpirationTime <= DateTime.Now)
            {
                txtMemberType.Text = "未开通会员";
                txtExpireTime.Text = "无";
                memberBadge.Background = new SolidColorBrush(Color.FromRgb(240, 240, 240));
                txtMemberType.Foreground = new SolidColorBrush(Color.FromRgb(153, 153, 153));
            }
            else
            {
                txtMemberType.Text = "付费会员";
                // Only a future expiry is printed; an expired one shows the fixed "none" text
                // above.
                txtExpireTime.Text = _memberExpirationTime.ToString("yyyy-MM-dd HH:mm:ss");
                memberBadge.Background = new SolidColorBrush(Color.FromRgb(255, 247, 230));
                txtMemberType.Foreground = new SolidColorBrush(Color.FromRgb(250, 140, 22));
            }
        }

        /// <summary>
        /// 关闭按钮点击事件
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// 标题栏拖动事件
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button starts DragMove, which WPF requires to be called while the left
            // button is pressed.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// 退出登陆按钮点击事件
        /// </summary>
        private void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            // 清除登陆状态
            _logoutCallback?.Invoke();

            // 关闭窗口
            Close();
        }

        /// <summary>
        /// 充值天会员按钮点击事件
        /// </summary>
        private void BtnDayMember_Click(object sender, RoutedEventArgs e)
        {
            RechargeMember(MemberType.Day);
        }

        /// <summary>
        /// 充值月会员按钮点击事件
        /// </summary>
        private void BtnMonthMember_Click(object sender, RoutedEventArgs e)
        {
            RechargeMember(MemberType.Month);
        }

        /// <summary>
        /// 充值年会员按钮点击事件
        /// </summary>
        private void BtnYearMember_Click(object sender, RoutedEventArgs e)
        {
            RechargeMember(MemberType.Year);
        }

        /// <summary>
        /// 从 static/userinfo_current.bin 加载登陆数据
        /// </summary>
        private void LoadLoginData()
        {
            string staticDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "static");
            string filePath = Path.Combine(staticDirectory, "userinfo_current.bin");

            if (File.Exists(filePath))
            {
                try
                {
                    byte[] encryptedData = File.ReadAllBytes(filePath);
                    // CurrentUser scope means only the Windows user who wrote the file through
                    // SaveUserInfo can decrypt it. Wrong user or corrupt bytes throw, and the
                    // catch below resets to an empty LoginData.
                    byte[] decryptedData = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);
                    string json = Encoding.UTF8.GetString(decryptedData);
                    _loginData = JsonSerializer.Deserialize<LoginData>(json);

                    // 从登陆数据中获取会员信息
                    if (_loginData != null)
                    {
                        // Values from the file take precedence over the constructor arguments.
                        _memberType = _loginData.MemberType;
                        _memberExpirationTime = _loginData.MemberExpireTime;
                    }
                    else
                    {
                        _loginData = new LoginData();
                    }
                }
                catch (Exception)
                {
                    _loginData = new LoginData();
                }
            }
            else
            {
                _loginData = new LoginData();
            }
        }

        /// <summary>
        /// 保存用户信息到 static/userinfo_current.bin 及按账号 static/userinfo_{openid}.bin
        /// </summary>
        private void SaveUserInfo()
        {
            // Any exception is swallowed, so after a failed write the in-memory membership and the
            // display still show the new state while the files keep the old one.
            try
            {
                string json = JsonSerializer.Serialize(_loginData);
                byte[] encryptedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);

                string staticDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "static");
                if (!Directory.Exists(staticDirectory))
                    Directory.CreateDirectory(staticDirectory);

                // The same encrypted bytes go to the current-user file that LoadLoginData reads
                // and to a per-OpenID copy. Without an OpenID only the current file is written.
                File.WriteAllBytes(Path.Combine(staticDirectory, "userinfo_current.bin"), encryptedData);

                if (_loginData != null && !string.IsNullOrEmpty(_loginData.Openid))
                {
                    string perUserPath = Path.Combine(staticDirectory, "userinfo_" + _loginData.Openid + ".bin");
                    File.WriteAllBytes(perUserPath, encryptedData);
                }
            }
            catch (Exception)
            {
                // 保存失败不影响主流程
            }
        }

        /// <summary>
        /// 充值会员
        /// </summary>
        /// <param name="memberType">会员类型</param>
        private void RechargeMember(MemberType memberType)
        {
            // 检查登陆状态
            if (_loginData == null || string.IsNullOrEmpty(_loginData.Openid))
            {
                // PayWindow needs the OpenID, so without one no payment window opens and nothing
                // changes.
                MessageBox.Show("请先登录微信", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 根据会员类型计算金额（单位：分）
            int amount = 0;
            string periodName = "";
            // Amounts are in fen. A MemberType outside these three cases leaves amount 0 and an
            // empty period name, and PayWindow is still opened with them.
            switch (memberType)
            {
                case MemberType.Day:
                    amount = 3; // 0.03元 = 3分
                    periodName = "天";
                    break;
                case MemberType.Month:
                    amount = 8; // 0.08元 = 8分
                    periodName = "月";
                    break;
                case MemberType.Year:
                    amount = 48; // 0.48元 = 48分
                    periodName = "年";
                    break;
            }

            // 创建充值窗口
            PayWindow payWindow = new PayWindow(amount, _loginData.Openid, periodName)
            {
                Owner = this,
                Topmost = true
            };

            // 显示充值窗口
            bool? paymentResult = payWindow.ShowDialog();

            // 如果充值成功，更新会员状态并保存
            if (paymentResult == true && !string.IsNullOrEmpty(payWindow.EndDate))
            {
                // 以服务端返回的 endDate 为准
                if (ParseEndDate(payWindow.EndDate, out DateTime expirationTime))
                {
                    // A parsable end date from the server is used as the expiry in preference to a
                    // locally computed one.
                    UpdateMembershipAndNotify(memberType, expirationTime);
                    return;
                }
                // endDate 解析失败时的兜底
                var fallbackTime = CalculateFallbackExpireTime(memberType);
                // Payment succeeded but the end date could not be parsed, so an expiry counted
                // from local now is stored; it may differ from the server's.
                UpdateMembershipAndNotify(memberType, fallbackTime);
                return;
            }

            // 检测到支付成功页但未处理时兜底
            if (payWindow.SuccessPageDetected && !payWindow.IsPaymentProcessed)
            {
                // 使用本地计算的到期时间进行兜底处理
                var fallbackTime = CalculateFallbackExpireTime(memberType);
                // Reached when the dialog did not return true, or returned an empty EndDate, but
                // PayWindow saw a success page it did not process; membership is still granted
                // with the local estimate. When neither branch applies, nothing is saved or shown.
                UpdateMembershipAndNotify(memberType, fallbackTime);
                return;
            }
        }

        /// <summary>
        /// 计算兜底到期时间（当服务端返回解析失败时使用）
        /// </summary>
        private DateTime CalculateFallbackExpireTime(MemberType memberType)
        {
            DateTime expirationTime;
            // AddMonths clamps to the month's last day, for example from the 31st into a 30-day
            // month lands on the 30th. The default case gives one day for any other enum value.
            switch (memberType)
            {
                case MemberType.Day:
                    expirationTime = DateTime.Now.AddDays(1);
                    break;
                case MemberType.Month:
                    expirationTime = DateTime.Now.AddMonths(1);
                    break;
                case MemberType.Year:
                    expirationTime = DateTime.Now.AddYears(1);
                    break;
                default:
                    expirationTime = DateTime.Now.AddDays(1);
                    break;
            }
            return expirationTime;
        }

        /// <summary>
        /// 更新会员状态并通知
        /// </summary>
        private void UpdateMembershipAndNotify(MemberType memberType, DateTime expirationTime)
        {
            // 更新会员信息
            _memberType = memberType;
            // Fields and _loginData are updated first because SaveUserInfo serializes _loginData
            // and UpdateDisplay reads the fields. The callback runs last, so the caller is
            // notified only after saving and redrawing.
            _memberExpirationTime = expirationTime;

            // 更新登陆数据
            _loginData.MemberType = memberType;
            _loginData.MemberExpireTime = expirationTime;

            // 保存到文件
            SaveUserInfo();

            // 更新显示
            UpdateDisplay();

            // 显示成功消息
            MessageBox.Show(LoginData.GetMemberTypeName(memberType) + "充值成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);

            // 调用回调
            _rechargeSuccessCallback?.Invoke(memberType, expirationTime);
        }

        /// <summary>
        /// 解析 endDate，支持多种格式
        /// 优先级：毫秒时间戳 > Unix秒时间戳 > ISO UTC > 各种日期格式 > TryParse 兜底
        /// </summary>
        private bool ParseEndDate(string endDateStr, out DateTime expirationTime)
        {
            // The caller has already rejected null or empty input; Trim also lets padded numbers
            // pass long.TryParse.
            string cleaned = endDateStr.Trim();

            // 0. 优先尝试：13位毫秒 或 10位秒级时间戳（Epoch）
            if (long.TryParse(cleaned, out long timestamp))
            {
                DateTimeOffset dto;
                // Any all-digit string reaches here: exactly 13 digits are read as milliseconds,
                // and every other length as seconds.
                if (cleaned.Length == 13)
                {
                    // 13位 → 毫秒时间戳
                    dto = DateTimeOffset.FromUnixTimeMilliseconds(timestamp);
                }
                else
                {
                    // 其他长度 → 秒时间戳
                    dto = DateTimeOffset.FromUnixTimeSeconds(timestamp);
                }

                expirationTime = dto.LocalDateTime; // 转本地时间
                // Results outside years 1971 to 2100 are rejected and parsing continues with the
                // text formats. For example, an 8-digit yyyyMMdd string parses as a long, becomes
                // a year-1970 time in seconds, is rejected here and is then matched by the
                // yyyyMMdd pattern below.
                if (expirationTime.Year > 1970 && expirationTime.Year <= 2100)
                {
                    return true;
                }
            }

            // 1. 尝试 ISO 8601 UTC 格式（以 Z 结尾）
            if (cleaned.EndsWith("Z", StringComparison.OrdinalIgnoreCase))
            {
                // Only the trailing Z is stripped. AssumeUniversal treats the remaining digits as
                // UTC and the parser converts them to local time. Strings that match neither
                // pattern fall through to the later formats.
                string[] utcPatterns =
                {
                    "yyyy-MM-ddTHH:mm:ss",
                    "yyyy-MM-ddTHH:mm:ss.fff"
                };

                if (DateTime.TryParseExact(
                        cleaned.Substring(0, cleaned.Length - 1),
                        utcPatterns,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal,
                        out DateTime utcTime))
                {
                    expirationTime = utcTime.ToLocalTime();
                    return true;
                }
            }

            // 2. 常见日期格式 + 时区格式（按优先级排序）
            string[] datePatterns =
            {
                // 纯日期类型
                "yyyy-MM-dd",
                "yyyy/MM/dd",
                "yyyy.MM.dd",
                "yyyyMMdd",

                // 中文格式
                "yyyy年MM月dd日",
                "yyyy年M月d日"
            };

            string[] datetimePatterns =
            {
                // 本地日期+时间
                "yyyy-MM-dd HH:mm:ss",
                "yyyy/MM/dd HH:mm:ss",
                "yyyy.MM.dd HH:mm:ss",

                // ISO 带时区偏移
                "yyyy-MM-ddTHH:mm:sszzz",
                "yyyy-MM-ddTHH:mm:ss.fffzzz",
                "yyyy-MM-ddTHH:mm:ssZ",
                "yyyy-MM-ddTHH:mm:ss.fffZ",

                // GMT 格式
                "ddd MMM dd yyyy HH:mm:ss 'GMT'zzz",

                // 带空格单独时区
                "yyyy-MM-dd HH:mm:sszzz",

                // 本地时间无时区（最后兜底）
                "yyyy-MM-ddTHH:mm:ss"
            };

            // 优先尝试纯日期
            if (DateTime.TryParseExact(
                    cleaned,
                    datePatterns,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeLocal | System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                    out DateTime dateOnly))
            {
                // A date-only value means the whole day, so the time is set to 23:59:59 local and
                // membership lasts to the end of that day.
                expirationTime = new DateTime(dateOnly.Year, dateOnly.Month, dateOnly.Day, 23, 59, 59);
                return true;
            }

            // 尝试带时区的日期时间格式
            if (DateTime.TryParseExact(
                    cleaned,
                    datetimePatterns,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                    out DateTime dt))
            {
                // For strings carrying Z or an offset, AdjustToUniversal yields a UTC value and
                // ToLocalTime converts it to the local zone.
                expirationTime = dt.ToLocalTime(); // 统一转本地时间（处理 Z 和带偏移的）
                return true;
            }

            // 3. 最终兜底：DateTime.TryParse（使用不变文化）
            if (DateTime.TryParse(
                    cleaned,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeLocal | System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                    out DateTime fallback))
            {
                // 如果时间为 00:00:00 且原始字符串无具体时间 → 视为整天，补足 23:59:59
                if (fallback.TimeOfDay == TimeSpan.Zero && !cleaned.Contains(":"))
                {
                    // Matches the date-only rule above: a parse with no colon in the input is
                    // extended to 23:59:59, and strings with a time keep it.
                    expirationTime = new DateTime(fallback.Year, fallback.Month, fallback.Day, 23, 59, 59);
                }
                else
                {
                    expirationTime = fallback;
                }
                return true;
            }

            // 所有尝试均失败
            expirationTime = DateTime.MinValue;
            // MinValue with false makes RechargeMember fall back to CalculateFallbackExpireTime.
            return false;
        }

        /// <summary>
        /// 设置微信昵称
        /// </summary>
        /// <param name="nickname">微信昵称</param>
        public void SetWeChatNickname(string nickname)
        {
            // Blank or whitespace nicknames are ignored and the previous one stays. Otherwise the
            // whole display is refreshed, including the avatar reload.
            if (!string.IsNullOrWhiteSpace(nickname))
            {
                _weChatNickname = nickname;
                // 更新显示
                UpdateDisplay();
            }
        }

        /// <summary>
        /// 客服：打开 static/service_qr.png（无则提示官网地址）
        /// </summary>
        private void BtnCustomerService_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string qrPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "static", "service_qr.png");
                if (File.Exists(qrPath))
                {
                    // UseShellExecute is required on .NET Core and later to open a file with its
                    // associated application, because it defaults to false there.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(qrPath) { UseShellExecute = true });
                }
                else
                {
                    MessageBox.Show("可通过官网联系客服: " + OfficialSite, "客服", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Failures are only written to the console; the user sees no message.
                Console.WriteLine("打开客服失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 帮助中心：打开官网
        /// </summary>
        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(OfficialSite) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Console.WriteLine("打开帮助失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 关于我们：显示软件信息，并引导到官网
        /// </summary>
        private void BtnAbout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing assembly version is shown as "--".
                string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "--";
                MessageBox.Show(
                    $"晨光图像标准版\n\n版本：{version}\n官网：{OfficialSite}\n\n查看更多请访问官网。",
                    "关于",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Console.WriteLine("打开关于失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 手动检测更新
        /// </summary>
        private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 禁用按钮防止重复点击
                if (sender is Button btn)
                {
                    // The button stays disabled during the await, so repeated clicks cannot start
                    // overlapping checks. The finally block re-enables it on every path, including
                    // exceptions.
                    btn.IsEnabled = false;
                }

                // A null result is reported as already up to date, and any exception becomes the
                // network-failure warning below.
                var versionInfo = await UpdateChecker.CheckForUpdateAsync(true);
                if (versionInfo != null)
                {
                    var updateWindow = new UpdateWindow(versionInfo)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    // Shown modally, so the button is re-enabled only after the update window
                    // closes.
                    updateWindow.ShowDialog();
                }
                else
                {
                    MessageBox.Show($"当前已是最新版本 v{UpdateChecker.GetCurrentVersion()}", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("检查更新失败，请检查网络连接后重试", "检查更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                Console.WriteLine("手动检查更新失败: " + ex.Message);
            }
            finally
            {
                // 恢复按钮
                if (sender is Button btn)
                {
                    btn.IsEnabled = true;
                }
            }
        }
    }
}
