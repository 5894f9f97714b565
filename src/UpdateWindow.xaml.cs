/*
 * Shows one available update described by a VersionInfo. The constructor fills the title, the
 * current version and the changelog, and the three buttons either open the download site, close
 * the window, or record the version as skipped through UpdateChecker.
 */
using System.Windows;
using System.Windows.Media;
using NorlaTro.Utils;

namespace NorlaTro
{
    /// <summary>
    /// 更新提示窗口
    /// </summary>
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Kept only so the skip button can pass its Latest version to UpdateChecker.SkipVersion.
        /// </summary>
        private readonly VersionInfo _versionInfo;

        public UpdateWindow(VersionInfo versionInfo)
        {
            InitializeComponent();
            _versionInfo = versionInfo;

            // 设置标题和副标题
            txtTitle.Text = $"发现新版本 v{versionInfo.Latest}";
            txtSubtitle.Text = $"当前版本: v{UpdateChecker.GetCurrentVersion()}";

            // 更新内容(换行编码\n)
            txtChangelog.Text = string.IsNullOrEmpty(versionInfo.Changelog) ? "暂无更新说明" : versionInfo.Changelog.Replace("\\n", "\n");
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            UpdateChecker.OpenDownloadUrl("https://www.ocr-site.example");
            // 更新按钮状态
            btnUpdate.Content = "已打开官网";
            // The update button is disabled so repeated clicks cannot open the site again. The
            // window stays open so the download hint shown below can be read, and the later button
            // now only closes it.
            btnUpdate.IsEnabled = false;
            btnUpdate.Background = new SolidColorBrush(Color.FromRgb(82, 196, 26));

            // 将"以后再说"改为"关闭"
            btnLater.Content = "关闭";

            // 显示下载提示
            txtDownloadHint.Visibility = Visibility.Visible;
        }

        private void btnLater_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnSkip_Click(object sender, RoutedEventArgs e)
        {
            // The skip is recorded before Close, while the stored version info is still at hand.
            UpdateChecker.SkipVersion(_versionInfo.Latest);
            Close();
        }
    }
}
