using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NorlaTro.Services;
using NorlaTro.Utils;
using Xunit;

namespace NorlaTro.Tests
{
    /// <summary>Settings, history and update check share the user's app data, here a temp folder.</summary>
    public class StoreTests : IDisposable
    {
        private readonly string _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public StoreTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestMedia.TempDir("appdata"));
        }

        public void Dispose() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);

        private static Session NewSession(string id, string title, long at, string text) =>
            new Session { Id = id, Title = title, UpdatedAt = at, Text = text };

        [Fact]
        public void Sessions_SaveOpenSearchDelete()
        {
            SessionStore.Save(NewSession("a", "第一集", 100, "Hello there"));
            SessionStore.Save(NewSession("b", "第二集", 200, "see you"));
            SessionStore.Save(NewSession("c", "HELLO 合集", 300, ""));
            SessionStore.Save(NewSession("a", "第一集", 400, "Hello again"));

            Assert.Equal(3, SessionStore.LoadAll().Count);
            Assert.Equal("Hello again", SessionStore.GetById("a").Text);
            Assert.Equal(new[] { "a", "c" }, SessionStore.Search("hello", 50).Select(s => s.Id));
            Assert.Equal(new[] { "a" }, SessionStore.Search("hello", 1).Select(s => s.Id));
            Assert.Empty(SessionStore.Search("  ", 50));

            SessionStore.Delete("b");
            SessionStore.DeleteMany(new List<string> { "a", "missing" });
            Assert.Equal(new[] { "c" }, SessionStore.LoadAll().Select(s => s.Id));
            SessionStore.DeleteMany(null);
        }

        [Fact]
        public void Settings_RoundTripAndFallBackToDefaults()
        {
            Assert.Equal(0.5, SettingsStore.Load().FrameInterval);
            SettingsStore.Save(new AppSettings { FrameInterval = 1.5, ScreenIntervalMs = 800, ScreenAutoStopMin = 10, Theme = "dark" });
            AppSettings loaded = SettingsStore.Load();
            Assert.Equal((1.5, 800, 10, "dark"), (loaded.FrameInterval, loaded.ScreenIntervalMs, loaded.ScreenAutoStopMin, loaded.Theme));

            string file = Directory.GetFiles(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "settings.json", SearchOption.AllDirectories).Single();
            File.WriteAllText(file, "{ broken");
            Assert.Equal("system", SettingsStore.Load().Theme);
        }

        [Fact]
        public void LoginData_MembershipComesFromTheStoredStrings()
        {
            var stored = JsonSerializer.Deserialize<LoginData>(
                "{\"openid\":\"o1\",\"memberType\":\"Year\",\"enddate\":\"2030-01-02\",\"memberExpireTime\":\"\",\"islogin\":true}");
            Assert.Equal((MemberType.Year, new DateTime(2030, 1, 2)), (stored.MemberType, stored.MemberExpireTime));
            Assert.Equal(DateTime.MinValue, new LoginData().MemberExpireTime);

            stored.MemberExpireTime = new DateTime(2031, 5, 6, 7, 8, 9);
            stored.MemberType = MemberType.Month;
            string json = JsonSerializer.Serialize(stored);
            Assert.Contains("\"memberExpireTime\":\"2031-05-06 07:08:09\"", json);
            Assert.Equal(MemberType.Month, JsonSerializer.Deserialize<LoginData>(json).MemberType);
            Assert.Equal("年会员", LoginData.GetMemberTypeName(MemberType.Year));
        }

        [Fact]
        public async Task UpdateCheck_ComparesVersionsAndHonoursSkip()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string body = "";
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using TcpClient client = await listener.AcceptTcpClientAsync();
                    using NetworkStream stream = client.GetStream();
                    await stream.ReadAsync(new byte[4096]);
                    byte[] content = Encoding.UTF8.GetBytes(body);
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n"));
                    await stream.WriteAsync(content);
                }
            });
            SettingsStore.Save(new AppSettings { UpdateUrl = $"http://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/version.json" });
            try
            {
                body = "{\"latest\":\"9.1.0\",\"changelog\":\"修复\",\"download\":\"https://example.invalid/d\"}";
                VersionInfo info = await UpdateChecker.CheckForUpdateAsync(false);
                Assert.Equal(("9.1.0", "修复"), (info.Latest, info.Changelog));

                UpdateChecker.SkipVersion("9.1.0");
                Assert.Null(await UpdateChecker.CheckForUpdateAsync(false));
                Assert.NotNull(await UpdateChecker.CheckForUpdateAsync(true));

                body = "{\"latest\":\"" + UpdateChecker.GetCurrentVersion() + "\"}";
                Assert.Null(await UpdateChecker.CheckForUpdateAsync(true));

                body = "not json";
                await Assert.ThrowsAnyAsync<Exception>(() => UpdateChecker.CheckForUpdateAsync(true));
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
