using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rectangle = System.Drawing.Rectangle;
using Shape = System.Windows.Shapes.Rectangle;

namespace NorlaTro
{
    /// <summary>
    /// 铺满整个虚拟屏幕的半透明框选层：按住左键拖出识别区域，松开即确定，Esc 取消。
    /// SelectedRegion 为屏幕设备像素坐标。
    /// </summary>
    public class RegionSelector : Window
    {
        private readonly Canvas _canvas = new Canvas { Background = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0)) };
        private readonly Shape _frame = new Shape { Stroke = Brushes.DeepSkyBlue, StrokeThickness = 2, Visibility = Visibility.Collapsed };
        private Point _start;
        private bool _dragging;

        public Rectangle SelectedRegion { get; private set; }

        public RegionSelector()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            Cursor = Cursors.Cross;
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;
            _canvas.Children.Add(_frame);
            Content = _canvas;
            MouseLeftButtonDown += (_, e) =>
            {
                _start = e.GetPosition(_canvas);
                _dragging = true;
                _canvas.CaptureMouse();
                UpdateFrame(_start);
                _frame.Visibility = Visibility.Visible;
            };
            MouseMove += (_, e) =>
            {
                if (_dragging) UpdateFrame(e.GetPosition(_canvas));
            };
            MouseLeftButtonUp += (_, e) =>
            {
                if (!_dragging) return;
                _dragging = false;
                _canvas.ReleaseMouseCapture();
                Finish(e.GetPosition(_canvas));
            };
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) DialogResult = false;
            };
        }

        private void UpdateFrame(Point end)
        {
            Canvas.SetLeft(_frame, Math.Min(_start.X, end.X));
            Canvas.SetTop(_frame, Math.Min(_start.Y, end.Y));
            _frame.Width = Math.Abs(end.X - _start.X);
            _frame.Height = Math.Abs(end.Y - _start.Y);
        }

        private void Finish(Point end)
        {
            // 窗口坐标 → 屏幕设备像素（按显示缩放换算）
            Point a = PointToScreen(new Point(Math.Min(_start.X, end.X), Math.Min(_start.Y, end.Y)));
            Point b = PointToScreen(new Point(Math.Max(_start.X, end.X), Math.Max(_start.Y, end.Y)));
            var region = Rectangle.FromLTRB((int)Math.Round(a.X), (int)Math.Round(a.Y), (int)Math.Round(b.X), (int)Math.Round(b.Y));
            if (region.Width < 2 || region.Height < 2)
            {
                _frame.Visibility = Visibility.Collapsed;
                return;
            }
            SelectedRegion = region;
            DialogResult = true;
        }
    }
}
