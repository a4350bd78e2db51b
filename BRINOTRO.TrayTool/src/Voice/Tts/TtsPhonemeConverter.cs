namespace BRINOTRO.TrayTool.Voice.Tts;

/// <summary>
/// 音素转嘴型 (AIUEO) 工具。
///
/// 嘴型映射：
///   A = 大开
///   I = 中开
///   U = 圆嘴
///   E = 三角/微闭
///   O = 圆张
///   _ = 静止
///
/// 映射顺序：
///   1. 常用汉字表（未收录的 CJK 汉字按码位分配）
///   2. ARPAbet 音素 token（如 "AA" "EH" "IY"）
///   3. 汉语拼音
///   4. 单个拉丁元音字母，其余为 "_"
/// </summary>
public static class TtsPhonemeConverter
{
    // ═══════════════════ 公共 API ═══════════════════

    /// <summary>
    /// 将 WordBoundary 事件数组转换为 AIUEO 音素事件数组。
    ///
    /// 每个事件的 Phoneme token 被转换为单个 AIUEO 通道，时间戳保持不变。
    /// 相邻事件间隔较大时额外添加静止帧（"_"），让元素之间有自然停顿。
    /// </summary>
    public static TtsPhonemeEvent[] ConvertWordBoundaryToPhonemes(
        IReadOnlyList<TtsPhonemeEvent> wordBoundaryEvents)
    {
        // An empty input short-circuits here, so the result is never null and callers can index or
        // count it without a guard.
        if (wordBoundaryEvents.Count == 0)
            return Array.Empty<TtsPhonemeEvent>();

        // Capacity is doubled because InsertClosingFrames can add at most one rest frame between
        // each pair of voiced frames.
        var result = new List<TtsPhonemeEvent>(wordBoundaryEvents.Count * 2);
        foreach (var evt in wordBoundaryEvents)
        {
            // Events with no phoneme token are dropped rather than turned into "_" frames, so
            // their time span becomes a gap that InsertClosingFrames may fill.
            if (string.IsNullOrEmpty(evt.Phoneme))
                continue;

            // 将音素转为单字母 AIUEO 嘴型
            var aiueo = CharToAiueo(evt.Phoneme);

            // 添加当前音素帧
            result.Add(new TtsPhonemeEvent
            {
                Phoneme = aiueo,
                StartMs = evt.StartMs,
                EndMs = evt.EndMs
            });
        }

        // 插入静止帧（确保嘴巴在音素间平滑闭合）
        return InsertClosingFrames(result);
    }

    /// <summary>
    /// 从字符序列均匀估算嘴型帧（WordBoundary 不可用时的降级方案）。
    /// 每个非空白非标点字符映射为一个 AIUEO 嘴型，按文本长度均匀分布时间戳。
    /// </summary>
    public static TtsPhonemeEvent[] EstimateFromText(string text, int totalDurationMs)
    {
        // A zero or negative duration would make every timestamp zero or negative, so it yields no
        // frames at all.
        if (string.IsNullOrEmpty(text) || totalDurationMs <= 0)
            return Array.Empty<TtsPhonemeEvent>();

        // Whitespace and punctuation get no time share; "你好, 世界" keeps four characters and splits
        // the duration four ways.
        var chars = text.Where(c => !char.IsWhiteSpace(c) && !char.IsPunctuation(c)).ToArray();
        if (chars.Length == 0)
            return Array.Empty<TtsPhonemeEvent>();

        // 每个字符均匀占据的时长
        float msPerChar = (float)totalDurationMs / chars.Length;
        // Each kept character yields exactly one event, so the capacity is exact.
        var events = new List<TtsPhonemeEvent>(chars.Length);

        for (int i = 0; i < chars.Length; i++)
        {
            // Both ends come from the same float product and are truncated the same way, so one
            // frame's end equals the next frame's start and the frames leave no gaps. For example,
            // 1000 ms over 3 characters gives 0–333, 333–666 and 666–1000.
            int startMs = (int)(i * msPerChar);
            int endMs = (int)((i + 1) * msPerChar);
            var aiueo = CharToAiueo(chars[i].ToString());
            events.Add(new TtsPhonemeEvent
            {
                Phoneme = aiueo,
                StartMs = startMs,
                EndMs = endMs
            });
        }

        // No closing frames are inserted here, because evenly spaced frames never leave a gap
        // wider than rounding.
        return events.ToArray();
    }

