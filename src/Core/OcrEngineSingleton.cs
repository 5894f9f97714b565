using System;
using PaddleOCRSharp;

namespace NorlaTro.Core
{
    /// <summary>进程内唯一的 OCR 引擎：首次使用时加载模型，加载失败时记下原因供提示</summary>
    public class OcrEngineSingleton
    {
        private static readonly Lazy<OcrEngineSingleton> _instance = new Lazy<OcrEngineSingleton>(() => new OcrEngineSingleton());
        private static string _lastError;
        private readonly object _lock = new object();
        private PaddleOCREngine _engine;
        private bool _tried;

        public static OcrEngineSingleton Instance => _instance.Value;

        /// <summary>识别引擎；模型加载失败时为 null</summary>
        public PaddleOCREngine Engine
        {
            get
            {
                lock (_lock)
                {
                    if (!_tried)
                        Load();
                    return _engine;
                }
            }
        }

        public void Reinitialize()
        {
            lock (_lock)
            {
                Load();
            }
        }

        private void Load()
        {
            _tried = true;
            try
            {
                _engine = new PaddleOCREngine();
                _lastError = null;
            }
            catch (Exception ex)
            {
                _engine = null;
                _lastError = ex.Message;
                OcrDiagnostics.Log("OCR 引擎加载失败: " + ex);
            }
        }

        public static string BuildUserFacingFailureMessage()
        {
            string reason = string.IsNullOrEmpty(_lastError) ? "" : "\n原因：" + _lastError;
            return "识别组件加载失败，请确认程序目录下的 models 文件夹完整后重启软件。" + reason;
        }
    }
}
