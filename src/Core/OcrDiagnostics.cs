using System;
using System.Diagnostics;

namespace NorlaTro.Core
{
    /// <summary>识别过程的诊断输出（调试器输出窗口）</summary>
    public static class OcrDiagnostics
    {
        public static void Log(string message) =>
            Debug.WriteLine($"[OCR {DateTime.Now:HH:mm:ss.fff}] {message}");
    }
}
