/*
 * Cleans one OCR text result through a fixed chain of string stages driven by Process. Control
 * characters and junk at both ends go first, and text with no CJK ideograph, Latin letter or digit
 * is rejected. Known misread phrases are then fixed, meaningless short results dropped, misread
 * and noise characters stripped from the ends, and stray Latin letters around Chinese removed.
 * Finally, paired brackets and ASCII quotes are rebalanced. Stages can empty the string, and
 * Process returns string.Empty at its checkpoints. Order matters: phrase fixes precede short-text
 * filtering, and bracket completion comes last so it counts marks after every deletion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorlaTro.Core
{
    /// <summary>
    /// OCR 输出后处理：清洗误识别字符、过滤胡言乱语、补全残缺配对符号
    /// </summary>
    public static partial class OcrPostProcessor
    {
        /// <summary>
        /// 尾随幻觉字符的合法前置字符表：key = 尾部字符，value = 允许出现在其前面的字符
        /// 尾部字符命中此表、且其前一个字符不在对应集合中时，视为幻觉字符
        /// </summary>
        private static readonly Dictionary<char, HashSet<char>> TrailingHallucinationValidPrev = new Dictionary<char, HashSet<char>>
        {
            // 「一」
            { '一', new HashSet<char>{ '第', '唯', '统', '同', '专', '万', '合', '如', '不', '划', '归', '单', '纯', '始', '终', '上', '下' } },
            // 「你」：常出现在动词/介词之后
            { '你', new HashSet<char>{ '是', '有', '和', '跟', '给', '让', '对', '向', '问', '看', '告', '带', '帮', '拉', '推', '陪', '求', '请', '叫', '爱', '想', '恨', '管', '信', '怨', '怪', '谢', '念', '随', '当' } },
            // 「蓝」：常出现在颜色修饰词之后
            { '蓝', new HashSet<char>{ '蔚', '宝', '天', '深', '浅', '淡', '藏', '翠', '碧', '靛', '海', '蓝', '科', '格', '阿' } },
        };
        /// <summary>
        /// 配对符号：按"开始符号, 结束符号"成对排列
        /// </summary>
        private const string PairMarks = "《》「」『』“”‘’（）()【】";

        /// <summary>
        /// 处理OCR文本：清洗误识别字符、过滤胡言乱语、补全残缺配对符号
        /// </summary>
        public static string Process(string text)
        {
            // Null or empty input yields string.Empty rather than null.
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // 去除不可见字符
            text = Regex.Replace(text, @"[\x00-\x1F\x7F-\x9F]", "");
            // Tabs, newlines and other C0/C1 control characters are already gone after the
            // previous replace; Trim then drops remaining edge whitespace such as spaces.
            text = text.Trim();

            // 清洗开始符号：直接移除开始符号前的所有异常字符
            // 只保留中文、英文、数字、以及合法的配对符号
            text = Regex.Replace(text, @"^[^\u4e00-\u9fff\u3400-\u4dbf\uf900-\ufaffa-zA-Z0-9《》「」『』“”‘’（）()【】@#""]+", "");

            // 清洗结尾符号：去除结尾符号后的所有异常字符
            text = Regex.Replace(text, @"[^\u4e00-\u9fff\u3400-\u4dbf\uf900-\ufaffa-zA-Z0-9《》「」『』“”‘’（）()【】。！？""]+$", "");

            // The two anchored replaces can consume everything: "…；" contains no allowed
            // character, so the leading pattern removes the whole string. The leading pattern also
            // allows @ and #, while the trailing one allows 。！？ instead, so "@你好。" survives both.
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // 如果文本中没有任何文字内容（中文字符或字母或数字），直接返回空字符串
            if (!Regex.IsMatch(text, @"[\u4e00-\u9fff\u3400-\u4dbf\uf900-\ufaffa-zA-Z0-9]"))
            {
                // Text made only of allowed marks, such as "《》" or "「」。", survives the edge
                // cleanup but has nothing to read and ends here.
                return string.Empty;
            }

            // 修正常见的误识别词组（在过滤前先修正，避免"什公"被过滤）
            text = CorrectCommonMisrecognizedPhrases(text);

            // 过滤无阅读含义的短语（纯符号、单字等）
            text = FilterShortMeaninglessText(text);
            // FilterShortMeaninglessText returns "" for a lone listed obscure character or a
            // listed two-character pair.
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // 开始符号/结束符号的误识别字符清理（「勳」等）
            text = ProcessStartEndMisrecognizedChars(text);
            // Stripping leading and trailing 勳 can leave nothing: "勳 勳" passes the short-text
            // filter as the unlisted pair "勳勳", then becomes "勳" and finally "".
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // 去除末尾的单字幻觉字符
            // 在其他尾部清洗之前先处理，确保单字幻觉被捕获
            text = StripTrailingHallucinationChar(text);
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // 处理后面跟着的噪点（如"野B"、"多B"）
            text = ProcessTrailingNoise(text);

            // 处理末尾形近字重复误识别（如"人入"）
            text = ProcessTrailingSimilarChar(text);

            // 去掉中文字符之间的空格
            text = Regex.Replace(text, @"(?<=[\u4e00-\u9fff\u3400-\u4dbf\uf900-\ufaff]) +(?=[\u4e00-\u9fff\u3400-\u4dbf\uf900-\ufaff])", "");

            // 过滤中文文本中的单个英文字母
            text = ProcessSingleEnglishInChinese(text);

            // 过滤中英文字母混排的无意义片段（如"以s"、"多s"）
            text = FilterChineseLetterMix(text);

            // 过滤中文字符附近无意义的英文单词（如"前paych"中的"paych"）
            text = FilterNonsenseEnglishInChinese(text);
            // This one check covers every stage from ProcessTrailingNoise onward, any of which can
            // shrink the text.
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // 过滤单独的无意义字母序列（如"seyyr"）
            text = FilterStandaloneNonsenseLetters(text);
            // FilterStandaloneNonsenseLetters empties text in which every space-separated part is
            // a rejected letter run.
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // 检查是否为胡言乱语（在所有清洗后检查）
            if (IsNonsenseText(text))
                return string.Empty;

            // 补全残缺的配对符号
            text = CompleteOrphanPairMarks(text);
            // The ASCII double quote is not in PairMarks because the same character serves as both
            // opener and closer, so only its parity can be repaired.
            text = CompleteOrphanAsciiQuote(text);

            return text;
        }

        /// <summary>
        /// 修正常见的误识别词组
        /// 例如"什公"→"什么"
        /// </summary>
        private static string CorrectCommonMisrecognizedPhrases(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // The table is rebuilt on each call, and every occurrence of a key is replaced:
            // "你在干什公" becomes "你在干什么".
            var corrections = new Dictionary<string, string>
            {
                { "什公", "什么" },
                { "怎公", "怎么" },
            };

            // No replacement value contains either key, so the dictionary's iteration order does
            // not affect the result.
            foreach (var kv in corrections)
            {
                if (text.Contains(kv.Key))
                    text = text.Replace(kv.Key, kv.Value);
            }

            return text;
        }

        /// <summary>
        /// 过滤无阅读含义的短文本
        /// 完全不符合日常阅读含义的，视为识别错误
        /// 例如："。"、"；"、"："、"‘"、"“"、"；‘"、"：｜"等
        /// </summary>
        private static string FilterShortMeaninglessText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // 去除空格和标点符号后的纯内容
            var contentOnly = Regex.Replace(text, @"[\s\p{P}]", "");

            // 单个字符的无阅读含义内容
            if (contentOnly.Length == 1)
            {
                // A single remaining character is dropped only when it is one of the listed
                // obscure characters. "勳。" has contentOnly "勳" and becomes "", while "好。" is
                // returned unchanged with its punctuation.
                var c = contentOnly[0];
                // 如果是这些OCR误识别的生僻字，返回空白
                var obscureChars = "勳勛廢巖鬱龘龕鬮鬣鬚";
                if (obscureChars.Contains(c))
                    return "";

                // 其余单字保留
                return text;
            }

            // 双字短文本过滤（通常是识别错误）
            if (contentOnly.Length == 2)
            {
                // 常见错误识别模式：单个常见字开头或结尾的组合
                // 这些是OCR常见的误识别结果
                var knownErrorPatterns = new string[] {
                    "的是", "了是", "中在", "在的", "了的", "了和", "了在", "在了", "的了", "了不",
                    "了有", "了人", "人了", "了这", "这了", "了中", "了大", "了为", "了上", "了国",
                    "国了", "了个", "个了", "了们", "们了", "了到", "了说", "了就", "就了", "了出",
                    "了会", "了可", "可了", "了而", "而了", "了那", "那了", "了能", "能了", "了下",
                    "了好", "了后", "后了", "了都", "都了", "了学", "了过", "了开", "了手", "手了",
                    "了地", "地了", "了很", "很了", "了心", "心了", "了看", "了身", "身了", "了发",
                    "了长", "了如", "如了", "了女", "女了", "了前", "前了", "了也", "也了", "了时",
                    "时了", "了老", "了成", "了高", "了动", "了间", "间了", "了进", "了样", "样了",
                    "了分", "了信", "了把", "把了", "了当", "了与", "与了", "了同", "同了", "了行",
                    "了些", "些了", "了方", "方了", "了从", "了才", "才了", "了想", "了实", "实了",
                    "了本", "本了", "了么", "么了", "了之", "之了", "了问", "了生"
                };
                // Comparison uses contentOnly, so spaces or punctuation between the two characters
                // don't prevent a match: "了，是" reduces to "了是" and is dropped. Only exactly two
                // remaining characters are tested; longer text is never filtered here.
                if (knownErrorPatterns.Contains(contentOnly))
                    return "";
            }

            // A contentOnly of length zero also reaches here and keeps the text; in Process such
            // text was already rejected by the letter-or-digit check.
            return text;
        }
        
        /// <summary>
        /// 过滤中文+字母混排的无意义片段（如"以s"、"多s"）
        /// 这种模式通常是OCR对中文符号的误识别
        /// 仅处理长度2-4的短文本
        /// </summary>
        private static string FilterChineseLetterMix(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length < 2)
                return text;

            // 检查是否同时包含中文字符和字母
            int chineseCount = text.Count(c => c >= '\u4e00' && c <= '\u9fff');
            // Only U+4E00–U+9FFF counts as Chinese here, so Extension A and compatibility
            // ideographs, which Process otherwise accepts, don't count.
            int letterCount = text.Count(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'));
            int length = text.Length;

            // 短文本，且同时包含中文和字母
            if (length >= 2 && length <= 4 && chineseCount > 0 && letterCount > 0)
            {
                // 去掉所有英文字母后看剩余
                var cleaned = Regex.Replace(text, @"[a-zA-Z]", "").Trim();
                // Only exact two-character shapes are rewritten: "以s" becomes "以" and "s多" becomes
                // "多". "以sa" passes the length test but matches neither pattern, so it is returned
                // unchanged.
                if (cleaned.Length <= 2)
                {
                    // 模式1：前面中文，后面单个字母
                    if (Regex.IsMatch(text, @"^[\u4e00-\u9fff][a-zA-Z]$"))
                        return cleaned;
                    // 模式2：前面单个字母，后面中文
                    if (Regex.IsMatch(text, @"^[a-zA-Z][\u4e00-\u9fff]$"))
                        return cleaned;
                }
            }

            return text;
        }

        /// <summary>
        /// 处理开始符号/结束符号的误识别字符
        /// 连续剥离首尾的异常字符（如「勳」）
        /// </summary>
        private static string ProcessStartEndMisrecognizedChars(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // 首尾出现以下异常字符时，连续移除它们
            var removeChars = new char[] { '勳' };

            // Each removal is followed by Trim, so a space exposed by the removal doesn't stop the
            // loop: "勳 勳你好" becomes "勳你好" and then "你好".
            while (text.Length > 0 && removeChars.Contains(text[0]))
            {
                text = text.Substring(1).Trim();
            }

            while (text.Length > 0 && removeChars.Contains(text[text.Length - 1]))
            {
                text = text.Substring(0, text.Length - 1).Trim();
            }

            return text;
        }

        /// <summary>
        /// 去除末尾的单字幻觉字符（最多两次）
        ///
        /// 判定规则：
        ///   仅当尾部字符命中 TrailingHallucinationValidPrev 表
        ///   且其上一个字符不在合法前置字符集合中时，才视为幻觉
        /// </summary>
        private static string StripTrailingHallucinationChar(string text)
        {
            // Below three characters nothing is stripped, and the loop condition means at least
            // two characters always remain.
            if (string.IsNullOrEmpty(text) || text.Length < 3)
                return text;

            // At most two characters are removed. "天空一你" drops "你" because "一" is not a listed
            // predecessor, then drops "一" because "空" is not one either, leaving "天空". "我爱你" is
            // kept because "爱" is listed for "你".
            for (int iteration = 0; iteration < 2 && text.Length >= 3; iteration++)
            {
                char trailing = text[text.Length - 1];
                // A last character absent from the table ends the loop at once, even on the second
                // pass.
                if (!TrailingHallucinationValidPrev.ContainsKey(trailing))
                    break;

                char prev = text[text.Length - 2];
                if (TrailingHallucinationValidPrev[trailing].Contains(prev))
                    break;

                text = text.Substring(0, text.Length - 1);
            }

            return text;
        }

        /// <summary>
        /// 补全残缺的配对符号
        /// 开始符号多于结束符号时在尾部补结束符号，反之在开头补开始符号
        /// </summary>
        private static string CompleteOrphanPairMarks(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // 配对符号成对排列：偶数位为开始符号，奇数位为结束符号
            for (int i = 0; i < PairMarks.Length; i += 2)
            {
                // Each pair is counted independently over the whole text and positions are not
                // checked, so "》《" has equal counts and stays as it is.
                var open = PairMarks[i];
                var close = PairMarks[i + 1];

                int openCount = 0;
                int closeCount = 0;
                foreach (var c in text)
                {
                    if (c == open) openCount++;
                    else if (c == close) closeCount++;
                }

                // 开始符号比结束符号多，补结束符号
                if (openCount > closeCount)
                {
                    // Missing closers go at the end: "《三体" becomes "《三体》".
                    text += new string(close, openCount - closeCount);
                }
                // 结束符号比开始符号多，补开始符号
                else if (closeCount > openCount)
                {
                    // Missing openers go at the front as one block: "你好））" becomes "（（你好））". Every
                    // pair uses distinct characters, so marks added here don't change the counts
                    // for later pairs.
                    text = new string(open, closeCount - openCount) + text;
                }
            }

            return text;
        }

        /// <summary>
        /// 补全 ASCII 英文引号 " 的残缺
        /// 若 ASCII 双引号出现奇数次，则在开头或结尾补一个 "
        /// </summary>
        private static string CompleteOrphanAsciiQuote(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            int quoteCount = 0;
            foreach (var c in text)
            {
                if (c == '"') quoteCount++;
            }

            // With an odd count, a final quote is read as a closer and an opener is prepended: 他说"
            // becomes "他说". Otherwise a closer is appended: "你好 becomes "你好", and a"b becomes
            // a"b".
            if (quoteCount % 2 == 1)
            {
                // 奇数次出现
                // 如果最后一个字符是 "，开头补引号
                if (text[text.Length - 1] == '"')
                {
                    text = "\"" + text;
                }
                else
                {
                    // 否则补一个结尾
                    text += "\"";
                }
            }

            return text;
        }

        /// <summary>
        /// 处理尾部噪点字符（如"跑位中 B"中的"B"是识别噪点）
        /// </summary>
        private static string ProcessTrailingNoise(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // 删除末尾的噪点字符（单个大写字母 / 噪点标点）
            text = Regex.Replace(text, @"([\u4e00-\u9fff])\s+[A-Z]\s*$", "$1");
            text = Regex.Replace(text, @"([\u4e00-\u9fff])\s+[,.。，;；:：!！?？、]\s*$", "$1");

            // Requires two or more Chinese characters before the space: "你好 吗" becomes "你好", while
            // "你 吗" is kept. This relies on Process calling this stage before it removes spaces
            // between Chinese characters, which would otherwise join them into "你好吗".
            text = Regex.Replace(text, @"([\u4e00-\u9fff]{2,})\s+[\u4e00-\u9fff]\s*$", "$1"); // 删除末尾空格后孤立的单个中文字符

            // 模式: 中文后空格跟2-8个字母就结尾
            text = Regex.Replace(text, @"([\u4e00-\u9fff])\s+([a-zA-Z]{2,8})\s*$", m =>
            {
                // 检查是否是无意义的字母序列（2-8字母）
                if (IsNonsenseLetterSequence(m.Groups[2].Value, true))
                {
                    // The letters are dropped only when IsNonsenseLetterSequence returns true for
                    // them; the Chinese character captured by the match is kept.
                    return m.Groups[1].Value; // 只保留中文
                }
                return m.Value; // 保留原样
            });
            
            // 模式: 中文后紧跟字母就结尾（如"你xxdisk"）
            text = Regex.Replace(text, @"([\u4e00-\u9fff])([a-zA-Z]{2,8})\s*$", m =>
            {
                // Same test with no separating space, so "你xxdisk" reduces to "你" when the letter
                // run is flagged. A run of nine or more letters never matches, because the
                // character before the last eight letters is then a letter, not Chinese.
                if (IsNonsenseLetterSequence(m.Groups[2].Value, true))
                {
                    return m.Groups[1].Value;
                }
                return m.Value;
            });

            // Trim removes leading whitespace and any trailing whitespace kept inside matches
            // returned unchanged.
            return text.Trim();
        }

        /// <summary>
        /// 处理末尾字形高度相似的字符误识别
        /// 策略：
        /// 1. 检查倒数第二个字符是否是常见的易混淆字符
        /// 2. 若最后一个字符是它的形近字（如"人入"），删除最后一个字符
        /// </summary>
        private static string ProcessTrailingSimilarChar(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length < 2)
                return text;
            
            // 字形高度相似的易混淆字符集
            // 形近字列表：key=易混淆字符, value=其形近字符数组
            var similarCharMap = new Dictionary<char, char[]>
            {
                // 钟的易混淆字符
                { '钟', new char[] { '中', '钟' } },
                
                // 的的易混淆字符
                { '的', new char[] { '勺', '白' } },
                
                // 人、入、八形态非常像
                { '人', new char[] { '入', '八' } },
                { '入', new char[] { '人', '八' } },
                
                // 日、曰形态非常像
                { '日', new char[] { '曰', '白' } },
                { '曰', new char[] { '日' } },
                
                // 田、由、甲形态非常像
                { '田', new char[] { '由', '甲' } },
                { '由', new char[] { '田', '甲' } },
                { '甲', new char[] { '田', '由' } },
                
                // 未、末形态非常像
                { '未', new char[] { '末' } },
                { '末', new char[] { '未' } },
                
                // 土、士形态非常像
                { '土', new char[] { '士' } },
                { '士', new char[] { '土' } },
                
                // 己、已、巳形态非常像
                { '己', new char[] { '已', '巳' } },
                { '已', new char[] { '己', '巳' } },
                { '巳', new char[] { '己', '已' } },
                
                // 大、太、夫形态非常像
                { '大', new char[] { '太', '天' } },
                { '太', new char[] { '大', '天' } },
                { '天', new char[] { '大', '太' } },
                { '夫', new char[] { '天', '大' } },
                
                // 千、干、于形态非常像
                { '千', new char[] { '干', '于' } },
                { '干', new char[] { '千', '于' } },
                { '于', new char[] { '千', '干' } },
                
                // 毛、手形态非常像
                { '毛', new char[] { '手' } },
                { '手', new char[] { '毛' } },
                // 午、牛形态非常像
                { '午', new char[] { '牛' } },
                { '牛', new char[] { '午' } },
                
                // 王、玉、主形态非常像
                { '王', new char[] { '玉', '主' } },
                { '玉', new char[] { '王', '主' } },
                { '主', new char[] { '王', '玉' } },
                
                // 刀、力、刃形态非常像
                { '刀', new char[] { '力', '刃' } },
                { '力', new char[] { '刀', '刃' } },
                { '刃', new char[] { '刀', '力' } },
                
                // 万、方形态非常像
                { '万', new char[] { '方' } },
                { '方', new char[] { '万' } },
                
                // 义、叉形态非常像
                { '义', new char[] { '叉' } },
                { '叉', new char[] { '义' } },
                
                // 开、并形态非常像
                { '开', new char[] { '并' } },
                { '并', new char[] { '开' } },
                
                // 元、无形态非常像
                { '元', new char[] { '无' } },
                { '无', new char[] { '元' } },
                
                // 乌、鸟形态非常像
                { '乌', new char[] { '鸟' } },
                { '鸟', new char[] { '乌' } },
                
                // 免、兔形态非常像
                { '免', new char[] { '兔' } },
                { '兔', new char[] { '免' } },
                
                // 杭、抗形态非常像
                { '杭', new char[] { '抗' } },
                { '抗', new char[] { '杭' } }
            };
            
            // 倒数第二个字符和最后一个字符
            char secondLast = text[text.Length - 2];
            // Only the last two characters are compared, and at most one is removed. The map is
            // directional: "大太" and "太大" each lose their last character. "天夫" is kept, because the
            // entry for 天 lists 大 and 太 but not 夫.
            char lastChar = text[text.Length - 1];
            
            // 检查倒数第二个字符是否是易混淆字符
            if (similarCharMap.ContainsKey(secondLast))
            {
                // 最后一个字符是其形近字，视为重复误识别
                foreach (var possibleChar in similarCharMap[secondLast])
                {
                    if (lastChar == possibleChar && lastChar != secondLast)
                    {
                        // 删除最后一个字符
                        return text.Substring(0, text.Length - 1);
                    }
                }
            }
            
            return text;
        }

        /// <summary>
        /// 过滤中文字符附近无意义的英文单词（OCR误识别为的英文）
        /// 例如"前paych工拥"中的"paych"不是有效的英文内容，将其删除
        /// 策略：查找中文文本中的2+字母序列，如果这个字母序列是无意义的字母组合，则过滤
        /// </summary>
        private static string FilterNonsenseEnglishInChinese(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            
            // 检查是否包含中文字符
            bool hasChinese = text.Count(c => c >= '\u4e00' && c <= '\u9fff') > 0;
            if (!hasChinese)
                return text;
            
            // 匹配2+字母序列
            // 如"前paych工拥"中的"paych"
            var matches = Regex.Matches(text, @"[a-zA-Z]{2,}");
            if (matches.Count == 0)
                return text;
            
            // 找出需要删除的无意义单词
            string result = text;
            // Going from last match to first keeps each earlier match's Index valid in result,
            // since each edit only changes text after the earlier matches.
            for (int i = matches.Count - 1; i >= 0; i--) // 从后往前删除避免索引变化
            {
                var match = matches[i];
                if (IsNonsenseLetterSequence(match.Value, true))
                {
                    // 找单词前后的空格范围
                    int wordStart = match.Index;
                    // Worked example: in "前paych工拥", if the run is flagged, wordStart 1 and
                    // wordEnd 6 have no spaces beside them, the splitter is "" and the result is
                    // "前工拥". In "你好 abcd 世界", both spaces are consumed and one is put back, giving
                    // "你好 世界".
                    int wordEnd = match.Index + match.Length;
                    
                    // 向左找到单词前的空格起始位置
                    while (wordStart > 0 && result[wordStart - 1] == ' ')
                        wordStart--;
                    
                    // 向右找到单词后的空格结束位置
                    while (wordEnd < result.Length && result[wordEnd] == ' ')
                        wordEnd++;
                    
                    // 删除无意义单词和它前后的连续空格
                    string before = result.Substring(0, wordStart);
                    string after = result.Substring(wordEnd);
                    
                    // 单词不在文本首尾、且前后原本有空格时，保留一个空格
                    string splitter = (wordStart > 0 && wordEnd < result.Length
                        && (wordStart < match.Index || wordEnd > match.Index + match.Length)) ? " " : "";
                    
                    // Surrounding spaces are consumed with the word. An interior removal leaves
                    // exactly one space where the word had spaces beside it and none where it sat
                    // directly between two characters; a removal at either end leaves none, and
                    // the final Trim handles the rest.
                    result = before + splitter + after;
                }
            }
            
            return result.Trim();
        }
        
        /// <summary>
        /// 过滤无意义的独立字母序列
        /// </summary>
        private static string FilterStandaloneNonsenseLetters(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            
            // 按空格拆分，去掉全是字母且无意义的部分
            string[] parts = text.Split(' ');
            var validParts = new List<string>();
            
            foreach (var part in parts)
            {
                // Split(' ') yields empty parts for repeated spaces; skipping them and rejoining
                // with single spaces collapses those runs.
                if (string.IsNullOrEmpty(part))
                    continue;
                
                // 如果这个部分全是英文字母
                if (part.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')))
                {
                    // 长度2-10时，不是无意义字母组合才保留
                    if (part.Length >= 2 && part.Length <= 10)
                    {
                        // Only letter-only parts of 2–10 letters are tested. Single letters and
                        // parts longer than ten are kept, as is any part containing a digit,
                        // Chinese character or punctuation, such as "abc1".
                        if (!IsNonsenseLetterSequence(part, true))
                        {
                            validParts.Add(part);
                        }
                        // 是无意义字母，跳过
                        continue;
                    }
                    // 其他长度保留
                    validParts.Add(part);
                }
                else
                {
                    validParts.Add(part);
                }
            }
            
            // The final replace also collapses other whitespace runs inside parts, such as tabs or
            // ideographic spaces, into single spaces.
            return Regex.Replace(string.Join(" ", validParts), @"\s+", " ").Trim();
        }
        
        /// <summary>
        /// 处理开头/结尾以及中文之间的单个英文字母（如"中s牙"中的"s"）
        /// </summary>
        private static string ProcessSingleEnglishInChinese(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            
            // 检查是否中文为主
            int chineseCount = text.Count(c => c >= '\u4e00' && c <= '\u9fff');
            // Applies only when at least 70% of characters are in U+4E00–U+9FFF. "你好世界a" has 4 of
            // 5 (0.8) and loses its trailing "a", while "你好ab" has 2 of 4 and is returned
            // unchanged.
            if (chineseCount < text.Length * 0.7)
                return text;
            
            // The lookbehind ensures only a lone letter is cut, so a trailing letter run such as
            // "ok" stays.
            text = Regex.Replace(text, @"(?<![a-zA-Z])[a-zA-Z]\s*$", ""); // 结尾单字母
            text = Regex.Replace(text, @"^\s*[a-zA-Z](?![a-zA-Z])", "");   // 开头单字母
            
            // 删除两个中文之间的单个字母（如"中s牙"）
            text = Regex.Replace(text, @"([\u4e00-\u9fff])[a-zA-Z]([\u4e00-\u9fff])", "$1$2");
            
            return text.Trim();
        }
    }
}
