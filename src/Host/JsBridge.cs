/*
 * Receives JSON messages from the WebView2 page and dispatches each one by its "type" string to a
 * handler. The handlers cover saved sessions, login and membership, file and screen recognition
 * tasks, export, settings, update checks and window control, and each reply goes back to the page
 * as a JSON object. A single RecognitionTaskRunner does the recognition, and its events are
 * forwarded to the page as task.* messages through PostToJs, which moves every send onto the
 * WebView's dispatcher thread. Screen capture, video region setting and export are gated by
 * IsMemberActive, which reads the stored login data. Shared state includes an interlocked flag
 * that stops a second screen selection from starting, a cached overlap result used by the runner's
 * region blocker, and a completion source that FlushBeforeExitAsync waits on until the page
 * answers with app.flushed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using NorlaTro.Core;
using NorlaTro.Services;
using NorlaTro.Utils;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorlaTro.Host
{
    /// <summary>处理前端发来的 WebView2 消息，桥接到识别逻辑</summary>
    public class JsBridge
    {
        /// <summary>
        /// The hosting control: its Dispatcher marshals all UI and posting work, its CoreWebView2
        /// carries the messages, and it is used to find the host window.
        /// </summary>
        private readonly WebView2 _webView;
        /// <summary>
        /// A 0/1 flag set by Interlocked.CompareExchange in StartScreenTask and reset in the
        /// finally block of BeginScreenTask, so only one region selection can be in progress at a
        /// time.
        /// </summary>
        private int _screenSelecting;
        /// <summary>
        /// The last result computed by OverlapsHostWindow, returned by IsWindowOverRegion when the
        /// cross-thread dispatcher call throws.
        /// </summary>
        private bool _hostBlocked;
        /// <summary>
        /// Holds the completion source while a flush is pending; it is null at all other times,
        /// which is why the app.flushed case uses ?. on it.
        /// </summary>
        private TaskCompletionSource<bool> _flushTcs;
        /// <summary>
        /// Sending a non-client left-button-down with a caption hit-test makes Windows treat the
        /// press as a drag on the title bar, which starts a system move in StartDrag.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 0x2;

        /// <summary>
        /// Matches the layout of the Win32 RECT struct that GetWindowRect fills: four ints in
        /// screen pixel coordinates.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinRect { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Supplies the outer window bounds that OverlapsHostWindow tests against the capture
        /// region.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out WinRect lpRect);

        /// <summary>
        /// Compares strings so that runs of digits are ordered by numeric value, which gives
        /// Explorer-style ordering.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string one, string two);

        /// <summary>
        /// Releases the mouse capture held by the WebView before the caption message is sent, so
        /// the system move can take over the mouse.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// There is one runner per bridge, and every task goes through it; HasRunningTask is what
        /// limits the app to one running task at a time.
        /// </summary>
        private readonly RecognitionTaskRunner _taskRunner = new RecognitionTaskRunner();

        /// <summary>
        /// Runner events are wired before anything can start a task, so no early event is lost.
        /// </summary>
        public JsBridge(WebView2 webView)
        {
            _webView = webView;
            // Subscribes to the runner: every event becomes a message carrying a type and a
            // taskId, and because the events may be raised off the UI thread, all of them go
            // through PostToJs.
            WireTaskRunner();
            HeartbeatService.StartIfNeeded();
        }

        private void WireTaskRunner()
        {
            // The runner calls this to ask whether the host window currently covers a capture
            // region.
            _taskRunner.RegionBlocker = IsWindowOverRegion;
            // Single-item text: startSec is sent only when it is non-negative, rounded to two
            // decimals (for example 12.3456 becomes 12.35); a negative value means there is no
            // time.
            _taskRunner.OnText += (taskId, text, startSec) =>
            {
                var o = new JObject { ["type"] = "task.text", ["taskId"] = taskId, ["text"] = text };
                if (startSec >= 0) o["startSec"] = Math.Round(startSec, 2);
                PostToJs(o);
            };
            // Overall progress as a current/total pair for the task.
            _taskRunner.OnProgress += (taskId, current, total) => PostToJs(new JObject
            {
                ["type"] = "task.progress",
                ["taskId"] = taskId,
                ["current"] = current,
                ["total"] = total
            });
            // A free-form note for the task, passed to the page unchanged.
            _taskRunner.OnNote += (taskId, note) => PostToJs(new JObject
            {
                ["type"] = "task.note",
                ["taskId"] = taskId,
                ["note"] = note
            });
            // Each frame path becomes a URL via FrameUrl, so a path outside the temporary frame
            // folder shows up as an empty string in the array.
            _taskRunner.OnFramesReady += (taskId, paths) => PostToJs(new JObject
            {
                ["type"] = "task.frames",
                ["taskId"] = taskId,
                ["frames"] = new JArray(paths.Select(FrameUrl).ToList())
            });
            // Per-item text shares the task.text type with the single form but always carries an
            // itemIndex and a rounded startSec.
            _taskRunner.OnItemText += (taskId, index, text, startSec) => PostToJs(new JObject
            {
                ["type"] = "task.text",
                ["taskId"] = taskId,
                ["itemIndex"] = index,
                ["text"] = text,
                ["startSec"] = Math.Round(startSec, 2)
            });
            // A null error is sent as an empty string, so the page always receives a string field.
            _taskRunner.OnItemState += (taskId, index, state, error) => PostToJs(new JObject
            {
                ["type"] = "task.itemstate",
                ["taskId"] = taskId,
                ["index"] = index,
                ["state"] = state,
                ["error"] = error ?? ""
            });
            // Shares the task.progress type with OnProgress; the extra itemIndex and itemTotal
            // fields let the page tell per-item progress apart from overall progress.
            _taskRunner.OnItemProgress += (taskId, itemIndex, itemTotal, current, total) => PostToJs(new JObject
            {
                ["type"] = "task.progress",
                ["taskId"] = taskId,
                ["itemIndex"] = itemIndex,
                ["itemTotal"] = itemTotal,
                ["current"] = current,
                ["total"] = total
            });
            // Final message for the task, with a cancelled flag and the runner's reason.
            _taskRunner.OnDone += (taskId, cancelled, reason) => PostToJs(new JObject
            {
                ["type"] = "task.done",
                ["taskId"] = taskId,
                ["cancelled"] = cancelled,
                ["reason"] = reason
            });
            // A task failure, reported with the runner's message.
            _taskRunner.OnError += (taskId, message) => PostToJs(new JObject
            {
                ["type"] = "task.error",
                ["taskId"] = taskId,
                ["message"] = message
            });
        }

        /// <summary>
        /// Runs the action inline when already on the WebView's UI thread; otherwise it queues the
        /// action with BeginInvoke and returns without waiting.
        /// </summary>
        private void OnUi(Action action)
        {
            if (_webView.Dispatcher.CheckAccess())
                action();
            else
                _webView.Dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Turns a file under %TEMP%\norlatro_frames into a URL on the fixed virtual host by
        /// appending the relative path with forward slashes. For example,
        /// &lt;temp&gt;\norlatro_frames\a\0001.jpg becomes the prefix plus "a/0001.jpg".
        /// </summary>
        private string FrameUrl(string filePath)
        {
            try
            {
                string root = Path.Combine(Path.GetTempPath(), "norlatro_frames");
                // The check is a case-insensitive string prefix comparison; any path outside the
                // root, and any exception such as a null path, yields "".
                if (!filePath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return "";
                string rel = filePath.Substring(root.Length).TrimStart('\\', '/').Replace('\\', '/');
                return "https://melronix.frames.local/" + rel;
            }
            catch { return ""; }
        }

        public void Shutdown()
        {
            // Blocks until the runner's StopAllAndWait returns, using the limit passed here.
            _taskRunner.StopAllAndWait(125000);
        }

        /// <summary>退出前 flush 立即保存关键设置，WebView 回执后立即结束</summary>
        public async Task FlushBeforeExitAsync(int timeoutMs = 800)
        {
            // Without an initialized CoreWebView2 nothing could answer, so the method returns at
            // once.
            if (_webView.CoreWebView2 == null) return;
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // OnWebMessageReceived when the app.flushed case completes the source.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _flushTcs = tcs;
            try
            {
                PostToJs(new JObject { ["type"] = "app.flush" });
                // Waits for whichever comes first, the page's reply or timeoutMs (800 ms by
                // default); a timeout is not treated as an error.
                await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
            }
            catch (Exception) { }
            finally { _flushTcs = null; }
        }

        /// <summary>
        /// Every failure in parsing or handling is swallowed, and an unknown type matches no case,
        /// so a bad message gets no reply.
        /// </summary>
        public void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                JToken token = JToken.Parse(e.WebMessageAsJson);
                // If the page posted a JSON string instead of an object, the string is parsed a
                // second time, so both forms are accepted; any other token kind makes the cast
                // below throw.
                if (token.Type == JTokenType.String)
                    token = JToken.Parse(token.Value<string>());
                JObject msg = (JObject)token;
                // A missing type becomes "", which matches no case.
                string type = msg.Value<string>("type") ?? "";

                switch (type)
                {
                    case "app.ready":
                        // On page start-up, the current login status is sent and the OCR engine is
                        // prewarmed.
                        PushAuthStatus();
                        OcrEngine.Prewarm();
                        break;
                    case "session.list":
                        HandleSessionList();
                        break;
                    case "session.get":
                        HandleSessionGet(msg);
                        break;
                    case "session.save":
                        HandleSessionSave(msg);
                        break;
                    case "session.delete":
                        HandleSessionDelete(msg);
                        break;
                    case "session.deleteMany":
                        HandleSessionDeleteMany(msg);
                        break;
                    case "session.search":
                        HandleSessionSearch(msg);
                        break;
                    case "auth.login":
                        HandleLogin();
                        break;
                    case "auth.logout":
                        HandleLogout();
                        break;
                    case "auth.pay":
                        HandlePay(msg);
                        break;
                    case "profile.account":
                        HandleProfileAccount();
                        break;
                    case "task.file.pick":
                        HandleFilePick(msg);
                        break;
                    case "task.file.start":
                        HandleFileTaskStart(msg);
                        break;
                    case "task.screen.start":
                        HandleScreenTaskStart(msg);
                        break;
                    case "task.stop":
                        HandleTaskStop(msg);
                        break;
                    case "task.video.region":
                        HandleVideoRegion(msg);
                        break;
                    case "task.resample":
                        HandleResample(msg);
                        break;
                    case "task.export":
                        HandleTaskExport(msg);
                        break;
                    case "settings.get":
                        // The reply has the same shape as the one sent after settings.save.
                        PostToJs(new JObject
                        {
                            ["type"] = "settings.current",
                            ["settings"] = JObject.FromObject(SettingsStore.Load()),
                            ["appVersion"] = UpdateChecker.GetCurrentVersion()
                        });
                        break;
                    case "settings.save":
                        HandleSettingsSave(msg);
                        break;
                    case "update.check":
                        HandleUpdateCheck();
                        break;
                    case "update.skip":
                        // A missing version is passed on as an empty string.
                        UpdateChecker.SkipVersion(msg.Value<string>("version") ?? "");
                        break;
                    case "update.open":
                        // The URL is vetted in HandleUpdateOpen before anything opens it.
                        HandleUpdateOpen(msg.Value<string>("url") ?? "");
                        break;
                    case "window.minimize":
                        Window window = Window.GetWindow(_webView);
                        if (window != null) window.WindowState = WindowState.Minimized;
                        break;
                    case "window.toggleMaximize":
                        ToggleMaximize();
                        break;
                    case "window.startDrag":
                        StartDrag();
                        break;
                    case "window.close":
                        CloseWindow();
                        break;
                    case "app.flushed":
                        // TrySetResult tolerates repeated replies, and ?. covers the case where no
                        // flush is pending.
                        _flushTcs?.TrySetResult(true);
                        break;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Deserializes the posted settings, forces Theme to one of light, dark or system (null and
        /// unknown values become system), saves them, and echoes the normalized object so the page
        /// shows what was actually stored.
        /// </summary>
        private void HandleSettingsSave(JObject msg)
        {
            AppSettings s = msg["settings"]?.ToObject<AppSettings>();
            if (s == null) return;
            if (s.Theme != "light" && s.Theme != "dark" && s.Theme != "system")
                s.Theme = "system";
            SettingsStore.Save(s);
            PostToJs(new JObject
            {
                ["type"] = "settings.current",
                ["settings"] = JObject.FromObject(s),
                ["appVersion"] = UpdateChecker.GetCurrentVersion()
            });
        }

        /// <summary>
        /// async void: this runs fire-and-forget, waits 3000 ms, checks without the flag used by
        /// the manual check, and posts only when an update exists. Having no update and any error
        /// both stay silent.
        /// </summary>
        public async void CheckUpdateOnStartup()
        {
            try
            {
                await Task.Delay(3000);
                var info = await UpdateChecker.CheckForUpdateAsync(false);
                if (info != null)
                    PushUpdateAvailable(info);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A manual check always answers with update.status: available true through
        /// PushUpdateAvailable, false with the current version, or false with the exception
        /// message.
        /// </summary>
        private async void HandleUpdateCheck()
        {
            try
            {
                var info = await UpdateChecker.CheckForUpdateAsync(true);
                if (info != null)
                    PushUpdateAvailable(info);
                else
                    PostToJs(new JObject
                    {
                        ["type"] = "update.status",
                        ["available"] = false,
                        ["current"] = UpdateChecker.GetCurrentVersion()
                    });
            }
            catch (Exception ex)
            {
                PostToJs(new JObject
                {
                    ["type"] = "update.status",
                    ["available"] = false,
                    ["error"] = ex.Message,
                    ["current"] = UpdateChecker.GetCurrentVersion()
                });
            }
        }

        private void PushUpdateAvailable(VersionInfo info)
        {
            // A null changelog or download is sent as "", so the page never sees null in those
            // fields.
            PostToJs(new JObject
            {
                ["type"] = "update.status",
                ["available"] = true,
                ["latest"] = info.Latest,
                ["current"] = UpdateChecker.GetCurrentVersion(),
                ["changelog"] = info.Changelog ?? "",
                ["download"] = info.Download ?? ""
            });
        }

        private void HandleUpdateOpen(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return;
            UpdateChecker.OpenDownloadUrlAsync(url);
        }

        /// <summary>
        /// loggedIn needs data with a non-empty Openid, while active depends only on the expiry
        /// being later than now. endDate is left empty when the expiry was never set
        /// (DateTime.MinValue).
        /// </summary>
        private void PushAuthStatus()
        {
            LoginData data = LoginDataStore.GetLoginData();
            bool loggedIn = data != null && !string.IsNullOrEmpty(data.Openid);
            bool active = data != null && data.MemberExpireTime > DateTime.Now;
            string endDate = "";
            if (data != null && data.MemberExpireTime != DateTime.MinValue)
                endDate = data.MemberExpireTime.ToString("yyyy-MM-dd");

            // With the bypass on, the page sees a logged-in, active member whose end date is one
            // year from today.
            if (BypassAuth)
            {
                loggedIn = true;
                active = true;
                endDate = DateTime.Now.AddYears(1).ToString("yyyy-MM-dd");
            }

            PostToJs(new JObject
            {
                ["type"] = "auth.status",
                ["loggedIn"] = loggedIn,
                ["nickname"] = data?.NickName ?? (BypassAuth ? "开发模式" : ""),
                ["avatar"] = data?.HeadImgUrl ?? "",
                ["memberActive"] = active,
                ["endDate"] = endDate
            });
        }

        private void HandleProfileAccount()
        {
            // Only a masked form of the id leaves the host.
            PostToJs(new JObject
            {
                ["type"] = "profile.account",
                ["userId"] = MaskOpenid(LoginDataStore.GetLoginData()?.Openid)
            });
        }

        /// <summary>
        /// Keeps the first four and last four characters around an ellipsis, so a 12-character id
        /// "abcdefghijkl" becomes "abcd…ijkl". Ids of 8 characters or fewer come back unchanged,
        /// and null or empty give "".
        /// </summary>
        private static string MaskOpenid(string openid)
        {
            if (string.IsNullOrEmpty(openid)) return "";
            if (openid.Length <= 8) return openid;
            return openid.Substring(0, 4) + "…" + openid.Substring(openid.Length - 4);
        }

        /// <summary>
        /// Queued on the dispatcher because it opens a modal window; ShowDialog blocks until that
        /// window closes, and the status push and heartbeat start then run whatever the outcome.
        /// </summary>
        private void HandleLogin()
        {
            _webView.Dispatcher.BeginInvoke(() =>
            {
                WeChatLoginWindow win = new WeChatLoginWindow
                {
                    Owner = Window.GetWindow(_webView)
                };
                win.ShowDialog();
                PushAuthStatus();
                HeartbeatService.StartIfNeeded();
            });
        }

        /// <summary>
        /// Logout clears the stored login, stops the heartbeat, then pushes whatever status the
        /// store now reports.
        /// </summary>
        private void HandleLogout()
        {
            LoginDataStore.Logout();
            HeartbeatService.Stop();
            PushAuthStatus();
        }

        private void HandlePay(JObject msg)
        {
            // A missing memberType defaults to "月"; the switch maps the three known plan types to
            // amounts, and anything else gets 0.
            string memberType = msg.Value<string>("memberType") ?? "月";
            int amount = memberType switch
            {
                "天" => 3,
                "月" => 8,
                "年" => 48,
                _ => 0,
            };
            // An unknown plan is rejected here, before any window opens.
            if (amount <= 0)
            {
                PostToJs(new JObject { ["type"] = "auth.paid", ["ok"] = false, ["message"] = "套餐参数不合法" });
                return;
            }

            // The rest runs on the dispatcher because it shows a modal payment window and needs a
            // logged-in user with an Openid.
            _webView.Dispatcher.BeginInvoke(() =>
            {
                LoginData login = LoginDataStore.GetLoginData();
                if (login == null || string.IsNullOrEmpty(login.Openid))
                {
                    PostToJs(new JObject { ["type"] = "auth.paid", ["ok"] = false, ["message"] = "请先登录后再开通会员" });
                    return;
                }

                PayWindow win = new PayWindow(amount, login.Openid, memberType) { Owner = Window.GetWindow(_webView) };
                bool? r;
                try
                {
                    r = win.ShowDialog();
                }
                catch (Exception)
                {
                    PostToJs(new JObject { ["type"] = "auth.paid", ["ok"] = false, ["message"] = "支付窗口打不开，请稍后再试" });
                    return;
                }
                // First path: the window returned true along with an end-date string, which is
                // parsed with the current culture; if it cannot be parsed, nothing is saved and a
                // failure is reported.
                if (r == true && !string.IsNullOrWhiteSpace(win.EndDate))
                {
                    if (!DateTime.TryParse(win.EndDate, out DateTime expire))
                    {
                        PostToJs(new JObject { ["type"] = "auth.paid", ["ok"] = false, ["message"] = "支付结果异常，未获取到有效到期时间" });
                        return;
                    }
                    ApplyMembership(login, expire);
                    return;
                }
                // Second path: the window saw a success page that was not processed, so the expiry
                // is computed locally from now as 1, 30 or 365 days by plan; the default arm
                // cannot be reached because the plan was validated earlier.
                if (win.SuccessPageDetected && !win.IsPaymentProcessed)
                {
                    DateTime expire = memberType switch
                    {
                        "天" => DateTime.Now.AddDays(1),
                        "月" => DateTime.Now.AddDays(30),
                        "年" => DateTime.Now.AddDays(365),
                        _ => DateTime.Now.AddDays(1),
                    };
                    ApplyMembership(login, expire);
                    return;
                }
                // Any other outcome counts as a cancellation; the message depends on whether the
                // user closed the window.
                PostToJs(new JObject
                {
                    ["type"] = "auth.paid",
                    ["ok"] = false,
                    ["cancelled"] = true,
                    ["message"] = win.IsUserCancelled ? "已取消支付" : "支付未完成"
                });
            });
        }

        /// <summary>
        /// Updates the login record in place and saves it. If saving fails, the page gets ok false
        /// and no status push. If it succeeds, auth.status goes out before auth.paid, so the page
        /// already shows the new expiry when it handles the payment result.
        /// </summary>
        private void ApplyMembership(LoginData login, DateTime expire)
        {
            login.MemberExpireTime = expire;
            login.islogin = true;
            if (!LoginDataStore.Save(login))
            {
                PostToJs(new JObject
                {
                    ["type"] = "auth.paid",
                    ["ok"] = false,
                    ["message"] = "支付已完成，但本地会员状态保存失败，请重启应用后重试或联系客服"
                });
                return;
            }
            // 开通会员后只刷新会员态，不做任何弹窗导航或自动重试
            PushAuthStatus();
            PostToJs(new JObject
            {
                ["type"] = "auth.paid",
                ["ok"] = true,
                ["endDate"] = expire.ToString("yyyy-MM-dd")
            });
        }

        /// <summary>
        /// As written this is always false, so the bypass branches in PushAuthStatus and
        /// IsMemberActive are never taken.
        /// </summary>
        private static bool BypassAuth => false;

        /// <summary>
        /// Returns true with a null message, or false with a message for the user that tells "not
        /// logged in" apart from "expired". An expiry exactly equal to now counts as expired.
        /// Screen tasks, video region setting and export call this; file task start does not.
        /// </summary>
        private static bool IsMemberActive(out string message)
        {
            if (BypassAuth)
            {
                message = null;
                return true;
            }

            LoginData data = LoginDataStore.GetLoginData();
            if (data == null || string.IsNullOrEmpty(data.Openid))
            {
                message = "请先登录后使用本功能";
                return false;
            }
            if (data.MemberExpireTime <= DateTime.Now)
            {
                message = "会员未开通或已过期，请升级会员后使用";
                return false;
            }
            message = null;
            return true;
        }

        private void HandleSessionList()
        {
            // Sessions are sorted newest first by UpdatedAt and reduced to id, title and time; a
            // null title is replaced with a fixed default.
            var list = SessionStore.LoadAll().OrderByDescending(s => s.UpdatedAt).Select(s => new JObject
            {
                ["id"] = s.Id,
                ["title"] = s.Title ?? "未命名任务",
                ["updatedAt"] = s.UpdatedAt
            }).ToList();
            PostToJs(new JObject { ["type"] = "session.list", ["sessions"] = new JArray(list) });
        }

        private void HandleSessionGet(JObject msg)
        {
            // A missing id becomes "", and when no session is found the reply carries a null
            // session.
            string id = msg.Value<string>("sessionId") ?? "";
            var s = SessionStore.GetById(id);
            PostToJs(new JObject
            {
                ["type"] = "session.detail",
                ["session"] = s == null ? null : JObject.FromObject(s)
            });
        }

        /// <summary>
        /// Saving sends no reply. A missing token, missing id or malformed shape is dropped
        /// silently by the returns and the catch.
        /// </summary>
        private void HandleSessionSave(JObject msg)
        {
            var tok = msg["session"];
            if (tok == null) return;
            try
            {
                var session = tok.ToObject<Session>();
                if (session == null || string.IsNullOrEmpty(session.Id)) return;
                // A missing or non-positive timestamp is stamped with the current UTC time in Unix
                // milliseconds.
                if (session.UpdatedAt <= 0)
                    session.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                SessionStore.Save(session);
            }
            catch (Exception) { }
        }

        private void HandleSessionDelete(JObject msg)
        {
            string id = msg.Value<string>("sessionId") ?? "";
            SessionStore.Delete(id);
            // The refreshed list is sent right after the delete, so the page does not need to ask
            // for it again.
            HandleSessionList();
        }

        private void HandleSessionDeleteMany(JObject msg)
        {
            var tok = msg["sessionIds"] as JArray;
            // If sessionIds is missing or not an array, ids is null and is passed to DeleteMany as
            // null.
            var ids = tok == null ? null : tok.Select(t => t.Value<string>()).ToList();
            SessionStore.DeleteMany(ids);
            HandleSessionList();
        }

        private void HandleSessionSearch(JObject msg)
        {
            string query = msg.Value<string>("query") ?? "";
            // Results are capped at 50 hits, and the query is echoed so the page can match the
            // reply to its request.
            var hits = SessionStore.Search(query, 50);
            PostToJs(new JObject
            {
                ["type"] = "session.search",
                ["query"] = query,
                ["hits"] = new JArray(hits.Select(h => JObject.FromObject(h)).ToList())
            });
        }

        /// <summary>
        /// Opens a multi-select video dialog and keeps the files that still exist and have a known
        /// video extension. A confirmed pick with no valid file gets an error; a cancelled dialog
        /// still replies, with an empty list and skipped 0.
        /// </summary>
        private void HandleFilePick(JObject request)
        {
            string purpose = request.Value<string>("purpose") ?? "video";
            // The dialog's filter only guides the pick; validity is decided afterwards by
            // File.Exists and IsVideoFile.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择视频文件（可多选，多个视频共用一次字幕框选）",
                Multiselect = true,
                Filter = "视频|*.mp4;*.avi;*.mkv;*.mov;*.flv;*.wmv;*.ts;*.m4v;*.webm"
            };

            bool ok = dlg.ShowDialog() == true;
            var validPaths = ok
                ? dlg.FileNames.Where(File.Exists).Where(IsVideoFile).ToList()
                : new List<string>();
            if (ok && validPaths.Count == 0)
            {
                PostToJs(new JObject { ["type"] = "task.error", ["message"] = "选的文件里没有能识别的视频" });
                return;
            }
            // 与资源管理器一致：数字按自然数排序（2 在 10 之前），不依赖对话框返回顺序
            if (validPaths.Count > 1)
                SortByExplorerOrder(validPaths);

            // 只选了一个文件时额外附带 filePath
            var payload = new JObject
            {
                ["type"] = "task.picked",
                ["purpose"] = purpose,
                ["filePaths"] = new JArray(validPaths),
                ["skipped"] = ok ? dlg.FileNames.Length - validPaths.Count : 0
            };
            // Only when exactly one file remains does the single filePath field get added as well.
            if (validPaths.Count == 1) payload["filePath"] = validPaths[0];
            PostToJs(payload);
        }

        /// <summary>
        /// The extension is lowercased before the lookup, so ".MP4" matches ".mp4"; a file with no
        /// extension gives "" and is rejected.
        /// </summary>
        private static bool IsVideoFile(string path) =>
            RecognitionTaskRunner.VideoExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

        /// <summary>
        /// Sorts by file name only, with numeric-aware comparison ("ep2.mp4" before "ep10.mp4");
        /// equal names from different folders fall back to an ordinal comparison of the full path,
        /// so the order is always deterministic.
        /// </summary>
        private static void SortByExplorerOrder(List<string> files)
        {
            files.Sort((a, b) =>
            {
                int byName = StrCmpLogicalW(Path.GetFileName(a), Path.GetFileName(b));
                if (byName != 0) return byName;
                return string.CompareOrdinal(a, b);
            });
        }

        /// <summary>
        /// Prefers a non-empty filePaths array with its blank entries removed, falls back to a
        /// single filePath, and otherwise returns an empty list.
        /// </summary>
        private static List<string> ReadFilePaths(JObject msg)
        {
            JArray arr = msg["filePaths"] as JArray;
            if (arr != null && arr.Count > 0)
                return arr.Select(v => v.Value<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            string single = msg.Value<string>("filePath");
            return string.IsNullOrWhiteSpace(single) ? new List<string>() : new List<string> { single };
        }

        private void HandleFileTaskStart(JObject msg)
        {
            // When the page sends no taskId, a new GUID in "N" format (32 hex digits, no dashes)
            // is used.
            string taskId = msg.Value<string>("taskId") ?? Guid.NewGuid().ToString("N");
            // Paths are filtered by extension only; file existence is not checked here.
            List<string> videoPaths = ReadFilePaths(msg).Where(IsVideoFile).ToList();
            double frameInterval = SettingsStore.Load().FrameInterval;
            // Validation comes before the busy check, so a bad pick is reported even while a task
            // is running.
            if (videoPaths.Count == 0)
            {
                PostToJs(new JObject { ["type"] = "task.error", ["taskId"] = taskId, ["message"] = "标准版只支持视频字幕提取，请选视频文件" });
                return;
            }
            if (_taskRunner.HasRunningTask)
            {
                PostToJs(new JObject { ["type"] = "task.error", ["taskId"] = taskId, ["message"] = "已有识别任务正在运行，请先停止" });
                return;
            }

            // task.started is posted before the runner starts, so the page knows the task id
            // before any runner event arrives for it.
            PostToJs(new JObject
            {
                ["type"] = "task.started",
                ["taskId"] = taskId,
                ["mode"] = "file",
                ["filePath"] = videoPaths[0],
                ["filePaths"] = new JArray(videoPaths)
            });
            // The frame interval is read from the settings at start time.
            _taskRunner.StartFileTask(taskId, videoPaths, frameInterval, false);
        }

        /// <summary>
        /// The host-side entry point for a single path. Its errors carry no taskId because no id
        /// exists yet, and it uses the single-path StartFileTask overload.
        /// </summary>
        public void StartFileTaskFromHost(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return;
            if (!IsVideoFile(filePath))
            {
                PostToJs(new JObject { ["type"] = "task.error", ["message"] = "标准版只支持视频字幕提取，请拖入视频文件" });
                return;
            }
            if (_taskRunner.HasRunningTask)
            {
                PostToJs(new JObject { ["type"] = "task.error", ["message"] = "已有识别任务正在运行，请先停止" });
                return;
            }

            string taskId = Guid.NewGuid().ToString("N");
            PostToJs(new JObject { ["type"] = "task.started", ["taskId"] = taskId, ["mode"] = "file", ["filePath"] = filePath });
            _taskRunner.StartFileTask(taskId, filePath, SettingsStore.Load().FrameInterval, false);
        }

        private void HandleScreenTaskStart(JObject msg)
        {
            string taskId = msg.Value<string>("taskId") ?? Guid.NewGuid().ToString("N");
            // The capture interval comes from the stored settings, not from the message.
            int intervalMs = SettingsStore.Load().ScreenIntervalMs;
            StartScreenTask(taskId, intervalMs);
        }

        private Window HostWindow() => Window.GetWindow(_webView);

        /// <summary>托盘唤起等场景下把隐藏的主窗口拉回前台</summary>
        private void RevealHostWindow()
        {
            // MainWindow has its own show-and-activate routine; any other window type is only
            // shown.
            if (HostWindow() is MainWindow mw)
                mw.ShowAndActivate();
            else
                HostWindow()?.Show();
        }

        /// <summary>供识别工作线程判断某帧区域是否与本窗口（含自绘菜单/气泡）重叠</summary>
        private bool IsWindowOverRegion(Rectangle region)
        {
            // The runner may call this from a worker thread, but window state can only be read on
            // the dispatcher thread.
            System.Windows.Threading.Dispatcher dispatcher = _webView.Dispatcher;
            try
            {
                if (dispatcher.CheckAccess())
                    return OverlapsHostWindow(region);
                // 短等待主线程刷新缓存标志，避免每帧都卡 UI
                object r = dispatcher.Invoke(() => OverlapsHostWindow(region), TimeSpan.FromSeconds(1));
                // Any result other than a bool true, including a call that timed out, counts as
                // not blocked.
                return r is bool b && b;
            }
            catch (Exception)
            {
                // If the dispatcher call throws, the last value cached by OverlapsHostWindow is
                // used instead.
                return _hostBlocked;
            }
        }

        /// <summary>
        /// Tests the main window and every window it owns, skipping hidden windows, minimized
        /// windows and windows without a handle. Each rectangle from GetWindowRect is compared with
        /// the region in the same screen pixel coordinates. The first overlap ends the loop, and
        /// the result is cached in _hostBlocked.
        /// </summary>
        private bool OverlapsHostWindow(Rectangle region)
        {
            bool blocked = false;
            Window main = HostWindow();
            if (main != null)
            {
                var windows = new List<Window> { main };
                foreach (Window owned in main.OwnedWindows)
                    windows.Add(owned);
                foreach (Window win in windows)
                {
                    if (!win.IsVisible || win.WindowState == WindowState.Minimized) continue;
                    IntPtr hwnd = new WindowInteropHelper(win).Handle;
                    if (hwnd != IntPtr.Zero && GetWindowRect(hwnd, out WinRect rect) &&
                        Overlaps(new Rectangle(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top), region))
                    {
                        blocked = true;
                        break;
                    }
                }
            }
            _hostBlocked = blocked;
            return blocked;
        }

        /// <summary>
        /// The inequalities are strict, so rectangles that only touch do not overlap: a spanning x
        /// 0 to 100 and b starting at x 100 gives 100 &gt; 100, which is false.
        /// </summary>
        private static bool Overlaps(Rectangle a, Rectangle b) =>
            a.Left < b.Right && a.Right > b.Left && a.Top < b.Bottom && a.Bottom > b.Top;

        private void StartScreenTask(string taskId, int intervalMs)
        {
            // The membership check comes first. The host window is revealed before the error so
            // the message can be seen even when the call came while the window was hidden.
            if (!IsMemberActive(out string authMsg))
            {
                RevealHostWindow();
                PostToJs(new JObject
                {
                    ["type"] = "task.error",
                    ["taskId"] = taskId,
                    ["message"] = authMsg,
                    ["needAuth"] = true
                });
                return;
            }
            // Because || short-circuits, the flag is claimed (0 to 1) only when no task is
            // running, and once claimed it must be released by BeginScreenTask.
            if (_taskRunner.HasRunningTask || Interlocked.CompareExchange(ref _screenSelecting, 1, 0) != 0)
            {
                RevealHostWindow();
                PostToJs(new JObject { ["type"] = "task.error", ["taskId"] = taskId, ["message"] = "已有识别任务正在运行，请先停止" });
                return;
            }

            // BeginScreenTask shows windows, so it has to run on the UI thread.
            if (_webView.Dispatcher.CheckAccess())
                BeginScreenTask(taskId, intervalMs);
            else
                _webView.Dispatcher.BeginInvoke(new Action(() => BeginScreenTask(taskId, intervalMs)));
        }

        /// <summary>
        /// async void, run on the UI thread. It hides the host window, waits 160 ms, shows the
        /// modal region selector, then starts the runner with the chosen region, the interval, two
        /// false flags and the auto-stop minutes from the settings. The window is revealed 260 ms
        /// later even if it was not hidden before; from then on the region blocker reports any
        /// overlap.
        /// </summary>
        private async void BeginScreenTask(string taskId, int intervalMs)
        {
            Window wnd = HostWindow();
            bool hidden = false;
            try
            {
                // 隐藏窗口，便于框选屏幕区域
                if (wnd != null && wnd.IsVisible)
                {
                    wnd.Hide();
                    hidden = true;
                    await Task.Delay(160);
                }

                AppSettings settings = SettingsStore.Load();
                RegionSelector selector = new RegionSelector();
                bool? selected = selector.ShowDialog();
                Rectangle region = selector.SelectedRegion;
                // A cancelled selector or an empty rectangle ends the attempt; the window comes
                // back only if this method hid it.
                if (selected != true || region.IsEmpty)
                {
                    if (hidden)
                        RevealHostWindow();
                    PostToJs(new JObject { ["type"] = "task.error", ["taskId"] = taskId, ["message"] = "未选择识别区域" });
                    return;
                }

                PostToJs(new JObject { ["type"] = "task.started", ["taskId"] = taskId, ["mode"] = "screen" });
                _taskRunner.StartScreenTask(taskId, region, intervalMs, false, false, settings.ScreenAutoStopMin);
                // 给后台第一帧截图/OCR 一点启动时间
                await Task.Delay(260);
                RevealHostWindow();
            }
            catch (Exception ex)
            {
                if (hidden)
                    RevealHostWindow();
                PostToJs(new JObject { ["type"] = "task.error", ["taskId"] = taskId, ["message"] = "启动屏幕识别失败：" + ex.Message });
            }
            finally
            {
                // Released on every path, including the early return and the exception path, so a
                // new selection is possible afterwards.
                Interlocked.Exchange(ref _screenSelecting, 0);
            }
        }

        private void HandleTaskStop(JObject msg)
        {
            string taskId = msg.Value<string>("taskId") ?? "";
            // A stop without a task id is ignored.
            if (string.IsNullOrEmpty(taskId)) return;
            _taskRunner.StopTask(taskId);
        }

        private void HandleVideoRegion(JObject msg)
        {
            string taskId = msg.Value<string>("taskId") ?? "";
            if (string.IsNullOrEmpty(taskId)) return;
            // When membership fails, the task is also stopped, so a file task cannot go on without
            // a region.
            if (!IsMemberActive(out string authMsg))
            {
                PostToJs(new JObject
                {
                    ["type"] = "task.error",
                    ["taskId"] = taskId,
                    ["message"] = authMsg,
                    ["needAuth"] = true
                });
                _taskRunner.StopTask(taskId);
                return;
            }
            // Values are fractions of the frame. Missing values give the full frame (0, 0, 1, 1),
            // and the clamps keep x and y in [0, 1] and w, h at least 0.01 and within 1 - x and 1
            // - y; for example, x 0.9 with w 0.5 gives w 0.1.
            float x = msg.Value<float?>("x") ?? 0f;
            float y = msg.Value<float?>("y") ?? 0f;
            float w = msg.Value<float?>("w") ?? 1f;
            float h = msg.Value<float?>("h") ?? 1f;
            x = Math.Max(0f, Math.Min(1f, x));
            y = Math.Max(0f, Math.Min(1f, y));
            w = Math.Max(0.01f, Math.Min(1f - x, w));
            h = Math.Max(0.01f, Math.Min(1f - y, h));
            _taskRunner.SetVideoRegion(taskId, x, y, w, h);
        }

        private void HandleResample(JObject msg)
        {
            string taskId = msg.Value<string>("taskId") ?? "";
            // A resample request without a task id is ignored.
            if (string.IsNullOrEmpty(taskId)) return;
            _taskRunner.ResampleFrames(taskId);
        }

        /// <summary>
        /// Any format other than "srt" is treated as txt. Membership is checked before content, so
        /// a non-member gets needAuth even when the text is empty. The text is written exactly as
        /// the page supplied it.
        /// </summary>
        private void HandleTaskExport(JObject msg)
        {
            string taskId = msg.Value<string>("taskId") ?? "";
            string text = msg.Value<string>("text") ?? "";
            string fileName = msg.Value<string>("fileName") ?? "";
            string format = (msg.Value<string>("format") ?? "txt").ToLowerInvariant();
            string label = (msg.Value<string>("label") ?? "").Trim();
            bool isSrt = format == "srt";

            if (!IsMemberActive(out string authMsg))
            {
                PostToJs(new JObject
                {
                    ["type"] = "task.exported",
                    ["taskId"] = taskId,
                    ["ok"] = false,
                    ["needAuth"] = true,
                    ["message"] = authMsg
                });
                return;
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                PostToJs(new JObject { ["type"] = "task.exported", ["taskId"] = taskId, ["ok"] = false, ["message"] = "没有可导出的内容" });
                return;
            }

            try
            {
                string suffix = isSrt ? "_字幕" : "_识别结果";
                string cat = isSrt ? "字幕" : (string.IsNullOrEmpty(label) ? "识别结果" : label);
                // With no fileName, the name is the category plus a timestamp; otherwise it is the
                // source's base name plus a suffix, so "clip.mp4" exported as SRT becomes
                // "clip_字幕".
                string baseName = string.IsNullOrWhiteSpace(fileName)
                    ? $"{cat}_{DateTime.Now:yyyyMMdd_HHmmss}"
                    : Path.GetFileNameWithoutExtension(fileName) + suffix;
                // Characters that are invalid in file names, which a label could contain, are
                // replaced with '_'.
                foreach (char c in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(c, '_');

                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = isSrt ? "导出字幕文件" : "导出识别结果",
                    FileName = baseName,
                    Filter = isSrt ? "SRT 字幕|*.srt" : "文本文件|*.txt",
                    DefaultExt = isSrt ? "srt" : "txt"
                };
                // A cancelled dialog is reported as cancelled, not as an error.
                if (dlg.ShowDialog() != true)
                {
                    PostToJs(new JObject { ["type"] = "task.exported", ["taskId"] = taskId, ["ok"] = false, ["cancelled"] = true });
                    return;
                }
                // 带 BOM，兼容 Windows 记事本/播放器
                File.WriteAllText(dlg.FileName, text, new System.Text.UTF8Encoding(true));
                PostToJs(new JObject { ["type"] = "task.exported", ["taskId"] = taskId, ["ok"] = true, ["path"] = dlg.FileName });
            }
            catch (Exception ex)
            {
                // Dialog and write failures reach the page as the exception message.
                PostToJs(new JObject { ["type"] = "task.exported", ["taskId"] = taskId, ["ok"] = false, ["message"] = ex.Message });
            }
        }

        private void ToggleMaximize()
        {
            Window win = Window.GetWindow(_webView);
            if (win == null) return;
            // Switches between Maximized and Normal; a minimized window becomes Maximized.
            win.WindowState = win.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void StartDrag()
        {
            Window win = Window.GetWindow(_webView);
            if (win == null) return;
            // 只允许正常窗口拖动
            if (win.WindowState == WindowState.Maximized) return;
            try
            {
                // ReleaseCapture must run before the caption message so that the system move gets
                // the mouse; any interop failure is swallowed.
                IntPtr handle = new WindowInteropHelper(win).Handle;
                ReleaseCapture();
                SendMessage(handle, WM_NCLBUTTONDOWN, HTCAPTION, IntPtr.Zero);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Closing is queued and runs the window's normal close path; if there is no window the
        /// application is shut down, and if closing throws, shutdown is tried and
        /// Environment.Exit(0) is the last resort.
        /// </summary>
        private void CloseWindow()
        {
            // 异步关闭窗口，关闭失败时退出应用
            _webView.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    Window win = Window.GetWindow(_webView);
                    if (win != null)
                        win.Close();
                    else
                        Application.Current?.Shutdown();
                }
                catch
                {
                    try { Application.Current?.Shutdown(); }
                    catch { Environment.Exit(0); }
                }
            });
        }

        /// <summary>
        /// Public so the host can report maximize changes that it observes itself.
        /// </summary>
        public void NotifyWindowState(bool maximized) =>
            PostToJs(new JObject { ["type"] = "window.state", ["maximized"] = maximized });

        /// <summary>
        /// Serializes the payload to compact JSON. A null CoreWebView2 (not yet created) means the
        /// message is dropped, and a failed post is swallowed, so callers never see posting errors.
        /// Calls from other threads are queued on the dispatcher.
        /// </summary>
        private void PostToJs(JObject payload)
        {
            Action send = () =>
            {
                try
                {
                    _webView.CoreWebView2?.PostWebMessageAsJson(payload.ToString(Formatting.None));
                }
                catch (Exception) { }
            };
            if (_webView.Dispatcher.CheckAccess())
                send();
            else
                _webView.Dispatcher.BeginInvoke(send);
        }
    }
}
