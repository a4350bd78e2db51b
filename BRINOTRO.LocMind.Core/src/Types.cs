namespace BRINOTRO.LocMind.Core;

/// <summary>
/// Smart LocalMind 状态机：统一状态词汇
/// </summary>
public enum LocMindState
{
    NotConfigured,   // 未配置
    RuntimeMissing,  // 未安装运行时
    ModelMissing,    // 未选择模型
    Stopped,         // 已停止
    Starting,        // 启动中
    Running,         // 运行中
    Stopping,        // 停止中
    Error,           // 错误
    Faulted = Error, // 托盘侧对异常停止的叫法
    Downloading,     // 下载中（托盘菜单着色）
    ClawInstalling   // 组件安装中（托盘菜单着色）
}

/// <summary>
/// Tiers run from least to most capable hardware, so the declared order matters if values are
/// compared.
/// </summary>
public enum HardwareTier
{
    Limited,
    Entry,
    Light,
    Balanced,
    Flagship
}

/// <summary>
/// Levels run from worst to best fit; code that compares them depends on this order.
/// </summary>
public enum FitLevel
{
    TooLarge,   // 无法运行
    Tight,      // 勉强
    Runnable,   // 可运行
    Balanced = Runnable, // 可运行即均衡（挑选已安装模型的门槛）
    Smooth,     // 流畅
    Perfect     // 最佳
}

public enum DownloadStatus
{
    Queued,
    Downloading,
    Paused,
    Verifying,
    Completed,
    Failed,
    Canceled
}

public enum DownloadKind
{
    Model,
    Runtime,
    Other
}

public enum ModelRole
{
    Companion,
    Assistant,
    Reasoning,
    Coding,
    Light
}

public enum RecommendationGoal
{
    Companion,
    Balanced,
    Quality,
    Light,
    Reasoning
}
