using System.IO;
using BRINOTRO.LocMind.Core;
using BRINOTRO.LocMind.Hardware;
using BRINOTRO.LocMind.Server;
using Xunit;

namespace BRINOTRO.Tests.LocMind;

/// <summary>模型库扫描与启动，经由托盘使用的 LocMindService 单例（LocMindHost.StartBestModelAsync 的路径）。</summary>
[Collection("LocMind")]
public sealed class LocMindLibraryTests
{
    [Fact]
    public async Task Service_ScansModelsFolder_PicksBestModel_AndStartReportsMissingRuntime()
    {
        // This is the process-wide models folder, which is why the LocMind collection runs
        // serially.
        var root = LocMindPaths.ModelsDir;
        Directory.CreateDirectory(root);
        // 600 KiB is above the 512 KiB cut-off. broken.gguf is 1 KiB, so it is skipped.
        const long size = 600 * 1024;
        LocMindTestData.WriteGguf(Path.Combine(root, "tiny-chat-Q8_0.gguf"), "Tiny Chat", 8192, 24, 15, size);
        // Only the first part of a split model is listed, and it cannot be started.
        LocMindTestData.WriteGguf(Path.Combine(root, "big-00001-of-00002.gguf"), "Big", 4096, 32, 15, size);
        LocMindTestData.WriteGguf(Path.Combine(root, "big-00002-of-00002.gguf"), "Big", 4096, 32, 15, size);
        File.WriteAllBytes(Path.Combine(root, "broken.gguf"), new byte[1024]);

        var svc = LocMindService.Instance;
        await svc.InitializeAsync();
        var scan = await svc.RefreshLibraryAsync(force: true);

        // 小于 512 KiB 的文件与非首片的分片被跳过；首片列出但不能启动。
        Assert.Equal(2, scan.Models.Count);
        // The two skipped files are broken.gguf and the second part.
        Assert.Equal(2, scan.Skipped);
        Assert.False(scan.Models.Single(m => m.IsMultiPart).CanStart);
        var tiny = scan.Models.Single(m => !m.IsMultiPart);
        Assert.Equal("Tiny Chat", tiny.DisplayName);
        Assert.Equal("Q8_0", tiny.Quant);         // 文件名优先于头部的 file_type
        Assert.Equal(8192, tiny.ContextLength);
        // 494,000,000 parameters are reported as 0.49 billion.
        Assert.Equal(0.49, tiny.ParamsB);

        var best = svc.GetBestInstalledModel();
        // The split model cannot start, so the single-file model is the best pick.
        Assert.Equal(tiny.Path, best?.Path);

        // 这里没有 llama.cpp 运行时：启动不拉起任何进程，而是报告缺少运行时。
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => svc.StartModelAsync(best!));
        Assert.Contains("运行时", ex.Message);
        Assert.False(svc.Server.IsRunning);
        Assert.Equal(LocMindState.RuntimeMissing, svc.GetStatus().State);
    }

    [Fact]
    public async Task Importing_a_folder_again_keeps_one_copy_of_its_model()
    {
        var folder = Directory.CreateTempSubdirectory("lm-import-").FullName;
        LocMindTestData.WriteGguf(Path.Combine(folder, "imported-Q4_K_M.gguf"), "Imported", 4096, 24, 15, 600 * 1024);
        try
        {
            // The second import of the same folder must not leave a second copy under any name
            // matching "imported*".
            await LocMindService.Instance.ImportModelFolderAsync(folder, copyIntoLibrary: true);
            await LocMindService.Instance.ImportModelFolderAsync(folder, copyIntoLibrary: true);

            Assert.Equal(["imported-Q4_K_M.gguf"], Directory.GetFiles(LocMindPaths.ModelsDir, "imported*").Select(Path.GetFileName));
        }
        finally
        {
            Directory.Delete(folder, true);
            foreach (var f in Directory.GetFiles(LocMindPaths.ModelsDir, "imported*")) File.Delete(f);
        }
    }

    [Fact]
    public async Task Server_ThatExitsAtStart_ReportsWhatItPrinted()
    {
        // A runtime that exits at once with code 3; its two lines reach the pipe a moment after the exit.
        var dir = Directory.CreateTempSubdirectory("llama-rt-").FullName;
        // The script starts a background job that prints 1 s later and then exits 3 at once. The
        // manager has to keep reading its output after the exit to report those lines.
        var exe = Path.Combine(dir, "llama-server");
        File.WriteAllText(exe, "#!/bin/sh\n(sleep 1; echo 'main: loading model'; echo 'error: unknown model architecture') &\nexit 3\n");
        // File.SetUnixFileMode throws on Windows, so this test needs a Unix host.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var model = Path.Combine(dir, "m.gguf");
        LocMindTestData.WriteGguf(model, "M", 4096, 24, 15);
        using var server = new LlamaServerManager();
        try
        {
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => server.StartAsync(model, new RuntimeInfo { ServerExe = exe },
                new HardwareProfile { Cores = 1 }, new LocMindConfig { Port = Loopback.FreePort() }, "key", "M"));
            var st = server.GetStatus();
            // The message carries the exit code and the last line printed.
            Assert.Equal(("LM-S001", "llama-server 启动失败（退出码 3）：error: unknown model architecture"), (st.ErrorCode, st.ErrorMessage));
            Assert.Equal(["main: loading model", "error: unknown model architecture"], st.RecentLogs);
            Assert.EndsWith("error: unknown model architecture", ex.Message);
        }
        finally { Directory.Delete(dir, true); }
    }
}