    // ═══════════════════ Internal ═══════════════════

    /// <summary>汉字/音素/拼音/字母 → AIUEO 映射。</summary>
    private static string CharToAiueo(string token)
    {
        // Null and empty tokens mean a closed mouth, which matches the final fallback.
        if (string.IsNullOrEmpty(token))
            return "_";

        // Step 0: 中文汉字（单字符 token）
        if (token.Length == 1)
        {
            // Only single-character tokens can be Han characters. Multi-character Han strings skip
            // this step and fall through to "_".
            char ch = token[0];
            // Unicode CJK 统一汉字范围
            if (ch >= '\u4E00' && ch <= '\u9FFF')
            {
                string? mapped = null;
                // The table is consulted first so that listed characters keep their chosen shape
                // instead of the code-point guess.
                if (ChineseCharToAiueo.TryGetValue(ch, out mapped))
                {
                    // ChineseCharToAiueo repeats some keys in its collection initializer. Because
                    // the indexer assigns, the last assignment wins and no exception is thrown.
                    return mapped;
                }
                // 未知中文字符 → 按码位取模分配
                return (ch % 5) switch
                {
                    0 => "A",
                    1 => "I",
                    2 => "U",
                    3 => "E",
                    _ => "O"
                };
            }
        }

        // Step 1: ARPAbet 音素
        string upper = token.ToUpperInvariant();
        // Matching is case-insensitive because of the comparer, so the uppercasing above only
        // normalises the key and does not change the result.
        if (IpaToAiueo.TryGetValue(upper, out var ipaAiueo))
        {
            // ARPAbet is checked before pinyin, so tokens present in both tables, such as "M" and
            // "N", take the ARPAbet shape. The single letters "a", "e", "i", "o" and "u" are not
            // ARPAbet keys and reach the pinyin table.
            return ipaAiueo;
        }

        // Step 2: 汉语拼音（全小写，如 "ni", "hao", "zhi"）
        string lower = token.ToLowerInvariant();
        // The pinyin table is also case-insensitive, so "Hao" and "hao" resolve the same way.
        if (PinyinToAiueo.TryGetValue(lower, out var pinyinAiueo))
        {
            return pinyinAiueo;
        }

        // Step 3: 单个拉丁字母（复合 token 未匹配时的降级）
        if (token.Length == 1)
        {
            // This step is reached only for single characters outside both tables, for example
            // accented vowels or "y". Every other letter gives "_".
            return char.ToUpperInvariant(token[0]) switch
            {
                'A' or 'À' or 'Á' => "A",
                'E' => "E",
                'I' or 'Í' => "I",
                'O' => "O",
                'U' or 'Ú' => "U",
                _ => "_"
            };
        }

        // Unmatched multi-character tokens, such as whole English words, end up closed.
        return "_"; // 未知 → 闭嘴
    }

    /// <summary>相邻音素间隔超过 40ms 且两侧都不是静止帧时，插入静止帧 "_"。</summary>
    private static TtsPhonemeEvent[] InsertClosingFrames(List<TtsPhonemeEvent> events)
    {
        // Zero or one event cannot have a gap between events, so the list is returned as is.
        if (events.Count < 2)
            return events.ToArray();

        var result = new List<TtsPhonemeEvent>(events.Count * 2);
        // The first event is copied unchanged. Rests are only inserted before later events, never
        // at the start.
        result.Add(events[0]);

        for (int i = 1; i < events.Count; i++)
        {
            var prev = events[i - 1];
            var curr = events[i];

            // The gap must exceed 40 ms. A gap of exactly 40 ms, or any overlap (negative gap),
            // adds nothing. Skipping when either side is already "_" avoids two rest frames in a
            // row.
            if (curr.StartMs - prev.EndMs > 40 && prev.Phoneme != "_" && curr.Phoneme != "_")
            {
                // The rest frame spans the gap exactly, from the previous event's end to the next
                // event's start, so the timeline stays contiguous.
                result.Add(new TtsPhonemeEvent
                {
                    Phoneme = "_",
                    StartMs = prev.EndMs,
                    EndMs = curr.StartMs
                });
            }

            result.Add(curr);
        }

        return result.ToArray();
    }

