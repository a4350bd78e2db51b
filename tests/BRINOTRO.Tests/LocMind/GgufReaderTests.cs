using System.IO;
using BRINOTRO.LocMind.Core;
using Xunit;

namespace BRINOTRO.Tests.LocMind;

public sealed class GgufReaderTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder, and Dispose removes
    /// it.
    /// </summary>
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("gguf-");

    public void Dispose() => _dir.Delete(true);

    [Fact]
    public void Read_ParsesHeaderMetadataAndSkipsArrays()
    {
        var path = Path.Combine(_dir.FullName, "tiny.gguf");
        LocMindTestData.WriteGguf(path, "Tiny Qwen", context: 32768, blocks: 24, fileType: 15);

        var meta = GgufReader.Read(path);

        Assert.True(meta.IsValid, meta.Error);
        Assert.Equal(3u, meta.Version);
        Assert.Equal("Tiny Qwen", meta.Name);
        Assert.Equal("qwen2", meta.Architecture);
        Assert.Equal(32768, meta.ContextLength);
        Assert.Equal(24, meta.BlockCount);
        // This value comes from general.parameter_count as WriteGguf writes it.
        Assert.Equal(494_000_000L, meta.ParameterCount);
        // 文件名里没有量化标记时由 general.file_type（15 = Q4_K_M）推断。
        Assert.Equal("Q4_K_M", meta.Quant);
    }

    [Fact]
    public void Read_ReportsNonGgufAndTruncatedFiles()
    {
        var notGguf = Path.Combine(_dir.FullName, "x.gguf");
        // 64 zero bytes fail at the magic check, before anything else is read.
        File.WriteAllBytes(notGguf, new byte[64]);
        var bad = GgufReader.Read(notGguf);
        Assert.False(bad.IsValid);
        Assert.Contains("magic", bad.Error);

        var full = Path.Combine(_dir.FullName, "full.gguf");
        LocMindTestData.WriteGguf(full, "Cut", 4096, 16, 7);
        var cut = Path.Combine(_dir.FullName, "cut.gguf");
        // The header takes 24 bytes (4 magic, 4 version, 8 tensor count, 8 kv count). The first
        // key's length and text add 28 bytes, and its type tag 4 more, giving 56. The cut at 60
        // falls inside the 8-byte length of the value string.
        File.WriteAllBytes(cut, File.ReadAllBytes(full)[..60]);
        var truncated = GgufReader.Read(cut);
        Assert.False(truncated.IsValid);
        Assert.NotNull(truncated.Error);
    }
}
