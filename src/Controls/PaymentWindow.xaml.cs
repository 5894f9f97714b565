/*
 * Shows a pay-per-use order with its operation name, its price and a QR code built locally from
 * the payment URL, then polls the order status on a UI-thread timer. Each tick first compares the
 * elapsed time with the configured timeout, then asks PaymentManager for the status: "paid" sets
 * IsPaid and closes the window after a short pause, "expired" stops polling, and any other answer
 * keeps it going. The _isClosed flag, set by every close path and by OnClosed, stops a tick that
 * resumes after an await from touching a closed window. Callers read IsPaid once the window has
 * closed.
 */
using NorlaTro.Utils;
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QRCoder;

namespace NorlaTro.Controls
{
    public partial class PaymentWindow : Window
    {
        private readonly string _orderId;
        private readonly DispatcherTimer _pollTimer;
        private readonly DateTime _startTime;
        /// <summary>
        /// Checked at the start of each tick and again after each await, so results that arrive
        /// after closing are dropped.
        /// </summary>
        private bool _isClosed;

        /// <summary>
        /// Becomes true only when the status check reports "paid"; the cancel and membership paths
        /// leave it false.
        /// </summary>
        public bool IsPaid { get; private set; }

        public PaymentWindow(string orderId, string qrCodeUrl, string operationName, decimal price)
        {
            InitializeComponent();
            _orderId = orderId;
            // The timeout is measured from construction, not from the first tick.
            _startTime = DateTime.Now;
            IsPaid = false;

            txtOperationName.Text = operationName;
            // F2 keeps two decimals, so a price of 9.9 shows as ¥9.90.
            txtPrice.Text = $"¥{price:F2}";

            // Generate QR code locally (no external service needed)
            LoadQrCode(qrCodeUrl);

            // Start polling
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(PaymentConfig.PollIntervalMs) };
            // DispatcherTimer raises Tick on the UI thread, so the handler can update the text
            // blocks directly.
            _pollTimer.Tick += PollTimer_Tick;
            _pollTimer.Start();
        }

        private void LoadQrCode(string qrCodeUrl)
        {
            try
            {
                // With an empty URL nothing is drawn and the loading text stays visible.
                if (!string.IsNullOrEmpty(qrCodeUrl))
                {
                    using var generator = new QRCodeGenerator();
                    using var data = generator.CreateQrCode(qrCodeUrl, QRCodeGenerator.ECCLevel.M);
                    using var png = new PngByteQRCode(data);
                    // Draws each QR module as 8 pixels.
                    byte[] pngBytes = png.GetGraphic(8, true);

                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.StreamSource = new MemoryStream(pngBytes);
                    // OnLoad reads the whole stream at EndInit, so the bitmap no longer needs the
                    // MemoryStream, and Freeze then makes it read-only.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();

                    imgQrCode.Source = bitmap;
                    txtQrLoading.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception)
            {
                // The image stays empty; only the overlay text changes.
                txtQrLoading.Text = "二维码加载失败，请重试";
            }
        }

        private async void PollTimer_Tick(object? sender, EventArgs e)
        {
            if (_isClosed) return;

            // Check timeout
            if ((DateTime.Now - _startTime).TotalSeconds >= PaymentConfig.PollTimeoutSeconds)
            {
                _pollTimer.Stop();
                txtPaymentStatus.Text = "支付已超时，请重新操作。如有问题请联系客服";
                txtPaymentStatus.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#FF4D4F"));
                return;
            }

            try
            {
                var status = await PaymentManager.CheckPaymentStatusAsync(_orderId);

                // The window may have closed while the status request was pending.
                if (_isClosed) return;

                switch (status)
                {
                    case "paid":
                        _pollTimer.Stop();
                        IsPaid = true;
                        txtPaymentStatus.Text = "支付成功！";
                        txtPaymentStatus.Foreground = new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString("#52C41A"));
                        // Auto-close after brief success indication
                        await System.Threading.Tasks.Task.Delay(500);
                        // If the user closed the window during the delay, IsPaid stays true but
                        // Close is not called a second time.
                        if (_isClosed) return;
                        _isClosed = true;
                        Close();
                        break;

                    case "expired":
                        _pollTimer.Stop();
                        txtPaymentStatus.Text = "订单已过期，请重新操作。如有问题请联系客服";
                        txtPaymentStatus.Foreground = new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString("#FF4D4F"));
                        break;

                    // "pending" - continue polling
                }
            }
            catch (Exception)
            {
                // Ignore errors and keep polling
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            _pollTimer.Stop();
            _isClosed = true;
            IsPaid = false;
            Close();
        }

        private void MemberLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Switches the global app mode before closing, so the caller sees Standard mode
                // with IsPaid false.
                App.AppMode = AppMode.Standard;
                _isClosed = true;
                IsPaid = false;
                _pollTimer.Stop();
                Close();
            }
            catch (Exception) { }
        }

        protected override void OnClosed(EventArgs e)
        {
            _isClosed = true;
            // Also covers closing from the title bar, which skips both button handlers.
            _pollTimer?.Stop();
            base.OnClosed(e);
        }
    }
}
