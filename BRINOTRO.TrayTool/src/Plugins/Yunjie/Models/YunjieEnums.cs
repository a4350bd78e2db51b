namespace BRINOTRO.TrayTool.Plugins.Yunjie.Models
{
    /// <summary>收编副本的格式（md / txt / json）。</summary>
    public enum HarvestFormat { Markdown, PlainText, Json }

    /// <summary>书稿的取得通道。</summary>
    public enum HarvestChannel { SessionApi, DownloadIntercept, LocalSeed }

    /// <summary>板块类别。</summary>
    public enum SectionKind { Primary, Knowledge, Material, Auth, Downstream, Handoff }
}

namespace BRINOTRO.TrayTool.Plugins.Yunjie
{
    /// <summary>登录态探针结论。</summary>
    public enum YunjieSessionState { Unknown, SignedIn, SignedOut }
}

namespace BRINOTRO.TrayTool.Plugins.Yunjie.Services
{
    /// <summary>
    /// Pass is the zero value, so a default-initialized status reads as Pass, not Fail.
    /// </summary>
    public enum YunjieTestStatus { Pass, Warn, Fail }

    /// <summary>工作流出口（收编之后的下游）。</summary>
    internal interface IYunjieWorkflowSink
    {
        string Id { get; }
        string DisplayName { get; }
        bool IsAvailable { get; }
    }
}
