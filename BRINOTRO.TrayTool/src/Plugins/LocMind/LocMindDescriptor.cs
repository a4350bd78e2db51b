/*
 * Describes the local-model plugin to the plugin manager as a singleton. Most properties return
 * fixed text, icon and tag values, but Version and DataDirectory are read from the LocMind core
 * library, so they follow that library instead of being set here.
 */
using System.Collections.Generic;
using BRINOTRO.LocMind.Core;

namespace BRINOTRO.TrayTool.Plugins.LocMind
{
    /// <summary>LocMind 本地大模型中枢 插件描述符（10.116.241, System.xml v3.38.00 Section 30）。</summary>
    internal sealed class LocMindDescriptor : IPluginDescriptor
    {
        public static readonly LocMindDescriptor Instance = new();

        private LocMindDescriptor() { }

        public string Id         => "locmind";
        public string DisplayName => "LocMind 本地模型中枢";
        public string Description => "硬件匹配 · 模型下载 · 本地推理，为菲娅提供离线对话大脑";
        public string LongDescription =>
            "LocMind 是 BRINOTRO 的本地大模型基座，让电脑自己成为 AI 后端：\n\n" +
            "· 硬件体检 — 自动探测 CPU / 显卡 / 内存，给出可流畅运行的模型清单\n" +
            "· 模型获取 — 从 HuggingFace 搜索下载 GGUF，断点续传 + 镜像加速\n" +
            "· 本地推理 — 直接托管 llama.cpp 运行时，不依赖 Ollama 等外部工具\n" +
            "· 私有模型库 — 支持导入既有模型目录，一键装载与切换\n" +
            "· 统一路由 — 以 OpenAI 兼容端点接入 AI 路由，离线时自动接管 Agent 与玩偶对话\n\n" +
            "全程本地运行，对话内容不出电脑；适合隐私优先与无网环境。";

        /// <summary>
        /// Read from LocMindBuildInfo on each access, so the version shown always matches the core
        /// library it was built with.
        /// </summary>
        public string Version    => LocMindBuildInfo.Version;
        public string Category   => "工具";
        public string IconGlyph  => "◉";
        public string IconColor  => "#7B68EE";
        public string Author     => "BRINOTRO Team";
        public bool   RequiresFull => false;
        public string? GlobalHotkey => null;
        /// <summary>
        /// The data folder is whatever LocMindPaths.Root resolves to, rather than a path built in
        /// this descriptor.
        /// </summary>
        public string? DataDirectory => LocMindPaths.Root;
        /// <summary>
        /// A fresh array is returned on each read, so callers never share one tag list.
        /// </summary>
        public IReadOnlyList<string> Tags => new[] { "AI", "本地模型", "LLM", "llama.cpp", "GGUF", "离线", "隐私" };
        public string OpenWindowLabel => "打开本地模型中枢";
    }
}
