using System;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.TTNet.Config;

/// <summary>
/// TTNet00 权威选择配置。控制 Window 交互权威判定的行为参数：
/// 选择模式（Dynamic/AlwaysFollow/AlwaysLock）、
/// 各类输入行为下的锁持续时间（空闲超时）、
/// Win32 拖拽检测开关与轮询间隔、
/// 快速路径启停与速度快进阈值、
/// 多认领冲突时的日志限频间隔、
/// 以及无认领时的降级策略开关。
/// 部署阶段 C 时默认尽量保证低延迟和确定性，
/// 默认配置即可用于开发和测试。
/// </summary>
public sealed class TTNetAuthorityConfig
{
    /// <summary>
    /// Every default here already lies inside the range its setter clamps to, so ValidateAndRepair
    /// leaves an untouched instance unchanged.
    /// </summary>
    private int _idleTimeoutUserInteractionMs = 2000;
    private int _idleTimeoutGameMechanicsMs = 500;
    private int _idleTimeoutProgrammaticApiMs = 3000;
    private int _win32PollIntervalMs = 16;
    private int _fastPathMinIntervalMs = 16;
    private float _fastPathDeadZone = 0.005f;
    private int _claimRateLimitMs = 100;
    private int _manualLockWarningMinutes = 30;

    /// <summary>
    /// 权威选择模式。
    /// </summary>
    [JsonPropertyName("mode")]
    public AuthorityMode Mode { get; set; }

    /// <summary>
    /// AlwaysFollow 模式下跟随的目标 TTID。默认空字符串。
    /// </summary>
    [JsonPropertyName("alwaysFollowTtid")]
    public string AlwaysFollowTtid { get; set; } = string.Empty;

    /// <summary>
    /// 策略三的 Idle 超时，适用于用户键盘鼠标移动 Window。
    /// Window 被认领后保持锁定的时间窗口，超时后发送权利释放意图。
    /// 默认 2000ms。
    /// </summary>
    [JsonPropertyName("idleTimeoutUserInteractionMs")]
    public int IdleTimeoutUserInteractionMs
    {
        get => _idleTimeoutUserInteractionMs;
        // Out-of-range input is silently clamped, not rejected. For example, 50 becomes 500 and
        // 20000 becomes 10000.
        set => _idleTimeoutUserInteractionMs = Math.Clamp(value, 500, 10000);
    }

    /// <summary>
    /// 策略二的 Idle 超时，适用于游戏画面联动和视线追踪。
    /// 游戏逻辑触发的认领行为使用更激进的释放策略以保证画面移动速度。
    /// 默认 500ms。
    /// </summary>
    [JsonPropertyName("idleTimeoutGameMechanicsMs")]
    public int IdleTimeoutGameMechanicsMs
    {
        get => _idleTimeoutGameMechanicsMs;
        set => _idleTimeoutGameMechanicsMs = Math.Clamp(value, 100, 5000);
    }

    /// <summary>
    /// 策略一的 Idle 超时，适用于程序化 API（window.moveTo / 脚本）。
    /// 程序化同步主要用于 Window 编组，其对自己的操作通常会在短时间内连续发出，
    /// 默认值较长以避免同一批次内被误判为 Idle。
    /// </summary>
    [JsonPropertyName("idleTimeoutProgrammaticApiMs")]
    public int IdleTimeoutProgrammaticApiMs
    {
        get => _idleTimeoutProgrammaticApiMs;
        set => _idleTimeoutProgrammaticApiMs = Math.Clamp(value, 500, 30000);
    }

    /// <summary>
    /// 是否启用 Win32 消息级拖拽检测。
    /// 启用后，后台轮询线程以 Win32PollIntervalMs 间隔检查按键状态，
    /// 在拖拽期间保持高优先级锁，确保非火焰窗口拖拽时其他 Window 不会移动。
    /// 默认 true。
    /// </summary>
    [JsonPropertyName("win32DragDetection")]
    public bool Win32DragDetection { get; set; } = true;

    /// <summary>
    /// Win32 拖拽检测轮询间隔，单位 ms。合法范围 8–100。
    /// 推荐与屏幕刷新率对齐，60Hz 对应 16ms，144Hz 对应 8ms。
    /// </summary>
    [JsonPropertyName("win32PollIntervalMs")]
    public int Win32PollIntervalMs
    {
        get => _win32PollIntervalMs;
        set => _win32PollIntervalMs = Math.Clamp(value, 8, 100);
    }

    /// <summary>
    /// 启用配对模式的速度快速路径。
    /// 启用后，当 WindowMovedMessage 检测到当前帧是一个其他 WindowMovedMessage 的镜像恢复
    /// （Direction=Incoming + 幂等恢复特征 + 被一致认领），
    /// 会跳过完整的认领计算直接同步。默认 true。
    /// </summary>
    [JsonPropertyName("fastPathEnabled")]
    public bool FastPathEnabled { get; set; } = true;

