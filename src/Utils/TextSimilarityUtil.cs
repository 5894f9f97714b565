using System;

namespace NorlaTro.Utils
{
    /// <summary>文本相似度：按编辑距离计算两段文字的相似百分比</summary>
    public static class TextSimilarityUtil
    {
        /// <summary>相似度达到 thresholdPercent（0-100）时视为重复；任一方为空时不算重复</summary>
        public static bool ShouldDeduplicate(string a, string b, int thresholdPercent)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                return false;
            if (a == b)
                return true;
            int distance = EditDistance(a, b);
            double similarity = 1d - (double)distance / Math.Max(a.Length, b.Length);
            return similarity * 100d >= thresholdPercent;
        }

        private static int EditDistance(string a, string b)
        {
            int[] previous = new int[b.Length + 1];
            int[] current = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++)
                previous[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                }
                (previous, current) = (current, previous);
            }
            return previous[b.Length];
        }
    }
}
