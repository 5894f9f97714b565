using System;
using System.IO;
using Newtonsoft.Json;

namespace NorlaTro.Services
{
    /// <summary>设置存放在用户本地应用数据目录下的 NorlaTro/settings.json</summary>
    public static class SettingsStore
    {
        private static readonly object _lock = new object();

        internal static string DataDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorlaTro");

        private static string FilePath => Path.Combine(DataDirectory, "settings.json");

        /// <summary>读取设置；文件不存在或损坏时给默认值</summary>
        public static AppSettings Load()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(FilePath))
                        return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
                }
                catch (Exception)
                {
                }
                return new AppSettings();
            }
        }

        public static void Save(AppSettings settings)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(DataDirectory);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
            }
        }
    }
}