    /// <summary>
    /// 快速路径所要求的最小移动间隔。
    /// 与上一个 WindowMovedMessage 的时间间隔若小于此值则不走快速路径，
    /// 而走正常的认领计算。避免误触发。
    /// </summary>
    [JsonPropertyName("fastPathMinIntervalMs")]
    public int FastPathMinIntervalMs
    {
        get => _fastPathMinIntervalMs;
        set => _fastPathMinIntervalMs = Math.Clamp(value, 8, 100);
    }

    /// <summary>
    /// 快速路径的死区半径。
    /// 只有移动量超过此值才生效快速路径，噪声或微抖动帧被忽略。
    /// 范围 0.0–0.05，默认 0.005。
    /// </summary>
    [JsonPropertyName("fastPathDeadZone")]
    public float FastPathDeadZone
    {
        get => _fastPathDeadZone;
        // The float clamp keeps the dead zone between 0 and 0.05. A value of 0 lets any nonzero
        // movement pass.
        set => _fastPathDeadZone = Math.Clamp(value, 0.0f, 0.05f);
    }

    /// <summary>
    /// 多认领时的碰撞日志输出限频，单位 ms。合法范围 50–1000。
    /// 在同一限频窗口内重复的碰撞只记录一次数据库日志，防止日志为碰撞主导。
    /// 默认 100。
    /// </summary>
    [JsonPropertyName("claimRateLimitMs")]
    public int ClaimRateLimitMs
    {
        get => _claimRateLimitMs;
        set => _claimRateLimitMs = Math.Clamp(value, 50, 1000);
    }

    /// <summary>
    /// 是否允许无认领时降级为全窗口移动。
    /// 无认领意味着无编组或无匹配规则，大多数场景应禁用以避免无关窗口被移动，
    /// 但对向 TTWT01 编组兼容（如 APPLICATION 后端）需要启用。
    /// 默认 true。
    /// </summary>
    [JsonPropertyName("fallbackToAcceptAll")]
    public bool FallbackToAcceptAll { get; set; } = true;

    /// <summary>
    /// 手动锁定状态闲置多久触发降级提示（分钟）。默认 30。
    /// 负值表示永不提示（存为 -1），其他值为触发阈值，范围 5–1440。
    /// </summary>
    [JsonPropertyName("manualLockWarningMinutes")]
    public int ManualLockWarningMinutes
    {
        get => _manualLockWarningMinutes;
        // Every negative input collapses to -1, the never-warn value. Positive values are clamped
        // to 5–1440, and zero is not negative, so it becomes 5.
        set => _manualLockWarningMinutes = value < 0 ? -1 : Math.Clamp(value, 5, 1440);
    }

    /// <summary>
    /// 校正超范围的字段到合法边界值。
    /// 由调用方在加载配置后显式调用，
    /// 不影响属性 setter 的行为。
    /// </summary>
    public void ValidateAndRepair()
    {
        // Assigning each backing field back through its own property re-applies the setter clamp.
        // This repairs values that reached the field without going through the setter, such as the
        // initializer defaults.
        IdleTimeoutUserInteractionMs = _idleTimeoutUserInteractionMs;
        IdleTimeoutGameMechanicsMs = _idleTimeoutGameMechanicsMs;
        IdleTimeoutProgrammaticApiMs = _idleTimeoutProgrammaticApiMs;
        Win32PollIntervalMs = _win32PollIntervalMs;
        FastPathMinIntervalMs = _fastPathMinIntervalMs;
        FastPathDeadZone = _fastPathDeadZone;
        ClaimRateLimitMs = _claimRateLimitMs;
        ManualLockWarningMinutes = _manualLockWarningMinutes;
        // AlwaysFollow 模式缺少跟随目标时回退到 Dynamic
        if (Mode == AuthorityMode.AlwaysFollow && string.IsNullOrWhiteSpace(AlwaysFollowTtid))
        {
            Mode = AuthorityMode.Dynamic;
        }

        // 去除首尾空白，null 归一为空字符串。
        AlwaysFollowTtid = AlwaysFollowTtid?.Trim() ?? string.Empty;
    }
}

/// <summary>
/// TTNet01 Relay 兜底配置。
/// 控制四种策略（NetworkRelay 中继分发、DirectForward 转发、
/// Diagnostic 诊断和 PullSync 拉取唤醒）的连接行为。
/// 采用先中继沟通再尝试 P2P 升级的模式：
/// 中继消息立即开始，与此同时在后台异步尝试直连。
/// 直连建立后中继保留作为备份通道，不阻塞消息传递。
///
/// 以下参数均在属性 setter 中进行防御性范围钳制，防止无利脏数据：
/// DirectConnectTimeoutMs 500–15000、
/// RelayConnectTimeoutMs 1000–10000、
/// P2pUpgradeDelayMs 0–60000、
/// RelayPort 1024–65535、
/// RelayBandwidthLimitMbps 0–100、
/// MaxConcurrentSessions 1–32、
/// RelayIdleTimeoutSec 30–600、
/// P2pUpgradeMaxRetries 0–5、
/// AqcBandwidthLimitMbps 0–1000、
/// AqcMaxSessionsOverride 0–32。
/// </summary>
public sealed class TTNetRelayConfig
{
    /// <summary>
    /// These four fields have no initializer, so they start at 0, which their setters treat as
    /// dynamic, unlimited or no override.
    /// </summary>
    private int _relayPort;
    private int _relayBandwidthLimitMbps;
    private int _aqcBandwidthLimitMbps;
    private int _aqcMaxSessionsOverride;
    private int _directConnectTimeoutMs = 3000;
    private int _relayConnectTimeoutMs = 5000;
    private int _p2pUpgradeDelayMs = 10000;
    private int _maxConcurrentSessions = 8;
    private int _relayIdleTimeoutSec = 120;
    private int _p2pUpgradeMaxRetries = 2;