    /// <summary>汉语拼音 → AIUEO 映射。
    /// 按发音时的口型分类：A(开口大), I(中开), U(圆唇), E(微闭), O(圆张), _(静止辅音)。</summary>
    private static readonly Dictionary<string, string> PinyinToAiueo = new(StringComparer.OrdinalIgnoreCase)
    {
        // ── 单韵母 ──
        ["a"] = "A",  ["o"] = "O",  ["e"] = "E",  ["i"] = "I",  ["u"] = "U",  ["v"] = "U",
        // ── 复韵母 ──
        ["ai"] = "A",  ["ei"] = "E",  ["ui"] = "U",  ["ao"] = "A",  ["ou"] = "O",
        ["iu"] = "I",  ["ie"] = "I",  ["ve"] = "U",  ["er"] = "E",
        // ── 鼻韵母 ──
        ["an"] = "A",  ["en"] = "E",  ["in"] = "I",  ["un"] = "U",  ["vn"] = "U",
        ["ang"] = "A", ["eng"] = "E", ["ing"] = "I", ["ong"] = "O", ["iong"] = "O",
        // ── 声母 ──
        ["b"] = "_",   ["p"] = "_",   ["m"] = "E",   ["f"] = "_",   ["d"] = "_",   ["t"] = "_",
        ["n"] = "E",   ["l"] = "_",   ["g"] = "_",   ["k"] = "_",   ["h"] = "_",   ["j"] = "I",
        ["q"] = "I",   ["x"] = "I",   ["zh"] = "_",  ["ch"] = "_",  ["sh"] = "_",  ["r"] = "_",
        ["z"] = "_",   ["c"] = "_",   ["s"] = "_",   ["y"] = "I",   ["w"] = "U",
        // ── 整体认读音节 ──
        ["zhi"] = "I", ["chi"] = "I", ["shi"] = "I", ["ri"] = "I",  ["zi"] = "I",
        ["ci"] = "I",  ["si"] = "I",  ["ya"] = "A",  ["ye"] = "E",  ["yi"] = "I",
        ["yo"] = "O",  ["yao"] = "A", ["you"] = "O", ["yan"] = "A", ["yin"] = "I",
        ["yang"] = "A",["ying"] = "I", ["yong"] = "O",["yuan"] = "A",["yue"] = "U",
        ["yun"] = "U", ["wa"] = "A",  ["wo"] = "O",  ["wu"] = "U",  ["wai"] = "A",
        ["wei"] = "E",["wan"] = "A",  ["wen"] = "E", ["wang"] = "A", ["weng"] = "E"
    };

    /// <summary>常用中文汉字 → AIUEO 映射（高频字覆盖）。
    /// 按汉字发音时的口型分类。</summary>
    private static readonly Dictionary<char, string> ChineseCharToAiueo = new()
    {
        // 常见词汇高频字
        ['你'] = "I", ['好'] = "A", ['我'] = "O", ['是'] = "I", ['的'] = "E",
        ['了'] = "E", ['在'] = "A", ['有'] = "O", ['他'] = "A", ['她'] = "A",
        ['它'] = "A", ['们'] = "E", ['这'] = "E", ['那'] = "A", ['什'] = "E",
        ['么'] = "O", ['吗'] = "A", ['呢'] = "E", ['啊'] = "A", ['哦'] = "O",
        ['哈'] = "A", ['嗯'] = "E", ['哇'] = "A", ['嗯'] = "E", ['对'] = "E",
        ['不'] = "U", ['没'] = "E", ['也'] = "E", ['和'] = "E", ['或'] = "U",
        ['都'] = "U", ['很'] = "E", ['非'] = "E", ['常'] = "A", ['真'] = "E",
        ['棒'] = "A", ['好'] = "A", ['的'] = "E", ['来'] = "A", ['去'] = "U",
        ['说'] = "O", ['听'] = "I", ['看'] = "A", ['想'] = "A", ['做'] = "O",
        ['能'] = "E", ['会'] = "E", ['可'] = "O", ['以'] = "I", ['请'] = "I",
        ['谢'] = "E", ['谢'] = "E", ['帮'] = "A", ['助'] = "U", ['测'] = "E",
        ['试'] = "I", ['完'] = "A", ['成'] = "E", ['感'] = "A", ['谢'] = "E",
        ['欢'] = "A", ['迎'] = "I", ['使'] = "I", ['用'] = "O", ['功'] = "O",
        ['能'] = "E", ['系'] = "I", ['统'] = "O", ['运'] = "U", ['行'] = "I",
        ['正'] = "E", ['常'] = "A", ['所'] = "O", ['有'] = "O", ['模'] = "O",
        ['块'] = "A", ['就'] = "O", ['绪'] = "U", ['今'] = "I", ['天'] = "A",
        ['再'] = "A", ['见'] = "I", ['明'] = "I", ['白'] = "A", ['了'] = "E",
        ['解'] = "E", ['吧'] = "A", ['啦'] = "A", ['呀'] = "A", ['哟'] = "O",
        ['哩'] = "I", ['噢'] = "O", ['嘛'] = "A", ['嘛'] = "A", ['啪'] = "A",
        ['咦'] = "I", ['咧'] = "E", ['喔'] = "O", ['喝'] = "E", ['唱'] = "A",
        ['跑'] = "A", ['跳'] = "A", ['飞'] = "E", ['走'] = "O", ['停'] = "I",
        ['慢'] = "A", ['快'] = "A", ['大'] = "A", ['小'] = "I", ['多'] = "O",
        ['少'] = "A", ['长'] = "A", ['短'] = "U", ['高'] = "A", ['低'] = "I",
        ['开'] = "A", ['关'] = "A", ['进'] = "I", ['出'] = "U", ['上'] = "A",
        ['下'] = "A", ['左'] = "O", ['右'] = "O", ['前'] = "A", ['后'] = "O",
        ['新'] = "I", ['旧'] = "O", ['热'] = "E", ['冷'] = "E", ['软'] = "U",
        ['硬'] = "I", ['亮'] = "A", ['暗'] = "A", ['笑'] = "A", ['哭'] = "U",
        ['玩'] = "A", ['爱'] = "A", ['恨'] = "E", ['怕'] = "A", ['乐'] = "E"
    };

