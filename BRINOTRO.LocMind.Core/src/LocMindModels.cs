namespace BRINOTRO.LocMind.Core;

/// <summary>一条对话历史。</summary>
public sealed record ChatTurn(string Role, string Content);

/// <summary>一次模型准备的结果（下载 / 导入 / 内置快速模型）。</summary>
public sealed record ProvisionResult(
    bool Success,
    string Message,
    string? ModelPath = null,
    LocMindEndpoint? Endpoint = null,
    string? ErrorCode = null);

/// <summary>下载/导入进度（UI 绑定）。</summary>
public sealed record ProvisionProgress(
    double Percent,
    string Stage,
    string Message);

/// <summary>UI 提示消息（成功 / 失败）。</summary>
public sealed record LocMindToast(string Message, bool IsError = false);