    /// <summary>
    /// 直连 TCP 连接超时，单位 ms。控制对等节点 TcpClient 连接指定 IP:端口的超时时间。
    /// 默认 3000ms。与 <see cref="RelayConnectTimeoutMs"/> 配合实现直连优先的多线程并发沟通。
    /// </summary>
    [JsonPropertyName("directConnectTimeoutMs")]
    public int DirectConnectTimeoutMs
    {
        get => _directConnectTimeoutMs;
        set => _directConnectTimeoutMs = Math.Clamp(value, 500, 15000);
    }

    /// <summary>
    /// 中继主机的 TCP 连接超时，单位 ms。
    /// 与直连沟通并发，先谁通用谁。
    /// 默认 5000ms。
    /// </summary>
    [JsonPropertyName("relayConnectTimeoutMs")]
    public int RelayConnectTimeoutMs
    {
        get => _relayConnectTimeoutMs;
        set => _relayConnectTimeoutMs = Math.Clamp(value, 1000, 10000);
    }

    /// <summary>
    /// 中继通路建立后，后台尝试升级直连 P2P 的等待延时，单位 ms。
    /// 注意避且不能与 SmartSync 或 SWARM 同步子系统中的其他时间常量发生竞争冲突。
    /// 默认 10000ms（10 秒）。
    /// </summary>
    [JsonPropertyName("p2pUpgradeDelayMs")]
    public int P2pUpgradeDelayMs
    {
        get => _p2pUpgradeDelayMs;
        set => _p2pUpgradeDelayMs = Math.Clamp(value, 0, 60000);
    }

    /// <summary>
    /// 当前节点运行的中继监听端口。
    /// 当 <see cref="AllowActAsRelayHost"/> 为 true 时生效。
    /// 0 表示运行时动态分配，其他值为配置时固定值。
    /// 默认 0（动态）。
    /// </summary>
    [JsonPropertyName("relayPort")]
    public int RelayPort
    {
        get => _relayPort;
        // Zero is kept as the dynamic-port value, while 1–1023 are raised to 1024. Negative values
        // also clamp to 1024, not to 0.
        set => _relayPort = value == 0 ? 0 : Math.Clamp(value, 1024, 65535);
    }

    /// <summary>
    /// 当前节点作为中继主机时的整体带宽限制，单位 Mbps。
    /// 0 表示无限制。范围 0–100，超出范围时钳制到边界值。
    /// </summary>
    [JsonPropertyName("relayBandwidthLimitMbps")]
    public int RelayBandwidthLimitMbps
    {
        get => _relayBandwidthLimitMbps;
        set => _relayBandwidthLimitMbps = Math.Clamp(value, 0, 100);
    }

    /// <summary>
    /// 当前节点作为中继主机时的最大并发会话数量。
    /// 范围 1–32，默认 8。
    /// </summary>
    [JsonPropertyName("maxConcurrentSessions")]
    public int MaxConcurrentSessions
    {
        get => _maxConcurrentSessions;
        set => _maxConcurrentSessions = Math.Clamp(value, 1, 32);
    }

    /// <summary>
    /// 当前节点作为中继主机时，无活动会话的会话清理空闲超时，单位秒。
    /// 范围 30–600，默认 120。
    /// </summary>
    [JsonPropertyName("relayIdleTimeoutSec")]
    public int RelayIdleTimeoutSec
    {
        get => _relayIdleTimeoutSec;
        set => _relayIdleTimeoutSec = Math.Clamp(value, 30, 600);
    }

    /// <summary>
    /// 通过中继主机建立连接后，后台 P2P 升级失败时的最大重试次数。
    /// 重试期间保持中继通路可用。
    /// 范围 0–5，默认 2。
    /// </summary>
    [JsonPropertyName("p2pUpgradeMaxRetries")]
    public int P2pUpgradeMaxRetries
    {
        get => _p2pUpgradeMaxRetries;
        set => _p2pUpgradeMaxRetries = Math.Clamp(value, 0, 5);
    }

