using System.Linq;
namespace BRINOTRO.TrayTool.Auth.Lfv;

// ============================================================
// P2A-2 | LFV 区块数据模型
// ============================================================

/// <summary>
/// LFV 区块数据传输对象（Data Transfer Object）。
///
/// 对应 256 字节二进制区块格式（便携版对齐）。
/// 各字段含义和偏移量见 docs/brinotro-lfv-v2.0-spec.md §4.1。
/// </summary>
public sealed class LfvBlock
{
    /// <summary>区块二进制长度（字节）。</summary>
    public const int Size = 256;

    /// <summary>固定魔数：0x4C465631（"LFV1"）。</summary>
    public const uint MagicValue = 0x4C46_5631;

    /// <summary>当前区块格式版本。</summary>
    public const ushort CurrentBlockVersion = 256;

    // ---- 区块头 ----

    /// <summary>魔数，必须等于 <see cref="MagicValue"/>。</summary>
    public uint Magic { get; set; }

    /// <summary>区块格式版本（当前为 256）。</summary>
    public ushort BlockVersion { get; set; }

    /// <summary>区块序列号，基线（激活初始化）为 1，单调递增。</summary>
    public uint BlockSequence { get; set; }

    /// <summary>本地 UTC Unix 时间戳（毫秒），见 DD-007 行为细节。</summary>
    public long BlockTimestamp { get; set; }

    /// <summary>单调时钟快照（Rev2 fix SEC-R3-001）；Stopwatch.GetTimestamp() 原始值；老区块为 0。</summary>
    public long MonoElapsed { get; set; }

    // ---- 载荷摘要 ----

    /// <summary>版本代码：0=Standard，1=Tactical，2=Promo/Evaluation。</summary>
    public byte EditionCode { get; set; }

    /// <summary>激活时锁定的宽限期天数快照（YP-028 Rev2-009）；Promo=0。</summary>
    public ushort GraceConfigDays { get; set; }

    /// <summary>设备 7D 指纹的 SHA3-256 哈希（32 字节）。</summary>
    public byte[] DeviceFpHash { get; set; } = new byte[32];

    /// <summary>前一区块 256 字节的 SHA3-256 哈希（32 字节）；基线为全零。</summary>
    public byte[] PrevBlockHash { get; set; } = new byte[32];

    /// <summary>许可证 ID 的 SHA3-256 哈希（32 字节）。</summary>
    public byte[] LicenseIdHash { get; set; } = new byte[32];

    /// <summary>载荷签名字段的 SHA3-256 哈希（32 字节）。</summary>
    public byte[] PayloadHash { get; set; } = new byte[32];

    // ---- 完整性保护 ----

    /// <summary>本区块内容的 HMAC-SHA3-256 签名（32 字节）。</summary>
    public byte[] BlockSignature { get; set; } = new byte[32];

    /// <summary>前 byte 196 字节（byte 0~195）的 CRC32 校验值（byte 196~199）。</summary>
    public uint BlockCrc32 { get; set; }

    // ---- 展开属性（便于引擎 / 调试器使用） ----

    /// <summary>将 <see cref="EditionCode"/> 解析为版本枚举。</summary>
    public LfvEdition Edition => (LfvEdition)EditionCode;

    /// <summary>本区块的创建时间（UTC 读取自 <see cref="BlockTimestamp"/> 毫秒值）。</summary>
    public DateTime TimestampUtc =>
        DateTimeOffset.FromUnixTimeMilliseconds(BlockTimestamp).UtcDateTime;

    /// <summary>是否为基线区块（sequence == 1 且 prevHash 全零）。</summary>
    public bool IsGenesis =>
        BlockSequence == 1 &&
        PrevBlockHash.All(b => b == 0);
}
