/*
 * Keeps an append-only file of fixed 256-byte signed blocks in the user's application-data folder,
 * plus a seven-line snapshot of fingerprint dimension values. WriteGenesisBlock starts a chain at
 * sequence 1 by replacing the file. AppendAnchorBlock links each new block to the SHA3-256 hash of
 * the previous serialized block, and once 512 readable blocks exist it trims the chain to its last
 * 256. Each block carries a SHA3-256 hash of its first 125 bytes, a signature of that hash under
 * kLfv, and a CRC-32 over bytes 0–251. VerifyLatestBlock and VerifyAll read blocks back and
 * recheck those layers. Every write goes to a temporary file that is then moved over the chain
 * file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BRINOTRO.TrayTool.Auth.Lfv;

/// <summary>
/// Phase 1 续跑证明链存储。
/// 链文件 %APPDATA%\BRINOTRO\lfv\lfv_chain.bin，固定 256B 块 + CRC-32 + HMAC-SHA3 签名。
/// 滚动截断：满 512 块时保留最后 256 块。
/// </summary>
public static class LfvChainStore
{
    private static readonly string ChainDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRINOTRO", "lfv");

    private static readonly string ChainPath =
        Path.Combine(ChainDir, "lfv_chain.bin");

    // 维度快照：最近一次签发/截断期间收集的 7D 指纹原文，
    // 供崩溃恢复时重建 DimensionValues（DimensionValues 不持久化于标准块格式）。
    // 文件格式：7 行 UTF-8，第 i 行对应第 i+1 维原文。
    private static readonly string DimSnapshotPath =
        Path.Combine(ChainDir, "lfv_fp_dims.bin");

    /// <summary>
    /// Besides the number of blocks kept after trimming, this value is used as the serialized block
    /// size in bytes everywhere in the class. Changing it therefore changes the on-disk layout and
    /// all offsets.
    /// </summary>
    private const int TrimKeepBlocks = 256;
    /// <summary>
    /// Trimming starts when the readable block count reaches this value, not when it exceeds it.
    /// </summary>
    private const int MaxChainBlocks = 512;

    // ── CRC-32 表（非密码学，用于块完整性锚定） ──────────────────────────
    private static readonly uint[] _crcTable = BuildCrcTable();

    // ── 公开方法 ─────────────────────────────────────────────────────────

    /// <summary>读取全链所有块（容忍损坏：损坏块跳过）。</summary>
    public static List<LfvBlock> ReadAll()
    {
        var result = new List<LfvBlock>();
        if (!File.Exists(ChainPath)) return result;

        try
        {
            var raw = File.ReadAllBytes(ChainPath);
            // Integer division ignores a partial tail. For example, a 1,300-byte file gives 5
            // blocks, and its last 20 bytes are never read.
            int count = raw.Length / TrimKeepBlocks;
            for (int i = 0; i < count; i++)
            {
                // Deserialize rejects only blocks with a wrong magic value or a short read, so the
                // returned list can have gaps in its sequence numbers.
                var block = Deserialize(raw, i * TrimKeepBlocks);
                if (block != null)
                    result.Add(block);
                // 损坏的块跳过（不中断读取，容忍尾部部分写入）
            }
        }
        catch (Exception ex)
        {
            Utils.Logger.Error($"[LfvChainStore] 读取链失败: {ex.Message}", nameof(ReadAll));
        }

        return result;
    }

    /// <summary>读取最新块（链的尾部）。无链返回 null。</summary>
    public static LfvBlock? ReadLatest()
    {
        if (!File.Exists(ChainPath)) return null;

        try
        {
            using var fs = new FileStream(ChainPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (fs.Length < TrimKeepBlocks) return null;

            var buf = new byte[TrimKeepBlocks];
            // Only the last 256 bytes are read, so a damaged tail block makes this method return
            // null even when earlier blocks are intact.
            fs.Seek(-TrimKeepBlocks, SeekOrigin.End);
            if (fs.Read(buf, 0, TrimKeepBlocks) != TrimKeepBlocks) return null;

            return Deserialize(buf, 0);
        }
        catch (Exception ex)
        {
            Utils.Logger.Error($"[LfvChainStore] 读取最新块失败: {ex.Message}", nameof(ReadLatest));
            return null;
        }
    }

    /// <summary>
    /// 写创世块（seq=1）。首次安装或链文件不存在时调用。
    /// edition/graceConfigDays 记入块；后续锚定块继承自创世块。
    /// </summary>
    public static void WriteGenesisBlock(
        LfvInitMaterials materials,
        LfvFingerprintResult fp,
        byte[] kLfv,
        long nvsAnchorTimestampMs,
        long monoElapsedMs)
    {
        EnsureDirectory();

        var block = new LfvBlock
        {
            Magic            = 0x4C465631,
            BlockVersion     = 0x0100,
            BlockSequence    = 1,
            BlockTimestamp   = nvsAnchorTimestampMs,
            MonoElapsed      = monoElapsedMs,
            PrevBlockHash    = new byte[32],          // 创世块前驱为空
            DeviceFpHash     = fp.FingerprintHash,
            LicenseIdHash    = ComputeSha3_256(materials.LicenseId),
            EditionCode      = materials.EditionCode,
            GraceConfigDays  = materials.GraceConfigDays,
        };

        FillHashesAndSignature(block, kLfv);
        // Overwrite mode replaces any existing chain file with this single block.
        WriteBlockAtomically(block, overwrite: true);

        // 持久化维度快照，供崩溃恢复重建 DimensionValues
        PersistDimensionSnapshot(fp.DimensionValues);

        Utils.Logger.Info($"[LfvChainStore] 创世块已写入 seq=1 edition={block.Edition} grace={block.GraceConfigDays}d", nameof(WriteGenesisBlock));
    }

    /// <summary>
    /// 追加锚点块（心跳 / exit 时调用）。
    /// 若块数已达 MaxChainBlocks，先自动滚动截断再追加。
    /// </summary>
    public static void AppendAnchorBlock(
        LfvBlock prevBlock,
        LfvFingerprintResult fp,
        byte[] kLfv,
        long nowUtcMs,
        long monoElapsedMs,
        byte editionCode,
        ushort graceConfigDays)
    {
        EnsureDirectory();

        // 滚动截断：块数超上限时保留末尾 TrimKeepBlocks 块
        var allBlocks = ReadAll();
        // Only blocks that deserialize are counted, so skipped blocks do not bring the trim
        // closer.
        if (allBlocks.Count >= MaxChainBlocks)
        {
            Utils.Logger.Info($"[LfvChainStore] 链长度达上限 {MaxChainBlocks}，执行滚动截断保留 {TrimKeepBlocks} 块", nameof(AppendAnchorBlock));
            TrimChain(allBlocks, kLfv);

            // allBlocks 已被截断覆盖，prevBlock 必须是截断后的新最后一块
            prevBlock = ReadLatest()!;
        }

        var block = new LfvBlock
        {
            Magic           = 0x4C465631,
            BlockVersion    = 0x0100,
            BlockSequence   = prevBlock.BlockSequence + 1,
            BlockTimestamp  = nowUtcMs,
            MonoElapsed     = monoElapsedMs,
            PrevBlockHash   = ComputeBlockHash(prevBlock),  // 链接前块
            DeviceFpHash    = fp.FingerprintHash,
            LicenseIdHash   = prevBlock.LicenseIdHash,       // 沿用创世块的 License 绑定
            EditionCode     = editionCode,                    // 沿用创世块的版本码
            GraceConfigDays = graceConfigDays,                // 沿用创世块的宽限天数
        };

        FillHashesAndSignature(block, kLfv);
        WriteBlockAtomically(block, overwrite: false);

        PersistDimensionSnapshot(fp.DimensionValues);

        Utils.Logger.Debug($"[LfvChainStore] 锚点块已追加 seq={block.BlockSequence}", nameof(AppendAnchorBlock));
    }

    /// <summary>验证最新块的签名和 CRC（快速自检，每次启动也执行）。</summary>
    public static bool VerifyLatestBlock(byte[] kLfv)
    {
        var block = ReadLatest();
        if (block == null) return false;

        // Re-serializing the parsed block reproduces bytes 0–251 and the stored CRC field, so the
        // CRC check detects changes to any field read into the block.
        var raw = Serialize(block);
        if (!VerifyCrc32(raw)) return false;

        var payloadHash = ComputePayloadHash(raw);
        if (!payloadHash.SequenceEqual(block.PayloadHash)) return false;

        var expectedSig = LfvDeviceFingerprint7D.ComputeHmacSha3_256(block.PayloadHash, kLfv);
        return expectedSig.SequenceEqual(block.BlockSignature);
    }

    /// <summary>验证完整链（安装期和授权期完整性检查）。</summary>
    public static LfvChainVerifyReport VerifyAll(byte[] kLfv)
    {
        var blocks = ReadAll();
        if (blocks.Count == 0)
            return new LfvChainVerifyReport(false, 0, 0, -1, "链文件不存在或为空");

        int validCount = 0;
        int firstBadSeq = -1;
        byte[]? prevRaw = null;

        // The checks run in the order CRC, payload hash, signature, link, and the first failure
        // stops the loop. validCount therefore counts only the leading run of good blocks.
        for (int i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            var raw = Serialize(block);

            // CRC-32
            if (!VerifyCrc32(raw))
            {
                if (firstBadSeq < 0) firstBadSeq = (int)block.BlockSequence;
                break;
            }

            // PayloadHash（确保载荷未被篡改后重算了 CRC）
            var payloadHash = ComputePayloadHash(raw);
            if (!payloadHash.SequenceEqual(block.PayloadHash))
            {
                if (firstBadSeq < 0) firstBadSeq = (int)block.BlockSequence;
                break;
            }

            // HMAC 签名
            var expectedSig = LfvDeviceFingerprint7D.ComputeHmacSha3_256(block.PayloadHash, kLfv);
            if (!expectedSig.SequenceEqual(block.BlockSignature))
            {
                if (firstBadSeq < 0) firstBadSeq = (int)block.BlockSequence;
                break;
            }

            // PrevBlockHash 链式校验（第二块起）
            if (i > 0 && prevRaw != null)
            {
                var expectedPrev = ComputeSha3_256(prevRaw);
                if (!expectedPrev.SequenceEqual(block.PrevBlockHash))
                {
                    if (firstBadSeq < 0) firstBadSeq = (int)block.BlockSequence;
                    break;
                }
            }

            validCount++;
            prevRaw = raw;
        }

        // Example: with 10 blocks and a bad signature at seq 4, validCount is 3, firstBadSeq is 4
        // and intact is false.
        bool intact = firstBadSeq < 0 && validCount == blocks.Count;
        string msg = intact
            ? $"链完整，共 {validCount} 块"
            : $"链损坏：{validCount} 块正常，首个损坏块 seq={firstBadSeq}";

        return new LfvChainVerifyReport(intact, blocks.Count, validCount, firstBadSeq, msg);
    }

    /// <summary>
    /// 读取最近一次持久化的 7D 指纹维度快照。
    /// 若快照不存在（首次进程、手动删除）返回 null，由调用方降级处理。
    /// </summary>
    public static string[]? LoadDimensionSnapshot()
    {
        try
        {
            if (!File.Exists(DimSnapshotPath)) return null;
            var lines = File.ReadAllLines(DimSnapshotPath, Encoding.UTF8);
            // Any line count other than seven is treated as no snapshot.
            return lines.Length == 7 ? lines : null;
        }
        catch { return null; }
    }

    private static void PersistDimensionSnapshot(string[] dims)
    {
        try
        {
            // The snapshot is overwritten after every block write. A failure here is only logged,
            // because the block has already been written.
            File.WriteAllLines(DimSnapshotPath, dims, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            Utils.Logger.Warning($"[LfvChainStore] 维度快照持久化失败: {ex.Message}", nameof(PersistDimensionSnapshot));
        }
    }

    // ── 序列化 / 反序列化 ────────────────────────────────────────────────

    private static byte[] Serialize(LfvBlock b)
    {
        // Fields are written little-endian into a fixed 256-byte buffer. The CRC field receives
        // whatever value the object currently holds, so callers that need a fresh CRC call
        // SetCrc32 on the result.
        var buf = new byte[TrimKeepBlocks];
        using var ms = new MemoryStream(buf);
        using var bw = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true);

        bw.Write(b.Magic);                          // +4
        bw.Write(b.BlockVersion);                   // +2
        bw.Write(b.BlockSequence);                  // +4
        bw.Write(b.BlockTimestamp);                 // +8
        bw.Write(b.MonoElapsed);                    // +8
        bw.Write(b.PrevBlockHash);                  // +32
        bw.Write(b.DeviceFpHash);                   // +32
        bw.Write(b.LicenseIdHash);                  // +32
        bw.Write(b.EditionCode);                    // +1
        bw.Write(b.GraceConfigDays);                // +2
        // 至此已写 4+2+4+8+8+32+32+32+1+2 = 125B
        bw.Write(b.PayloadHash);                    // +32 = 157
        bw.Write(b.BlockSignature);                 // +32 = 189
        // This writes 256 − 189 − 4 = 63 zero bytes, which places the CRC at offset 252.
        bw.Write(new byte[TrimKeepBlocks - 189 - 4]); // 保留 63B
        bw.Write(b.BlockCrc32);                     // +4 → 256

        return buf;
    }

    private static LfvBlock? Deserialize(byte[] raw, int offset)
    {
        // The bounds check lets a partial trailing block return null instead of throwing.
        if (offset + TrimKeepBlocks > raw.Length) return null;

        try
        {
            using var ms = new MemoryStream(raw, offset, TrimKeepBlocks, writable: false);
            using var br = new BinaryReader(ms, Encoding.UTF8, leaveOpen: true);

            var block = new LfvBlock
            {
                Magic           = br.ReadUInt32(),
                BlockVersion    = br.ReadUInt16(),
                BlockSequence   = br.ReadUInt32(),
                BlockTimestamp  = br.ReadInt64(),
                MonoElapsed     = br.ReadInt64(),
                PrevBlockHash   = br.ReadBytes(32),
                DeviceFpHash    = br.ReadBytes(32),
                LicenseIdHash   = br.ReadBytes(32),
                EditionCode     = br.ReadByte(),
                GraceConfigDays = br.ReadUInt16(),
                PayloadHash     = br.ReadBytes(32),
                BlockSignature  = br.ReadBytes(32),
            };
            // skip 63B reserved
            br.ReadBytes(256 - 189 - 4);
            block.BlockCrc32 = br.ReadUInt32();

            // The magic value is the only check made while reading. CRC, payload hash and
            // signature are checked only by the Verify methods.
            return block.Magic == 0x4C465631 ? block : null;
        }
        catch { return null; }
    }

    // ── 块构建工具 ────────────────────────────────────────────────────────

    private static void FillHashesAndSignature(LfvBlock block, byte[] kLfv)
    {
        // PayloadHash = SHA3-256(block[0..124])
        var payload = new byte[125];
        // This 125-byte buffer must match the first 125 bytes of Serialize field for field,
        // because ComputePayloadHash hashes raw[..125] during verification. Adding or reordering a
        // field in one method without the other makes every block fail verification.
        using var ms = new MemoryStream(payload);
        using var bw = new BinaryWriter(ms);
        bw.Write(block.Magic);
        bw.Write(block.BlockVersion);
        bw.Write(block.BlockSequence);
        bw.Write(block.BlockTimestamp);
        bw.Write(block.MonoElapsed);
        bw.Write(block.PrevBlockHash);
        bw.Write(block.DeviceFpHash);
        bw.Write(block.LicenseIdHash);
        bw.Write(block.EditionCode);
        bw.Write(block.GraceConfigDays);
        // 已写 4+2+4+8+8+32+32+32+1+2 = 125B；PayloadHash 覆盖 [0..124]（125B)

        block.PayloadHash      = ComputeSha3_256(payload);
        // The signature depends on kLfv through LfvDeviceFingerprint7D.ComputeHmacSha3_256. Blocks
        // written under one key fail the signature check under another.
        block.BlockSignature   = LfvDeviceFingerprint7D.ComputeHmacSha3_256(block.PayloadHash, kLfv);
    }

    private static void SetCrc32(byte[] buf)
    {
        // The CRC covers the payload, hash, signature and reserved bytes (0–251) and is stored
        // little-endian in bytes 252–255.
        uint crc = Crc32(buf, 0, 252);
        buf[252] = (byte)(crc & 0xFF);
        buf[253] = (byte)((crc >> 8) & 0xFF);
        buf[254] = (byte)((crc >> 16) & 0xFF);
        buf[255] = (byte)((crc >> 24) & 0xFF);
    }

    private static bool VerifyCrc32(byte[] buf)
    {
        if (buf.Length < 256) return false;
        uint computed = Crc32(buf, 0, 252);
        uint stored = (uint)(buf[252] | (buf[253] << 8) | (buf[254] << 16) | (buf[255] << 24));
        return computed == stored;
    }

    private static void RefreshCrc32(LfvBlock block)
    {
        var raw = Serialize(block);
        SetCrc32(raw);
        // Copies the new CRC back into the object, so a later Serialize of this block, as
        // ComputeBlockHash does for the next block's link, sees the final bytes.
        block.BlockCrc32 = (uint)(raw[252] | (raw[253] << 8) | (raw[254] << 16) | (raw[255] << 24));
    }

    private static byte[] ComputePayloadHash(byte[] raw)
    {
        // 与 FillHashesAndSignature 写入偏移对齐：PayloadHash = SHA3-256(block[0..124])
        return ComputeSha3_256(raw[..125]);
    }

    private static byte[] ComputeBlockHash(LfvBlock block)
    {
        // 块的链接哈希 = SHA3-256(完整 256B 序列化后块)，作为下一块的 PrevBlockHash
        var raw = Serialize(block);
        // The link hash covers all 256 bytes including the CRC. The previous block's BlockCrc32
        // must therefore be final before the next block's PrevBlockHash is computed.
        return ComputeSha3_256(raw);
    }

    // ── 持久化 ────────────────────────────────────────────────────────────

    private static void WriteBlockAtomically(LfvBlock block, bool overwrite)
    {
        var raw = Serialize(block);
        SetCrc32(raw);

        // 由序列化的 CRC 补齐 block 对象，保证调用方看到的块结构与磁盘一致
        uint crc = (uint)(raw[252] | (raw[253] << 8) | (raw[254] << 16) | (raw[255] << 24));
        block.BlockCrc32 = crc;

        if (overwrite)
        {
            var tmp = ChainPath + ".tmp";
            File.WriteAllBytes(tmp, raw);
            File.Move(tmp, ChainPath, overwrite: true);
        }
        else
        {
            // 追加模式：写入临时文件后原子替换。
            // 快速路径：读取最后一块检查 block.BlockSequence 是否匹配 → 跳过
            var tmp = ChainPath + ".tmp";
            // Appending reads and rewrites the whole file. At most that is 512 blocks, or 128 KiB,
            // before trimming.
            var existing = File.Exists(ChainPath)
                ? File.ReadAllBytes(ChainPath)
                : Array.Empty<byte>();

            if (existing.Length >= TrimKeepBlocks)
            {
                // 读最新 256B
                uint? lastSeq = Deserialize(existing, existing.Length - TrimKeepBlocks)?.BlockSequence;
                // Only the sequence number is compared, so any block with the same sequence as the
                // file's last block is treated as already written.
                if (lastSeq.HasValue && lastSeq.Value == block.BlockSequence)
                {
                    Utils.Logger.Debug($"[LfvChainStore] 幂等跳过重复块 seq={block.BlockSequence}", nameof(WriteBlockAtomically));
                    return;
                }
            }

            var outBuf = new byte[existing.Length + raw.Length];
            existing.CopyTo(outBuf, 0);
            raw.CopyTo(outBuf, existing.Length);
            File.WriteAllBytes(tmp, outBuf);
            File.Move(tmp, ChainPath, overwrite: true);
        }

        // Not reached when a duplicate block is skipped, and TrimChain does not call it.
        LfvTimeAnchor.UpdateLastBlockWritten();
    }

    private static void TrimChain(List<LfvBlock> allBlocks, byte[] kLfv)
    {
        // 截断：保留最后 TrimKeepBlocks 块，并重签名以保持链连续性
        var kept = allBlocks.Skip(allBlocks.Count - TrimKeepBlocks).ToList();
        if (kept.Count == 0) return;

        // 重写 PrevBlockHash 链接
        kept[0].PrevBlockHash = new byte[32]; // 截断后新起点无前驱
        // Kept blocks are renumbered 1..256. Their timestamps and bindings are kept, but every
        // hash, signature and CRC is recomputed. Example: a 512-block chain keeps the old blocks
        // 257..512, and the next append then gets sequence 257.
        kept[0].BlockSequence = 1;
        FillHashesAndSignature(kept[0], kLfv);
        RefreshCrc32(kept[0]);

        for (int i = 1; i < kept.Count; i++)
        {
            kept[i].BlockSequence = (uint)(i + 1);
            // The previous kept block has already had its CRC refreshed, so this link hash matches
            // the bytes written below.
            kept[i].PrevBlockHash = ComputeBlockHash(kept[i - 1]);
            FillHashesAndSignature(kept[i], kLfv);
            RefreshCrc32(kept[i]);
        }

        // 写回截断后的链
        var tmp = ChainPath + ".trim.tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
        {
            foreach (var block in kept)
            {
                var raw = Serialize(block);
                SetCrc32(raw);
                fs.Write(raw, 0, raw.Length);
            }
            // The data is flushed to disk before the move replaces the chain file.
            fs.Flush(flushToDisk: true);
        }
        File.Move(tmp, ChainPath, overwrite: true);

        Utils.Logger.Info($"[LfvChainStore] 截断完成，保留 {kept.Count} 块（已重签名）", nameof(TrimChain));
    }

    // ── CRC-32 实现 ───────────────────────────────────────────────────────

    private static uint[] BuildCrcTable()
    {
        // Builds the lookup table for the standard reflected IEEE CRC-32 polynomial, one entry for
        // each possible byte value.
        const uint poly = 0xEDB88320;
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint crc = i;
            for (int j = 0; j < 8; j++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ poly : crc >> 1;
            table[i] = crc;
        }
        return table;
    }

    private static uint Crc32(byte[] data, int offset, int length)
    {
        // Starting value 0xFFFFFFFF and a final XOR with 0xFFFFFFFF give the standard CRC-32
        // result.
        uint crc = 0xFFFFFFFF;
        for (int i = offset; i < offset + length; i++)
            crc = (crc >> 8) ^ _crcTable[(crc ^ data[i]) & 0xFF];
        return crc ^ 0xFFFFFFFF;
    }

    // ── 哈希工具 ──────────────────────────────────────────────────────────

    private static byte[] ComputeSha3_256(byte[] data) =>
        SHA3_256.HashData(data);

    /// <summary>
    /// The license ID is hashed as UTF-8 bytes.
    /// </summary>
    private static byte[] ComputeSha3_256(string text) =>
        SHA3_256.HashData(Encoding.UTF8.GetBytes(text));

    private static void EnsureDirectory()
    {
        if (!Directory.Exists(ChainDir))
            Directory.CreateDirectory(ChainDir);
    }
}
