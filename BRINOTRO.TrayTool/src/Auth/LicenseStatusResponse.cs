namespace BRINOTRO.TrayTool.Auth;

/// <summary>
/// POST /license/status 响应体。
///
/// Status 取值（D1 §3.1）:
///   valid          许可有效可用
///   invalid        不可用（token 错误 / 已吊销 / 设备满）
///   trial          试用期
///   unknown        LocMind 端信息不可用，gateway 转 unverified 兜底
///
/// Code 用于 sell-site 端按钮映射，与 license-status-enums.ts 镜像：
///   LICENSE_VALID / LICENSE_EXPIRED / TRIAL_EXPIRED / INVALID_TOKEN
///   QR_NOT_SCANNED / DEVICE_LIMIT_REACHED / CHARACTER_MISMATCH
///   LICENSE_SERVER_UNAVAILABLE / MALFORMED_REQUEST / *_UNAVAILABLE
///
/// 约束：
///   - Code 非空 ⇒ Code 在 known enum 内（gateway 反序列化层兜底校验）
///   - 反序列化必须对未知字段忽略，前向兼容
/// </summary>
public sealed record LicenseStatusResponse(
    string Status,
    string Code,
    string Edition,
    string CharacterId,
    DeviceSlots DeviceSlots,
    int? GraceDaysRemaining,
    bool IsSoftWarning,
    string UnfreezeUrl,
    string Message
);
