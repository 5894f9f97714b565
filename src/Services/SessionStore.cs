using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace NorlaTro.Services
{
    /// <summary>识别历史存放在 NorlaTro/sessions.json，重启后仍在</summary>
    public static class SessionStore
    {
        private static readonly object _lock = new object();

        private static string FilePath => Path.Combine(SettingsStore.DataDirectory, "sessions.json");

        public static List<Session> LoadAll()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(FilePath))
                        return JsonConvert.DeserializeObject<List<Session>>(File.ReadAllText(FilePath)) ?? new List<Session>();
                }
                catch (Exception)
                {
                }
                return new List<Session>();
            }
        }

        public static Session GetById(string id) => LoadAll().FirstOrDefault(s => s.Id == id);

        /// <summary>同 Id 的记录被替换，否则新增</summary>
        public static void Save(Session session)
        {
            lock (_lock)
            {
                List<Session> all = LoadAll();
                all.RemoveAll(s => s.Id == session.Id);
                all.Add(session);
                Write(all);
            }
        }

        public static void Delete(string id) => DeleteMany(new List<string> { id });

        public static void DeleteMany(List<string> ids)
        {
            if (ids == null || ids.Count == 0) return;
            lock (_lock)
            {
                List<Session> all = LoadAll();
                if (all.RemoveAll(s => ids.Contains(s.Id)) > 0)
                    Write(all);
            }
        }

        /// <summary>标题或文字包含关键词（不分大小写）的记录，新的在前，最多 limit 条</summary>
        public static List<Session> Search(string query, int limit)
        {
            if (string.IsNullOrWhiteSpace(query)) return new List<Session>();
            query = query.Trim();
            return LoadAll()
                .Where(s => (s.Title ?? "").Contains(query, StringComparison.OrdinalIgnoreCase)
                    || (s.Text ?? "").Contains(query, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => s.UpdatedAt)
                .Take(limit)
                .ToList();
        }

        private static void Write(List<Session> all)
        {
            Directory.CreateDirectory(SettingsStore.DataDirectory);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(all));
        }
    }
}