    /// <summary>ARPAbet 音素 → AIUEO 映射。
    /// A = 大开口 (AA, AE, AH, AW, AY), I = 中开口 (IH, IY, Y),
    /// U = 圆唇 (UH, UW, W), E = 微闭 (EH, ER, EY, M, N, NG),
    /// O = 圆张 (AO, OW, OY)，其余辅音为 "_"</summary>
    private static readonly Dictionary<string, string> IpaToAiueo = new(StringComparer.OrdinalIgnoreCase)
    {
        // ── 元音 (嘴部需张开) ──
        ["AA"] = "A",   // open back unrounded
        ["AE"] = "A",   // near-open front
        ["AH"] = "A",   // open-mid central (STRUT/BUT)
        ["AO"] = "O",   // open-mid back rounded
        ["AW"] = "A",   // open diphthong (MOUTH)
        ["AY"] = "A",   // open diphthong (PRICE)
        ["EH"] = "E",   // open-mid front (DRESS)
        ["ER"] = "E",   // rhotic (NURSE)
        ["EY"] = "E",   // mid diphthong (FACE)
        ["IH"] = "I",   // near-close front (KIT)
        ["IY"] = "I",   // close front (FLEECE)
        ["OW"] = "O",   // diphthong (GOAT)
        ["OY"] = "O",   // diphthong (CHOICE)
        ["UH"] = "U",   // near-close back (FOOT)
        ["UW"] = "U",   // close back rounded (GOOSE)

        // ── 辅音 (嘴部闭合或细微变化) ──
        ["B"] = "_",    // bilabial plosive
        ["CH"] = "_",   // postalveolar affricate
        ["D"] = "_",    // alveolar plosive
        ["DH"] = "_",   // dental fricative
        ["F"] = "_",    // labiodental fricative
        ["G"] = "_",    // velar plosive
        ["HH"] = "_",   // glottal fricative
        ["JH"] = "_",   // postalveolar affricate
        ["K"] = "_",    // velar plosive
        ["L"] = "_",    // alveolar lateral
        ["M"] = "E",    // bilabial nasal (closed but voiced)
        ["N"] = "E",    // alveolar nasal (closed but voiced)
        ["NG"] = "E",   // velar nasal
        ["P"] = "_",    // bilabial plosive
        ["R"] = "_",    // alveolar approximant
        ["S"] = "_",    // alveolar fricative
        ["SH"] = "_",   // postalveolar fricative
        ["T"] = "_",    // alveolar plosive
        ["TH"] = "_",   // dental fricative
        ["V"] = "_",    // labiodental fricative
        ["W"] = "U",    // labio-velar approximant
        ["Y"] = "I",    // palatal approximant
        ["Z"] = "_",    // alveolar fricative
        ["ZH"] = "_"    // postalveolar fricative
    };
}
