using BRINOTRO.TrayTool.Plugins.Zallador.Models;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Services;

/// <summary>单条自检用例结果（供 CLI/ElfTester/面板共用，不依赖 UI）。</summary>
internal sealed record SelfTestCase(
    string Id,
    string Title,
    bool   Passed,
    string Detail,
    long   ElapsedMs);