    /// <summary>
    /// 当 DirectForward 路径建立后，是否主动关闭 NetworkRelay 的中继连接以腾出资源。
    /// 只会在存在主活跃 DirectForward 路径时才生效（与 Relay 是备份关系）
    /// 默认 false（保持中继作为兜底备份）
    /// 生产环境可选开启以减少中继主机的并发压力。
    /// </summary>
    [JsonPropertyName("closeRelayOnP2pUpgrade")]
    public bool CloseRelayOnP2pUpgrade { get; set; } = false;

    /// <summary>
    /// TTAQC02 带宽限制，单位 Mbps。
    /// 优先级高于 <see cref="RelayBandwidthLimitMbps"/>。
    /// 0 表示遵循 <see cref="RelayBandwidthLimitMbps"/>，范围 0–1000。
    /// </summary>
    [JsonPropertyName("aqcBandwidthLimitMbps")]
    public int AqcBandwidthLimitMbps
    {
        get => _aqcBandwidthLimitMbps;
        set => _aqcBandwidthLimitMbps = Math.Clamp(value, 0, 1000);
    }

    /// <summary>
    /// TTAQC02 并发会话数量，优先级高于 <see cref="MaxConcurrentSessions"/>。
    /// 0 表示遵循 <see cref="MaxConcurrentSessions"/>，范围 0–32。
    /// </summary>
    [JsonPropertyName("aqcMaxSessionsOverride")]
    public int AqcMaxSessionsOverride
    {
        get => _aqcMaxSessionsOverride;
        set => _aqcMaxSessionsOverride = Math.Clamp(value, 0, 32);
    }

    /// <summary>
    /// 是否总是启用中继功能。关闭后直连与中继双方都不可用，仅用于分离网络环境测试。
    /// 默认 true。
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// 当前节点是否可以作为中继主机面向其他节点。
    /// 关闭后节点只做客户端而不会 启动中继监听，会阻断两台本机 Peer 通过 TTWork00
    /// 信令服务器发现对方但却无法直连时的中继路由。默认 true。
    /// </summary>
    [JsonPropertyName("allowActAsRelayHost")]
    public bool AllowActAsRelayHost { get; set; } = true;
    }

/// <summary>
/// TTCohort01 锁相环分级发送频率与体质逐出配置。
/// 控制 TTWork00 信令心跳的发送频率、逐出策略和体质缓存恢复参数。
///
/// 发送频率三级：
///   HighFreq（同 LAN 或输出源变化后 2 秒）→ BroadcastHighFreqMs，默认 100ms
///   MidFreq（Manual 锁成员 + 输出源空闲）→ BroadcastMidFreqMs，默认 500ms
///   LowFreq（Derived 锁成员 + 非 LAN）  → BroadcastLowFreqMs，默认 2000ms
/// KeepAlive 默认 5000ms，作为传输层 HDJS 的上层无差脏探测。
///
/// 以下参数均在 ValidateAndRepair() 中进行防御性范围校验：
///   BroadcastHighFreqMs 50–500
///   BroadcastMidFreqMs 200–2000
///   BroadcastLowFreqMs 1000–10000
///   KeepAliveIntervalMs 2000–30000
///   DegradedEvictSec 30–3600，-1 = 永不逐出
///   ReconnectWindowMultiplier 2–20
///   CacheValidHours 1–168（一周）
/// </summary>
public sealed class TTNetCohortConfig
{
    private int _broadcastHighFreqMs = 100;
    private int _broadcastMidFreqMs = 500;
    private int _broadcastLowFreqMs = 2000;
    private int _keepAliveIntervalMs = 5000;
    private int _degradedEvictSec = 300;
    private int _reconnectWindowMultiplier = 10;
    private int _cacheValidHours = 24;

    /// <summary>
    /// 高频广播间隔，单位 ms。同 LAN 或输出源变化后 2 秒的体质保活窗口使用，合法范围 50–500。
    /// 默认 100ms。
    /// </summary>
    [JsonPropertyName("broadcastHighFreqMs")]
    public int BroadcastHighFreqMs
    {
        get => _broadcastHighFreqMs;
        set => _broadcastHighFreqMs = Math.Clamp(value, 50, 500);
    }

    /// <summary>
    /// 中频广播间隔，单位 ms。Manual 锁成员且输出源空闲时使用，范围 200–2000。
    /// 默认 500ms。
    /// </summary>
    [JsonPropertyName("broadcastMidFreqMs")]
    public int BroadcastMidFreqMs
    {
        get => _broadcastMidFreqMs;
        set => _broadcastMidFreqMs = Math.Clamp(value, 200, 2000);
    }

    /// <summary>
    /// 低频广播间隔，单位 ms。Derived 锁成员且非 LAN 时使用，范围 1000–10000。
    /// 默认 2000ms。
    /// </summary>
    [JsonPropertyName("broadcastLowFreqMs")]
    public int BroadcastLowFreqMs
    {
        get => _broadcastLowFreqMs;
        set => _broadcastLowFreqMs = Math.Clamp(value, 1000, 10000);
    }

