using NorlaTro.Utils;

namespace NorlaTro.Core
{
    /// <summary>
    /// 视频逐帧去重：同一条字幕会横跨多帧，与上一条相似（85%）且 2 秒内还见过它就算重复；
    /// 隔开超过 2 秒再出现的相同字幕算新的一条。
    /// </summary>
    public class FrameDeduper
    {
        private const int SimilarPercent = 85;
        private const double MaxGapSeconds = 2.0;
        private string _lastText;
        private double _lastSeen = double.NegativeInfinity;

        public bool IsDuplicate(string text, double time)
        {
            bool duplicate = TextSimilarityUtil.ShouldDeduplicate(_lastText, text, SimilarPercent)
                && time - _lastSeen <= MaxGapSeconds;
            if (!duplicate)
                _lastText = text;
            _lastSeen = time;
            return duplicate;
        }
    }
}
