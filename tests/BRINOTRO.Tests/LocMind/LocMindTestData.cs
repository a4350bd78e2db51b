using System.IO;
using System.Text;
using Xunit;

namespace BRINOTRO.Tests.LocMind;

/// <summary>LocMind 测试共用：写一个最小 GGUF 文件（数据目录的重定向见 TestEnvironment）。</summary>
internal static class LocMindTestData
{
    /// <summary>写一个 GGUF v3 头：general.* 元数据、上下文长度、层数、file_type，外加一个字符串数组；padTo 补足文件大小。</summary>
    public static void WriteGguf(string path, string name, uint context, uint blocks, uint fileType, long padTo = 0)
    {
        using var fs = File.Create(path);
        using var w = new BinaryWriter(fs, Encoding.UTF8);
        // A GGUF string is a uint64 byte length followed by UTF-8 bytes, with no terminator.
        void Str(string s) { var b = Encoding.UTF8.GetBytes(s); w.Write((ulong)b.Length); w.Write(b); }
        w.Write(0x46554747u); // "GGUF"
        w.Write(3u);
        w.Write(0UL);  // tensor_count
        // Must equal the eight key/value pairs written below, or the reader runs past them.
        w.Write(8UL);  // kv_count
        // Type tags as used here: 4 for uint32, 8 for string, 9 for array (element type, then
        // uint64 count), and 10 for uint64.
        Str("general.architecture"); w.Write(8u); Str("qwen2");
        Str("general.name"); w.Write(8u); Str(name);
        Str("general.tags"); w.Write(9u); w.Write(8u); w.Write(2UL); Str("chat"); Str("test");
        Str("qwen2.context_length"); w.Write(4u); w.Write(context);
        Str("qwen2.block_count"); w.Write(4u); w.Write(blocks);
        Str("general.file_type"); w.Write(4u); w.Write(fileType);
        Str("general.parameter_count"); w.Write(10u); w.Write(494_000_000UL);
        Str("tokenizer.ggml.model"); w.Write(8u); Str("gpt2");
        // Padding is filled with zero bytes. A padTo at or below the current length leaves the
        // file as written.
        if (padTo > fs.Length) fs.SetLength(padTo);
    }
}

/// <summary>LocMind 的测试共用一个进程级数据目录和服务单例，串行执行。</summary>
[CollectionDefinition("LocMind", DisableParallelization = true)]
public sealed class LocMindCollection;