    /// <summary>
    /// HDJS 保活间隔，单位 ms。传输层 HDJS 的上层无差脏探测，合法范围 2000–30000。
    /// 默认 5000ms。
    /// </summary>
    [JsonPropertyName("keepAliveIntervalMs")]
    public int KeepAliveIntervalMs
    {
        get => _keepAliveIntervalMs;
        set => _keepAliveIntervalMs = Math.Clamp(value, 2000, 30000);
    }

    /// <summary>
    /// 体质逐出间隔，单位 秒。某 NodeId 存在于缓存中且超过此间隔一直不回归的"休眠成员"彻底逐出。
    /// 设为 -1 表示永不逐出。合法范围 30–3600。默认 300（5 分钟）。
    /// </summary>
    [JsonPropertyName("degradedEvictSec")]
    public int DegradedEvictSec
    {
        get => _degradedEvictSec;
        // Every negative input is stored as -1, meaning never evict. Zero is not negative, so it
        // becomes 30 instead of disabling eviction.
        set => _degradedEvictSec = value < 0 ? -1 : Math.Clamp(value, 30, 3600);
    }

    /// <summary>
    /// 重连识别窗口调节因子。从技能库存在时间窗口乘以此因子生成识别窗口。
    /// 范围 2–20，默认 10。
    /// </summary>
    [JsonPropertyName("reconnectWindowMultiplier")]
    public int ReconnectWindowMultiplier
    {
        get => _reconnectWindowMultiplier;
        set => _reconnectWindowMultiplier = Math.Clamp(value, 2, 20);
    }

    /// <summary>
    /// 体质缓存有效期，单位 小时。CohortRecord 和 MembershipCache 超过有效期后不再作为重连的合法前置身份。
    /// 范围 1–168（一周），默认 24 小时。
    /// </summary>
    [JsonPropertyName("cacheValidHours")]
    public int CacheValidHours
    {
        get => _cacheValidHours;
        set => _cacheValidHours = Math.Clamp(value, 1, 168);
    }

    /// <summary>
    /// 校正超范围的字段到合法边界值。
    /// 由调用方在加载配置后显式调用，不影响属性 setter 的行为。
    /// </summary>
    public void ValidateAndRepair()
    {
        BroadcastHighFreqMs = _broadcastHighFreqMs;
        BroadcastMidFreqMs = _broadcastMidFreqMs;
        BroadcastLowFreqMs = _broadcastLowFreqMs;
        KeepAliveIntervalMs = _keepAliveIntervalMs;
        DegradedEvictSec = _degradedEvictSec;
        ReconnectWindowMultiplier = _reconnectWindowMultiplier;
        CacheValidHours = _cacheValidHours;
    }
    }

/// <summary>
/// TTHealth01 主动健康检测配置。
/// 控制 RTT 滑动窗口大小、健康探测间隔、切换冷却和健康评分权重的测量与决策参数。
///
/// 以下参数均在 ValidateAndRepair() 中进行防御性范围校验：
///   RttWindowSize 3–20
///   HealthProbeIntervalMs 1000–60000
///   SwitchCooldownSec 5–300
///   ScoreWeightOnline 0.0–1.0
///   ScoreWeightLatency 0.0–1.0
/// </summary>
public sealed class TTNetHealthConfig
{
    private int _rttWindowSize = 5;
    private int _healthProbeIntervalMs = 5000;
    private int _switchCooldownSec = 30;
    private float _scoreWeightOnline = 0.5f;
    private float _scoreWeightLatency = 0.3f;

    /// <summary>
    /// RTT 滑动窗口大小。保留最近 RttWindowSize 次测量值计算 AvgRttMs，范围 3–20。
    /// 默认 5。
    /// </summary>
    [JsonPropertyName("rttWindowSize")]
    public int RttWindowSize
    {
        get => _rttWindowSize;
        set => _rttWindowSize = Math.Clamp(value, 3, 20);
    }

    /// <summary>
    /// 健康探测周期，单位 ms。合法范围 1000–60000。
    /// 默认 5000ms。
    /// </summary>
    [JsonPropertyName("healthProbeIntervalMs")]
    public int HealthProbeIntervalMs
    {
        get => _healthProbeIntervalMs;
        set => _healthProbeIntervalMs = Math.Clamp(value, 1000, 60000);
    }

    /// <summary>
    /// 切换冷却时间，单位 秒。冷却期内只记录切换建议。
    /// 范围 5–300，默认 30。
    /// </summary>
    [JsonPropertyName("switchCooldownSec")]
    public int SwitchCooldownSec
    {
        get => _switchCooldownSec;
        set => _switchCooldownSec = Math.Clamp(value, 5, 300);
    }

    /// <summary>
    /// Online 权重。HealthScore = ScoreWeightOnline × Online + ScoreWeightLatency × Latency。
    /// 范围 0.0–1.0，默认 0.5。
    /// </summary>
    [JsonPropertyName("scoreWeightOnline")]
    public float ScoreWeightOnline
    {
        get => _scoreWeightOnline;
        set => _scoreWeightOnline = Math.Clamp(value, 0.0f, 1.0f);
    }

