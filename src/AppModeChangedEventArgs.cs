/*
 * Carries the previous and the new AppMode for a mode-change event; both values are set once in
 * the constructor and are read-only afterwards.
 */
using System;

namespace NorlaTro
{
    /// <summary>
    /// 应用模式变更事件参数
    /// </summary>
    public class AppModeChangedEventArgs : EventArgs
    {
        /// <summary>
        /// 旧模式
        /// </summary>
        public AppMode OldMode { get; }

        /// <summary>
        /// 新模式
        /// </summary>
        public AppMode NewMode { get; }

        public AppModeChangedEventArgs(AppMode oldMode, AppMode newMode)
        {
            OldMode = oldMode;
            NewMode = newMode;
        }
    }
}
