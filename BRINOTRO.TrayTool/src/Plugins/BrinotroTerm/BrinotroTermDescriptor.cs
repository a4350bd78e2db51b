/*
 * Describes the BrinotroTerm plugin to the plugin host through one shared instance. Every property
 * returns fixed text or metadata except DataDirectory, which asks BrinotroTermStore's shared
 * instance for its root folder on each read.
 */
using System.Collections.Generic;
using BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core;

namespace BRINOTRO.TrayTool.Plugins.BrinotroTerm
{
    /// <summary>
    /// BrinotroTerm · 夜航舱 — 系统信使。
    /// 从桌边启程，抵达本机或任何一台服务器的命令行。
    /// </summary>
    public sealed class BrinotroTermDescriptor : IPluginDescriptor
    {
        /// <summary>
        /// This is the only instance, because the constructor below is private; callers reach the
        /// descriptor through this property.
        /// </summary>
        public static BrinotroTermDescriptor Instance { get; } = new();

        private BrinotroTermDescriptor() { }

        public string Id => "brinotro-term";
        public string DisplayName => "BrinotroTerm · 夜航舱";
        public string Description => "从桌边启航，抵达本机与任何一台服务器的命令行";

        public string LongDescription =>
            "BrinotroTerm 是 BRINOTRO 的「夜航舱」：一个为桌面手办而生的终端。\n\n" +
            "· 双航标 — 本机 PowerShell / cmd 长驻会话，或任意 SSH 节点（密钥 / agent / plink 密码）\n" +
            "· 一键巡检 — 系统、内存、磁盘、负载一次读完，菲娅用中文告诉你哪一项需要处理\n" +
            "· 命令海图 — 22 条经过验证的只读 / 变更 / 高危模板，按节点类型自动筛选\n" +
            "· 风险闸门 — 删除、重启、关机等命令必须手动输入 RUN 确认，危险命令额外提示\n" +
            "· 菲娅解读 — 选中一段输出，让本地或远端模型解释发生了什么（需 FULL 构建）\n" +
            "· 本地优先 — 节点配置与历史留在 %APPDATA%，密码经 DPAPI 加密，不上传任何内容\n\n" +
            "为什么不是另一个 PuTTY：BrinotroTerm 把「我不懂运维，但我想知道这台机器好不好」" +
            "变成了一个按钮。熟练之后，全部参数仍可逐项展开调整。";

        public string Version => "1.0.0";
        public string Category => "开发";
        public string IconGlyph => "⌁";
        public string IconColor => "#6FD3C7";
        public string Author => "BRINOTRO Studio";
        public bool RequiresFull => false;
        public string? GlobalHotkey => null;

        /// <summary>
        /// This is not cached. Each read returns whatever RootDir the store holds at that moment.
        /// </summary>
        public string? DataDirectory => BrinotroTermStore.Instance.RootDir;

        /// <summary>
        /// Each read allocates a fresh six-element array, so callers never share one list object.
        /// </summary>
        public IReadOnlyList<string> Tags => new[]
        {
            "终端", "SSH", "运维", "巡检", "命令", "本地"
        };

        public string OpenWindowLabel => "登船";
    }
}