    /// <summary>
    /// AvgRttMs Latency 组分权重。范围 0.0–1.0，默认 0.3。
    /// </summary>
    [JsonPropertyName("scoreWeightLatency")]
    public float ScoreWeightLatency
    {
        get => _scoreWeightLatency;
        set => _scoreWeightLatency = Math.Clamp(value, 0.0f, 1.0f);
    }

    /// <summary>
    /// 校正超范围的字段到合法边界值。
    /// </summary>
    public void ValidateAndRepair()
    {
        RttWindowSize = _rttWindowSize;
        HealthProbeIntervalMs = _healthProbeIntervalMs;
        SwitchCooldownSec = _switchCooldownSec;
        ScoreWeightOnline = _scoreWeightOnline;
        ScoreWeightLatency = _scoreWeightLatency;
    }
}

/// <summary>
/// 连接扩展配置。包含超时乘数、首次直连时间、HELLO 超时、重试退避等连接相关参数。
/// </summary>
public sealed class TTNetConnectionExtConfig
{
    private float _wanTimeoutMultiplier = 3f;
    private int _directFirstMs = 3000;
    private int _helloTimeoutMs = 4000;
    private int _connectRetryBaseMs = 500;
    private int _connectRetryMaxMs = 30000;

    /// <summary>
    /// 连接 WAN 超时乘数。由 NAT 推断层注入到连接超时，范围 1.0–5.0，默认 3.0。
    /// </summary>
    [JsonPropertyName("wanTimeoutMultiplier")]
    public float WanTimeoutMultiplier
    {
        get => _wanTimeoutMultiplier;
        // Clamped between 1.0 and 5.0, so a multiplier can never shorten a timeout or reach zero.
        set => _wanTimeoutMultiplier = Math.Clamp(value, 1.0f, 5.0f);
    }

    /// <summary>
    /// 零配置场景下首次直连尝试的超时时间，与 HELLO 超时独立于 WAN。
    /// 范围 500–10000ms，默认 3000ms。
    /// </summary>
    [JsonPropertyName("directFirstMs")]
    public int DirectFirstMs
    {
        get => _directFirstMs;
        set => _directFirstMs = Math.Clamp(value, 500, 10000);
    }

    /// <summary>
    /// HELLO 消息交换超时。范围 500–15000，默认 4000ms。
    /// </summary>
    [JsonPropertyName("helloTimeoutMs")]
    public int HelloTimeoutMs
    {
        get => _helloTimeoutMs;
        set => _helloTimeoutMs = Math.Clamp(value, 500, 15000);
    }

    /// <summary>
    /// 重试退避基础时间，单位 ms。范围 100–5000，默认 500ms。
    /// </summary>
    [JsonPropertyName("connectRetryBaseMs")]
    public int ConnectRetryBaseMs
    {
        get => _connectRetryBaseMs;
        set => _connectRetryBaseMs = Math.Clamp(value, 100, 5000);
    }

    /// <summary>
    /// 退避上限，单位 ms。范围 5000–300000，默认 30000ms。
    /// </summary>
    [JsonPropertyName("connectRetryMaxMs")]
    public int ConnectRetryMaxMs
    {
        get => _connectRetryMaxMs;
        set => _connectRetryMaxMs = Math.Clamp(value, 5000, 300000);
    }

    /// <summary>
    /// 校正超范围的字段到合法边界值。
    /// </summary>
    public void ValidateAndRepair()
    {
        WanTimeoutMultiplier = _wanTimeoutMultiplier;
        DirectFirstMs = _directFirstMs;
        HelloTimeoutMs = _helloTimeoutMs;
        ConnectRetryBaseMs = _connectRetryBaseMs;
        ConnectRetryMaxMs = _connectRetryMaxMs;
    }
}

/// <summary>
/// TTAQC02 自适应队列控制配置。
/// 控制 SMART02 中继连接上的同步帧发送频率根据网络质量动态调整。
///
/// 以下参数均在 ValidateAndRepair() 中进行防御性范围校验：
///   EvaluationIntervalMs 1000–30000
///   ExcellentSyncHz 1–60
///   GoodSyncHz 1–30
///   DegradedSyncHz 1–10
///   PoorSyncHz 0–5（0 表示完全不发送 SW01）
///   RelayThrottleHysteresisCycles 1–10
/// </summary>
public sealed class TTNetAqcConfig
{
    private int _evaluationIntervalMs = 5000;
    private int _excellentSyncHz = 10;
    private int _goodSyncHz = 5;
    private int _degradedSyncHz = 2;
    private float _poorSyncHz = 0.5f;
    private int _relayThrottleHysteresisCycles = 3;

    /// <summary>
    /// AQC 评估间隔，单位 ms。范围 1000–30000，默认 5000ms。
    /// </summary>
    [JsonPropertyName("evaluationIntervalMs")]
    public int EvaluationIntervalMs
    {
        get => _evaluationIntervalMs;
        set => _evaluationIntervalMs = Math.Clamp(value, 1000, 30000);
    }

