/*
 * Reads only the header and key-value metadata of a GGUF model file into a GgufMetadata holding a
 * few known fields. Read checks the size, magic, version and key count, then walks up to 512
 * entries and decodes each value by its type code. Numeric and string values go to the Capture
 * methods, which keep only keys they recognise, and arrays are skipped without being stored.
 * Parsing stops early on the time limit, at the first tokenizer key other than the chat template,
 * or on an oversized array, still marking the result valid; structural errors mark it invalid
 * through Fail.
 */
using System.IO;
using System.Text;

namespace BRINOTRO.LocMind.Core;

/// <summary>GGUF 文件头轻量解析（只读元数据，绝不触及张量数据）。</summary>
public sealed class GgufMetadata
{
    public bool IsValid { get; set; }
    public string? Error { get; set; }

    public string? Name { get; set; }
    public string? Architecture { get; set; }
    public int? BlockCount { get; set; }
    public int? ContextLength { get; set; }
    public int? EmbeddingLength { get; set; }
    public long? ParameterCount { get; set; }
    public int? FileType { get; set; }
    public uint Version { get; set; }
    public bool HasChatTemplate { get; set; }
    /// <summary>由文件名+file_type 推断的量化档位（规范小写键，如 Q8_0）</summary>
    public string? Quant { get; set; }
}

public static class GgufReader
{
    private const uint Magic = 0x46554747; // "GGUF"
    /// <summary>
    /// Caps on entries read, string length (8 MiB) and parse time; entries beyond MaxKeys are
    /// ignored, but the result is still valid.
    /// </summary>
    private const int MaxKeys = 512;
    private const long MaxStringBytes = 8 * 1024 * 1024;
    private const int MaxParseMs = 2500;

