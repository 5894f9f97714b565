using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using NorlaTro.Services;

namespace NorlaTro.Utils
{
    /// <summary>更新服务器返回的版本信息</summary>
    public class VersionInfo
    {
        public string Latest { get; set; }
        public string Changelog { get; set; }
        public string Download { get; set; }
    }

    /// <summary>向更新服务器（设置 UpdateUrl）查询最新版本，与本程序版本比较</summary>
    public static class UpdateChecker
    {
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public static string GetCurrentVersion() =>
            (typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

        /// <summary>
        /// 有比当前新的版本时返回它，否则返回 null；不是 force 时，用户跳过的版本也返回 null。
        /// 网络或格式错误时抛出。
        /// </summary>
        public static async Task<VersionInfo> CheckForUpdateAsync(bool force)
        {
            AppSettings settings = SettingsStore.Load();
            string json = await _http.GetStringAsync(settings.UpdateUrl);
            VersionInfo info = JsonSerializer.Deserialize<VersionInfo>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (info == null || !Version.TryParse(info.Latest, out Version latest))
                throw new FormatException("版本信息格式不正确");
            if (latest <= Version.Parse(GetCurrentVersion()))
                return null;
            if (!force && info.Latest == settings.SkippedVersion)
                return null;
            return info;
        }

        public static void SkipVersion(string version)
        {
            AppSettings settings = SettingsStore.Load();
            settings.SkippedVersion = version ?? "";
            SettingsStore.Save(settings);
        }

        public static void OpenDownloadUrl(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        public static Task OpenDownloadUrlAsync(string url) => Task.Run(() =>
        {
            try
            {
                OpenDownloadUrl(url);
            }
            catch (Exception)
            {
            }
        });
    }
}
