namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// 内置规则表 — 迁移自原 VcIntentClassifier.Emotions/Actions/Properties。
/// 优先级 120~200，按类别区分。
/// </summary>
internal static class BuiltinRules
{
    /// <summary>
    /// Built once per process and shared by every engine.
    /// </summary>
    public static readonly IReadOnlyList<VcRule> All = BuildAll();

    /// <summary>
    /// A rule's priority determines when it is tried relative to the others. Emotions at 200 are
    /// tried before actions at 150 and properties at 120 to 130; hide alone sits at 151.
    /// </summary>
    private static List<VcRule> BuildAll()
    {
        // The order within the list matters among rules with equal priority, because the sort is
        // stable.
        var rules = new List<VcRule>();

        // ---- 情绪类 (200/180) ----
        // "不高兴" has to be checked before happy's "高兴" can match. Both sit at 200, so it is the
        // list order that decides, and angry is listed first.
        rules.Add(E("builtin.emotion.angry",    "angry",   200, "生气","不高兴","发火","愤怒","气死了","烦死了"));
        rules.Add(E("builtin.emotion.happy",    "happy",   200, "开心","高兴","笑一笑","笑笑","快乐","开心点","高兴高兴"));
        // Contains matching means "哭" also hits any text that contains it.
        rules.Add(E("builtin.emotion.sad",      "sad",     200, "难过","伤心","委屈","哭","哭了","好难过"));
        // Listed after angry, so at the same priority it is tried after the angry rule.
        rules.Add(E("builtin.emotion.think",    "think",   200, "想一想","思考","想想","考虑","想一下","好好想想"));
        // Short keywords such as "哇" match any text that contains them.
        rules.Add(E("builtin.emotion.surprise", "surprise",200, "惊讶","哇","吓到了","没想到","啊这","真的假的"));
        // "好了" is a substring of many phrases, and at 200 it outranks every action and property
        // rule.
        rules.Add(E("builtin.emotion.neutral",  "neutral", 200, "放松","正常","冷静","平静","好了","没事了","恢复"));
        // At 180 this is tried after all the other emotions.
        rules.Add(E("builtin.emotion.react",    "react",   180, "注意","看这里","注意一下","反应","警惕"));

        // ---- 动作类 (150) ----
        rules.Add(A("builtin.action.walk",       "walk",       150, "过来","走过来","走来","靠近","来这里"));
        // The single-character "坐" catches any text that contains it.
        rules.Add(A("builtin.action.sit",        "sit",        150, "坐下","休息一下","坐着","坐"));
        // "起来" also appears in other phrases, for example "站起来", which this same rule already
        // matches.
        rules.Add(A("builtin.action.stand",      "stand",      150, "站起来","站立","起来","站起","站好"));
        // Listed in the action group at priority 150.
        rules.Add(A("builtin.action.wave",       "wave",       150, "挥手","打招呼","招手","挥挥手","打个招呼"));
        // This comes before shake_head, but nod's keywords do not overlap with "不" phrases.
        rules.Add(A("builtin.action.nod",        "nod",        150, "点头","好的好的","嗯嗯","对对","知道了","明白了"));
        // "不是" and "不对" are broad. Any emotion keyword in the same text wins first.
        rules.Add(A("builtin.action.shake_head", "shake_head", 150, "摇头","不不不","不对","不是","不行","不同意"));

        // ---- 属性类 (151/130/120) ----
        rules.Add(P("builtin.prop.volume_up",    "volume",     "+20",   130,"大声点","声音大一点","音量上","开大声","大声一点"));
        // The Param value "-20" is passed through as a string.
        rules.Add(P("builtin.prop.volume_down",  "volume",     "-20",   130,"小声点","安静点","声音小一点","小声一点","轻一点"));
        // "mute" is a keyword Param value, not a number.
        rules.Add(P("builtin.prop.mute",         "volume",     "mute",  130,"静音","闭嘴","关声音","不要出声"));
        // Hide at 151 is tried before stand at 150, whose "起来" would otherwise take "躲起来"; show
        // at 120 is tried after the volume rules at 130.
        rules.Add(P("builtin.prop.hide",         "visibility", "hide",  151,"关掉","消失","隐藏","躲起来","不要显示"));
        // Broad keywords such as "回来" and "出来" are the last rules to be tried.
        rules.Add(P("builtin.prop.show",         "visibility", "show",  120,"出现","回来","显示","出来","现身"));

        // Returns the built-in rules in the order they were added.
        return rules;
    }

    // Helper: Emotion rule
    private static VcRule E(string id, string emotionName, int priority, params string[] keywords) =>
        new()
        {
            Id = id, Category = VcMatchCategory.L1, CmdType = "emotion", CmdName = emotionName, Param = null,
            Keywords = keywords, MatchMode = VcMatchMode.Contains, Priority = priority, Enabled = true, IsBuiltin = true,
        };

    // Helper: Action rule
    private static VcRule A(string id, string actionName, int priority, params string[] keywords) =>
        new()
        {
            Id = id, Category = VcMatchCategory.L1, CmdType = "action", CmdName = actionName, Param = null,
            Keywords = keywords, MatchMode = VcMatchMode.Contains, Priority = priority, Enabled = true, IsBuiltin = true,
        };

    // Helper: Property rule
    private static VcRule P(string id, string propName, string param, int priority, params string[] keywords) =>
        new()
        {
            Id = id, Category = VcMatchCategory.L1, CmdType = "property", CmdName = propName, Param = param,
            Keywords = keywords, MatchMode = VcMatchMode.Contains, Priority = priority, Enabled = true, IsBuiltin = true,
        };
}
