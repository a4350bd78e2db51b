using BRINOTRO.TrayTool.Config;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// 内置同义词种子：口语变体 → BuiltinRules 中的关键词（标准词），供 VcSynonymExpander 在规则匹配前统一表达。
/// </summary>
internal static class BuiltinSynonyms
{
    public static readonly IReadOnlyList<SynonymGroup> All =
    [
        G("开心", "开森", "乐呵", "美滋滋"),
        G("难过", "伤感", "郁闷", "心塞"),
        G("生气", "气炸了", "恼火"),
        G("过来", "到这边来", "来我这"),
        G("挥手", "摆摆手", "摆手"),
        G("大声点", "响一点", "大点声"),
        G("小声点", "轻点声", "小点声"),
        G("隐藏", "藏起来", "别显示"),
    ];

    private static SynonymGroup G(string canonical, params string[] synonyms) => new() { Canonical = canonical, Synonyms = synonyms };
}
