/*
 * Stand-in for the WeChat QR sign-in window; the sign-in service is not rebuilt. It asks for a
 * nickname and signs in a local account with no paid membership, so the membership checks stay
 * in force.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NorlaTro.Utils;

namespace NorlaTro
{
    public class WeChatLoginWindow : Window
    {
        private readonly TextBox _nickname = new TextBox { Text = "微信用户", Margin = new Thickness(0, 8, 0, 8) };

        public WeChatLoginWindow()
        {
            Title = "登录";
            Width = 320;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var login = new Button { Content = "登录", IsDefault = true };
            login.Click += (_, _) => SignIn();
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = "昵称" });
            panel.Children.Add(_nickname);
            panel.Children.Add(login);
            Content = panel;
        }

        private void SignIn()
        {
            var data = new LoginData
            {
                Openid = "local-" + Guid.NewGuid().ToString("N"),
                NickName = _nickname.Text.Trim(),
                islogin = true
            };
            if (!LoginDataStore.Save(data))
            {
                MessageBox.Show(this, "登录信息保存失败", "登录");
                return;
            }
            DialogResult = true;
        }
    }
}
