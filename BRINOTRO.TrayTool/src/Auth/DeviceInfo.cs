using System;

namespace BRINOTRO.TrayTool.Auth;

/// <summary>
/// 单个已绑定设备的简要信息。
///
/// 字段说明:
///   RegId       注册表 GUID(MachineGuid),作为设备唯一标识
///   DeviceName  用户设置的设备昵称(可选,可能为空)
///   OsInfo      操作系统版本(如 "Windows 11 Pro 22H2")
///   IsVm        是否虚拟机(VM 设备算入 Limit 槽限制 — 与 ListMachineBindings 同语义)
///   BoundAt     设备绑定时间(本地时区 DateTime,由客户端解析 server 的 ISO8601 UTC)
///   LastSeenAt  最近一次心跳/访问时间(本地时区)
///   IsActive    是否活跃(未被踢下线);不活跃设备仍占 Limit 槽
/// </summary>
public sealed record DeviceInfo(
    string RegId,
    string DeviceName,
    string OsInfo,
    bool IsVm,
    DateTime BoundAt,
    DateTime LastSeenAt,
    bool IsActive
);