    public static GgufMetadata Read(string path)
    {
        var meta = new GgufMetadata();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var br = new BinaryReader(fs, System.Text.Encoding.UTF8, leaveOpen: true);

            // 24 bytes covers the fixed header: magic, version, tensor count and key count.
            if (fs.Length < 24) return Fail(meta, "文件过小，不是有效 GGUF");
            if (br.ReadUInt32() != Magic) return Fail(meta, "不是 GGUF 文件（magic 不匹配）");

            meta.Version = br.ReadUInt32();
            if (meta.Version is < 1 or > 4) return Fail(meta, $"不支持的 GGUF 版本 {meta.Version}");

            _ = br.ReadUInt64(); // tensor_count
            ulong kvCount = br.ReadUInt64();
            // A key count of zero or over 100,000 is treated as corrupt.
            if (kvCount == 0 || kvCount > 100_000) return Fail(meta, "GGUF 元数据数量异常");

            ulong toRead = Math.Min(kvCount, MaxKeys);

            for (ulong i = 0; i < toRead; i++)
            {
                // 2.5 秒超时保护（损坏文件里一个虚假的巨大字符串会让循环卡住）
                if (sw.ElapsedMilliseconds > MaxParseMs) { meta.IsValid = true; meta.Error = "元数据解析超时，已读取部分信息"; break; }
                // Keys are capped at 4096 bytes; a longer length makes ReadString throw, which
                // ends in the generic catch.
                string? key = ReadString(br, 4096);
                if (key is null) return Fail(meta, "GGUF 键名损坏");
                uint type = br.ReadUInt32();

                // 已经到了分词器 / 对话模板之后，后面全是大块数据，信息已经够了
                if (key.StartsWith("tokenizer.", StringComparison.Ordinal) && key != "tokenizer.chat_template")
                {
                    meta.IsValid = true; break;
                }

                // The width read must match the type exactly, because a misread shifts every later
                // entry; 8- and 16-bit values are read only to advance the stream.
                switch (type)
                {
                    case 0: case 1: case 7: br.ReadByte();   break;  // u8 / i8 / bool
                    case 2: case 3: br.ReadUInt16(); break;          // u16 / i16
                    case 4: case 5: case 6:
                    {
                        uint v = br.ReadUInt32();
                        CaptureUInt(meta, key, v);
                        break;
                    }
                    case 10: case 11: case 12:
                    {
                        ulong v = br.ReadUInt64();
                        CaptureUInt64(meta, key, v);
                        break;
                    }
                    case 8:
                    {
                        string? s = ReadString(br, MaxStringBytes);
                        if (s is null) return Fail(meta, "GGUF 字符串损坏");
                        CaptureString(meta, key, s);
                        break;
                    }
                    case 9:
                    {
                        uint elemType = br.ReadUInt32();
                        ulong count = br.ReadUInt64();
                        // Arrays over two million elements, or with an element type SkipArray does
                        // not handle, end parsing with a valid partial result and no Quant.
                        if (count > 2_000_000 || !SkipArray(br, elemType, count))
                        {
                            meta.IsValid = true;
                            meta.Error = "遇到超大数组，已停止解析";
                            return meta;
                        }
                        break;
                    }
                    default:
                        return Fail(meta, $"未知 GGUF 值类型 {type}");
                }
            }

            // Reached after all entries, the tokenizer break or the timeout; in each of these
            // cases the result is marked valid and Quant is derived.
            meta.IsValid = true;
            meta.Quant = ModelMetrics.DetectQuant(path, meta.FileType).Key;
            return meta;
        }
        catch (EndOfStreamException)
        {
            // A read past the end of the stream means the file was cut short.
            return Fail(meta, "GGUF 文件被截断");
        }
        catch (Exception ex)
        {
            return Fail(meta, ex.Message);
        }
    }

    private static GgufMetadata Fail(GgufMetadata meta, string error)
    {
        meta.IsValid = false;
        meta.Error   = error;
        return meta;
    }

    /// <summary>
    /// Reads a uint64 length and then that many bytes as UTF-8; a length above maxBytes throws, and
    /// a short read at end of stream returns null.
    /// </summary>
    private static string? ReadString(BinaryReader br, long maxBytes)
    {
        ulong len = br.ReadUInt64();
        if (len > (ulong)maxBytes) throw new InvalidDataException("字符串长度异常");
        byte[] buf = br.ReadBytes((int)len);
        return buf.Length == (int)len ? System.Text.Encoding.UTF8.GetString(buf) : null;
    }

    /// <summary>跳过数组元素，字符串数组逐个跳过，不存入内存。</summary>
    private static bool SkipArray(BinaryReader br, uint elemType, ulong count)
    {
        // Bytes per element type; string arrays (-1) are read one at a time because each string
        // carries its own length, and unknown types (0) stop the skip.
        int elemSize = elemType switch
        {
            0 or 1 or 7         => 1,
            2 or 3              => 2,
            4 or 5 or 6         => 4,
            10 or 11 or 12      => 8,
            8                   => -1, // 字符串，逐个读
            _                   => 0,
        };
        if (elemSize == 0) return false;
        if (elemSize > 0)
        {
            // Fixed-size elements are skipped with one Seek, e.g. 1,000 four-byte values move
            // 4,000 bytes ahead.
            long bytes = (long)Math.Min(count * (ulong)elemSize, long.MaxValue);
            br.BaseStream.Seek(bytes, SeekOrigin.Current);
            return true;
        }
        for (ulong i = 0; i < count; i++)
        {
            if (ReadString(br, MaxStringBytes) is null) return false;
        }
        return true;
    }

    private static void CaptureString(GgufMetadata m, string key, string value)
    {
        switch (key)
        {
            case "general.name":         m.Name = value; break;
            case "general.architecture": m.Architecture = value; break;
            // Only a flag is set for the template; its text is not kept.
            case "tokenizer.chat_template":
                m.HasChatTemplate = !string.IsNullOrWhiteSpace(value);
                break;
        }
    }

    private static void CaptureUInt(GgufMetadata m, string key, uint value)
    {
        if (key == "general.file_type") { m.FileType = (int)value; return; }
        // Suffix matching accepts these keys under any prefix, and values above int.MaxValue are
        // clamped.
        if (key.EndsWith(".context_length", StringComparison.Ordinal))   m.ContextLength   = (int)Math.Min(value, int.MaxValue);
        else if (key.EndsWith(".block_count", StringComparison.Ordinal)) m.BlockCount      = (int)Math.Min(value, int.MaxValue);
        else if (key.EndsWith(".embedding_length", StringComparison.Ordinal)) m.EmbeddingLength = (int)Math.Min(value, int.MaxValue);
    }

    private static void CaptureUInt64(GgufMetadata m, string key, ulong value)
    {
        // Only the parameter count is taken from 64-bit values.
        if (key == "general.parameter_count") m.ParameterCount = (long)Math.Min(value, long.MaxValue);
    }
}
