/*
 * Shows a startup splash window that colours its parts from a light or dark palette and displays
 * the application icon from static/icon.ico under the base directory when that file exists.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorlaTro;

public partial class StartupSplash : Window
{
    public StartupSplash(bool light)
    {
        InitializeComponent();

        root.Background = Brush(light ? 0xF5F6F8 : 0x12121A);
        title.Foreground = Brush(light ? 0x1F232B : 0xE6E6EF);
        hint.Foreground = Brush(light ? 0x8A8F9A : 0x8A8AA0);
        bar.Background = Brush(light ? 0xE2E5EA : 0x2A2A38);

        try
        {
            string logoPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "static", "icon.ico");
            // A missing icon simply leaves the logo empty.
            if (File.Exists(logoPath))
                logo.Source = new BitmapImage(new Uri(logoPath));
        }
        catch (Exception) { /* logo 加载失败不影响启动画面 */ }
    }

    /// <summary>
    /// Unpacks a 0xRRGGBB integer, where shifting by 16 and casting to byte keeps red, shifting by
    /// 8 keeps green, and the low byte is blue.
    /// </summary>
    private static SolidColorBrush Brush(int rgb) =>
        new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
}
