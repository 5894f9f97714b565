/*
 * Shows a contact QR code read from static/service_qr.png under the program's base directory, or a
 * grey notice in its place when that file is absent. The constructor builds the XAML controls
 * first and then loads the image, because loading writes to imgQrCode and qrBorder. The custom
 * title bar drags the window, and its button closes it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorlaTro
{
    public partial class CustomerServiceWindow : Window
    {
        public CustomerServiceWindow()
        {
            InitializeComponent();
            LoadQrCode();
        }

        private void LoadQrCode()
        {
            try
            {
                // 从 static 目录加载（相对 EXE 运行目录）
                string qrPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "static", "service_qr.png");
                if (System.IO.File.Exists(qrPath))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(qrPath);
                    // OnLoad reads the whole image during EndInit, so the bitmap does not keep
                    // reading from the file after loading.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    imgQrCode.Source = bitmap;
                }
                else
                {
                    // 如果图片不存在，隐藏图片区域
                    imgQrCode.Visibility = Visibility.Collapsed;
                    // Replacing the Border's single child swaps the image out for the notice.
                    qrBorder.Child = new System.Windows.Controls.TextBlock
                    {
                        Text = "二维码图片未找到",
                        Foreground = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99)),
                        FontSize = 13,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("加载客服二维码失败: " + ex.Message);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be held down, so it is only called while the
            // button is pressed.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
