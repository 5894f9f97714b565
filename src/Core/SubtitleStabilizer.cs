using NorlaTro.Utils;

namespace NorlaTro.Core
{
    /// <summary>
    /// 屏幕字幕稳定化：同一行字连续两帧一致（相似度 85%）才提交，避免字幕滚动/渐显时的半截文字；
    /// 已提交过的相同字幕不再重复提交，时间戳取这行字第一次出现的时刻。
    /// </summary>
    public class SubtitleStabilizer
    {
        private const int SimilarPercent = 85;
        private string _candidate;
        private double _candidateTime;
        private int _seenCount;
        private string _lastCommitted;

        public bool TryCommit(string text, double time, out string committed, out double startTime)
        {
            committed = null;
            startTime = 0;
            text = (text ?? "").Trim();
            if (text.Length == 0)
            {
                _candidate = null;
                _seenCount = 0;
                return false;
            }
            if (_candidate != null && TextSimilarityUtil.ShouldDeduplicate(_candidate, text, SimilarPercent))
            {
                _seenCount++;
                _candidate = text;
            }
            else
            {
                _candidate = text;
                _candidateTime = time;
                _seenCount = 1;
            }
            if (_seenCount != 2 || TextSimilarityUtil.ShouldDeduplicate(_lastCommitted, text, SimilarPercent))
                return false;
            _lastCommitted = text;
            committed = text;
            startTime = _candidateTime;
            return true;
        }

        /// <summary>结束时交出只出现过一帧、还没提交的最后一行</summary>
        public bool TryFlush(out string committed, out double startTime)
        {
            committed = null;
            startTime = 0;
            if (_candidate == null || _seenCount >= 2 || TextSimilarityUtil.ShouldDeduplicate(_lastCommitted, _candidate, SimilarPercent))
                return false;
            committed = _candidate;
            startTime = _candidateTime;
            _lastCommitted = _candidate;
            _candidate = null;
            _seenCount = 0;
            return true;
        }
    }
}
