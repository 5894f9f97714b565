namespace NorlaTro.Services
{
    /// <summary>用户设置（settings.get / settings.save 与前端往返）</summary>
    public class AppSettings
    {
        /// <summary>视频抽帧间隔（秒）</summary>
        public double FrameInterval { get; set; } = 0.5;

        /// <summary>屏幕识别间隔（毫秒）</summary>
        public int ScreenIntervalMs { get; set; } = 500;

        /// <summary>屏幕识别多少分钟后自动停止，0 为不自动停止</summary>
        public int ScreenAutoStopMin { get; set; }

        /// <summary>light / dark / system</summary>
        public string Theme { get; set; } = "system";

        /// <summary>用户选择跳过的版本</summary>
        public string SkippedVersion { get; set; } = "";

        /// <summary>更新服务器上的版本信息地址</summary>
        public string UpdateUrl { get; set; } = "https://www.ocr-site.example/version.json";

        /// <summary>支付页所在站点</summary>
        public string PaymentBaseUrl { get; set; } = "https://pay.example";
    }
}