    /// <summary>
    /// Excellent 质量下的 SW01 同步发送频率，单位 Hz。范围 1–60，默认 10Hz。
    /// RTT &lt; 80ms 且 Stability = Excellent 或 Good。
    /// </summary>
    [JsonPropertyName("excellentSyncHz")]
    public int ExcellentSyncHz
    {
        get => _excellentSyncHz;
        set => _excellentSyncHz = Math.Clamp(value, 1, 60);
    }

    /// <summary>
    /// Good 质量下的 SW01 同步发送频率，单位 Hz。范围 1–30，默认 5Hz。
    /// RTT &lt; 200ms 且 Stability = Excellent 或 Good。
    /// </summary>
    [JsonPropertyName("goodSyncHz")]
    public int GoodSyncHz
    {
        get => _goodSyncHz;
        set => _goodSyncHz = Math.Clamp(value, 1, 30);
    }

    /// <summary>
    /// Degraded 质量下的 SW01 同步发送频率，单位 Hz。范围 1–10，默认 2Hz。
    /// RTT 200–500ms。
    /// </summary>
    [JsonPropertyName("degradedSyncHz")]
    public int DegradedSyncHz
    {
        get => _degradedSyncHz;
        set => _degradedSyncHz = Math.Clamp(value, 1, 10);
    }

    /// <summary>
    /// Poor 质量下的 SW01 同步发送频率，单位 Hz。0 表示完全不发送同步帧。
    /// 范围 0–5，默认 0.5Hz。RTT &gt; 500ms。
    /// </summary>
    [JsonPropertyName("poorSyncHz")]
    public float PoorSyncHz
    {
        get => _poorSyncHz;
        // This is the only sync rate stored as a float, so a fractional rate like the default of
        // 0.5 Hz (one frame every 2 s) is possible. Zero stops sending.
        set => _poorSyncHz = Math.Clamp(value, 0f, 5f);
    }

    /// <summary>
    /// 启用中继 SW01 节流。控制同步发送频率是否根据 AQC 质量动态调整。
    /// 默认 true。
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// 启用 Degraded/Poor 时中继 SW01 节流。超过此阈值后自动降低中继连接上的 SW01 同步帧发送频率。
    /// 默认 true。
    /// </summary>
    [JsonPropertyName("relayThrottleOnDegraded")]
    public bool RelayThrottleOnDegraded { get; set; } = true;

    /// <summary>
    /// 中继 SW01 节流滞回周期数。质量变化后需要持续 N 个评估周期才应用节流调整。
    /// 范围 1–10，默认 3。
    /// </summary>
    [JsonPropertyName("relayThrottleHysteresisCycles")]
    public int RelayThrottleHysteresisCycles
    {
        get => _relayThrottleHysteresisCycles;
        set => _relayThrottleHysteresisCycles = Math.Clamp(value, 1, 10);
    }

    /// <summary>
    /// 校正超范围的字段到合法边界值。
    /// </summary>
    public void ValidateAndRepair()
    {
        EvaluationIntervalMs = _evaluationIntervalMs;
        ExcellentSyncHz = _excellentSyncHz;
        GoodSyncHz = _goodSyncHz;
        DegradedSyncHz = _degradedSyncHz;
        PoorSyncHz = _poorSyncHz;
        RelayThrottleHysteresisCycles = _relayThrottleHysteresisCycles;
    }
}

/// <summary>
/// TTWork00 信令中继 Hub 配置。
/// 控制张点端信令中继 Hub 的监听、认证、心跳和重连参数。
/// Hub 端：TCP 监听 7013 端口（可配置），高并发 32-64 连接，心跳 30s + 60s 超时，配置下发受白名单约束。
/// Peer 端：Hub 断连后切换到 Strategy D，重连采用指数退避：1s → 2s → 4s ... 30s。
///
/// 以下参数均在 ValidateAndRepair() 中进行防御性范围校验：
///   HubPort 1–65535（默认 7013）
///   MaxHubConnections 1–128（默认 32）
///   HeartbeatIntervalSec 10–300（默认 30）
///   HeartbeatTimeoutSec 30–600（默认 60）
///   PeerHintDeduplicateSec 1–60（默认 10）
///   ReconnectBaseMs 200–10000（默认 1000）
///   ReconnectMaxMs 5000–120000（默认 30000）
/// </summary>
public sealed class TTNetSignalHubConfig
{
    /// <summary>
    /// This starts at 0, which the setter keeps as the use-default-port value.
    /// </summary>
    private int _hubPort;
    private int _maxHubConnections = 32;
    private int _heartbeatIntervalSec = 30;
    private int _heartbeatTimeoutSec = 60;
    private int _peerHintDeduplicateSec = 10;
    private int _reconnectBaseMs = 1000;
    private int _reconnectMaxMs = 30000;

