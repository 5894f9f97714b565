using System.Linq;
using System.Text.RegularExpressions;

namespace NorlaTro.Core
{
    public static partial class OcrPostProcessor
    {
        /// <summary>极少成对出现在英文单词里的双写字母</summary>
        private static readonly Regex RareDoubleLetters = new Regex(@"(aa|hh|ii|jj|kk|qq|uu|vv|ww|xx|yy)", RegexOptions.IgnoreCase);

        /// <summary>
        /// 判断整段文字是否为胡言乱语：中文、字母、数字这类有含义的字符不到非空白字符的一半
        /// </summary>
        private static bool IsNonsenseText(string text)
        {
            string visible = Regex.Replace(text ?? "", @"\s+", "");
            if (visible.Length == 0)
                return true;
            int meaningful = visible.Count(char.IsLetterOrDigit);
            return meaningful * 2 < visible.Length;
        }

        /// <summary>
        /// 判断一串英文字母是否为无意义组合（OCR 把笔画/噪点认成的字母）。
        /// 不超过 6 个字母的全大写视为缩写（如 OK、CCTV），不算无意义。
        /// 无意义：没有元音（含 y）、同一字母连写 3 次、单词中间由小写变大写；
        /// strict 时还包括英文里极少见的双写字母（如 yy、xx）。
        /// </summary>
        private static bool IsNonsenseLetterSequence(string letters, bool strict)
        {
            if (string.IsNullOrEmpty(letters) || letters.Length < 2)
                return false;
            if (letters.Length <= 6 && letters.All(char.IsUpper))
                return false;
            string lower = letters.ToLowerInvariant();
            if (!lower.Any(c => "aeiouy".IndexOf(c) >= 0))
                return true;
            if (Regex.IsMatch(lower, @"(.)\1\1"))
                return true;
            if (Regex.IsMatch(letters, @"[a-z][A-Z]"))
                return true;
            return strict && RareDoubleLetters.IsMatch(lower);
        }
    }
}
