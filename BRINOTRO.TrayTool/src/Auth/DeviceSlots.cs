namespace BRINOTRO.TrayTool.Auth;

/// <summary>
/// LicenseStatusResponse 内嵌的设备槽信息。
/// 对应 D1 headless 协议 docs/D1_API_CONTRACT.md §3.1 的 device_slots 字段。
/// </summary>
public sealed record DeviceSlots(int Used, int Limit);
