using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace NorlaTro.Core
{
    /// <summary>截取屏幕区域（设备像素）为 PNG 字节</summary>
    public static class ScreenCapture
    {
        public static byte[] CaptureBytes(Rectangle region)
        {
            using var bitmap = new Bitmap(region.Width, region.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.CopyFromScreen(region.Left, region.Top, 0, 0, region.Size);
            }
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }
    }
}
