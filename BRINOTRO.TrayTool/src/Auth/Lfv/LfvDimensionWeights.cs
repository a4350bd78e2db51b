namespace BRINOTRO.TrayTool.Auth.Lfv;

// ===============================================================
// P2A-3 | LFV 7D 设备指纹维度权重
// ===============================================================

/// <summary>
/// 7D 指纹维度权重定义（单一来源，与规范 §3.2 保持一致）。
/// 权重之和 = 1.0，相似度 = 命中权重之和。
/// </summary>
internal static class LfvDimensionWeights
{
    /// <summary>
    /// 每维度权重（索引顺序与 <see cref="LfvFingerprintResult.Dimensions"/> 对应）。
    /// 静态构造器断言：权重列表必须以 1.0 为和，否则抛出异常（防止配置错误悄悄上线）。
    /// </summary>
    public static readonly double[] Weights =
    [
        0.25, // [0] MachineGuid        — 最稳定硬件根标识
        0.20, // [1] MotherboardSerial  — 物理主板序列号
        0.20, // [2] CpuId              — 处理器唯一标识
        0.10, // [3] OsVersion          — 操作系统版本
        0.05, // [4] Username           — 登录用户名（DevBox 不同用户分别注册，不亲共享）
        0.15, // [5] DiskSerial         — 系统盘序列号
        0.05, // [6] MacAddress         — 主网卡 MAC 地址
    ];

    // 静态构造器：确保权重之和精确等于 1.0（早期配置错误的防卫）
    static LfvDimensionWeights()
    {
        // Floating-point addition is inexact, so the sum is compared with a 1e-9 tolerance. A
        // failure here becomes a TypeInitializationException on first use of Weights.
        double sum = Weights.Sum();
        if (Math.Abs(sum - 1.0) > 1e-9)
            throw new InvalidOperationException(
                $"LFV 维度权重之和必须为 1.0，当前为 {sum:F4}");
    }
}