    /// <summary>
    /// 是否启用信令 Hub 功能。
    /// 关闭后禁用 Hub 监听，Peer 强制走 Strategy D。默认 true。
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Hub 监听端口。0 表示使用默认值 7013（TTWork00 建议端口）。
    /// 范围 0–65535，默认 0（使用 7013）。
    /// </summary>
    [JsonPropertyName("hubPort")]
    public int HubPort
    {
        get => _hubPort;
        // Zero is kept as the use-default-port value. Any negative value clamps to 1, not to 0.
        set => _hubPort = value == 0 ? 0 : Math.Clamp(value, 1, 65535);
    }

    /// <summary>
    /// Hub 最大并发连接数。范围 1–128，默认 32。
    /// </summary>
    [JsonPropertyName("maxHubConnections")]
    public int MaxHubConnections
    {
        get => _maxHubConnections;
        set => _maxHubConnections = Math.Clamp(value, 1, 128);
    }

    /// <summary>
    /// 心跳发送间隔，单位 秒。范围 10–300，默认 30。
    /// </summary>
    [JsonPropertyName("heartbeatIntervalSec")]
    public int HeartbeatIntervalSec
    {
        get => _heartbeatIntervalSec;
        set => _heartbeatIntervalSec = Math.Clamp(value, 10, 300);
    }

    /// <summary>
    /// 心跳超时判定时间，单位 秒。范围 30–600，默认 60。
    /// 必须大于 heartbeatIntervalSec。
    /// </summary>
    [JsonPropertyName("heartbeatTimeoutSec")]
    public int HeartbeatTimeoutSec
    {
        get => _heartbeatTimeoutSec;
        set => _heartbeatTimeoutSec = Math.Clamp(value, 30, 600);
    }

    /// <summary>
    /// PeerHint 去重窗口，单位 秒。范围 1–60，默认 10。
    /// 同一 NodeId 在此窗口内重复请求返回空列表。
    /// </summary>
    [JsonPropertyName("peerHintDeduplicateSec")]
    public int PeerHintDeduplicateSec
    {
        get => _peerHintDeduplicateSec;
        set => _peerHintDeduplicateSec = Math.Clamp(value, 1, 60);
    }

    /// <summary>
    /// Peer 端重连基础等待时间，单位 ms。采用指数退避。范围 200–10000，默认 1000。
    /// </summary>
    [JsonPropertyName("reconnectBaseMs")]
    public int ReconnectBaseMs
    {
        get => _reconnectBaseMs;
        set => _reconnectBaseMs = Math.Clamp(value, 200, 10000);
    }

    /// <summary>
    /// Peer 端重连最大等待时间，单位 ms。范围 5000–120000，默认 30000。
    /// </summary>
    [JsonPropertyName("reconnectMaxMs")]
    public int ReconnectMaxMs
    {
        // The ranges of the base and maximum reconnect times overlap between 5000 and 10000, so
        // the base can exceed the maximum. For example, a base of 10000 with a maximum of 5000 is
        // accepted.
        get => _reconnectMaxMs;
        set => _reconnectMaxMs = Math.Clamp(value, 5000, 120000);
    }

    /// <summary>
    /// Hub 不可用时降级到 Strategy D（本地 Cohort + Relay + DirectForward）。
    /// 默认 true。关闭后 Hub 不可用仅导致本地同步失败，
    /// Strategy D 降级路径保证 Hub 故障不阻断局域网同步。
    /// </summary>
    [JsonPropertyName("fallbackToStrategyD")]
    public bool FallbackToStrategyD { get; set; } = true;

    /// <summary>
    /// 是否接受 Hub 的配置下发应用。
    /// 默认 true。当 Hub 侧下发并发策略适配指令时应用。
    /// </summary>
    [JsonPropertyName("acceptConfigPush")]
    public bool AcceptConfigPush { get; set; } = true;

    /// <summary>
    /// 校正超范围的字段到合法边界值。
    /// 由调用方在加载配置后显式调用，不影响属性 setter 的行为。
    /// </summary>
    public void ValidateAndRepair()
    {
        HubPort = _hubPort;
        MaxHubConnections = _maxHubConnections;
        HeartbeatIntervalSec = _heartbeatIntervalSec;
        HeartbeatTimeoutSec = _heartbeatTimeoutSec;
        PeerHintDeduplicateSec = _peerHintDeduplicateSec;
        ReconnectBaseMs = _reconnectBaseMs;
        ReconnectMaxMs = _reconnectMaxMs;

        // 心跳超时必须大于心跳间隔
        if (HeartbeatTimeoutSec <= HeartbeatIntervalSec)
        {
            // Raises the timeout to at least 30 seconds above the interval, so the heartbeat
            // timeout is always greater than the heartbeat interval. With the maximum interval of
            // 300 this gives 330, which is still within the 600 cap. The clamp only matters if the
            // bounds change.
            HeartbeatTimeoutSec = Math.Clamp(HeartbeatIntervalSec + 30, 30, 600);
        }
    }
}
