using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorlaTro.Utils
{
    /// <summary>
    /// 登录信息以当前 Windows 用户的 DPAPI 加密存放在 static/userinfo_current.bin，
    /// 并按账号另存 static/userinfo_{openid}.bin（与个人中心、框选识别窗口读写的是同一文件）。
    /// </summary>
    public static class LoginDataStore
    {
        private static string StaticDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "static");
        private static string CurrentPath => Path.Combine(StaticDirectory, "userinfo_current.bin");

        /// <summary>当前登录信息；未登录或文件无法解密时为 null</summary>
        public static LoginData GetLoginData()
        {
            try
            {
                if (!File.Exists(CurrentPath)) return null;
                byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(CurrentPath), null, DataProtectionScope.CurrentUser);
                LoginData login = JsonSerializer.Deserialize<LoginData>(Encoding.UTF8.GetString(data));
                return login != null && login.islogin ? login : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool Save(LoginData data)
        {
            try
            {
                byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data)), null, DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(StaticDirectory);
                File.WriteAllBytes(CurrentPath, encrypted);
                if (!string.IsNullOrEmpty(data.Openid))
                    File.WriteAllBytes(Path.Combine(StaticDirectory, "userinfo_" + data.Openid + ".bin"), encrypted);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>退出登录：删除当前登录文件，按账号保存的信息保留</summary>
        public static void Logout()
        {
            try
            {
                if (File.Exists(CurrentPath))
                    File.Delete(CurrentPath);
            }
            catch (Exception)
            {
            }
        }
    }
}
