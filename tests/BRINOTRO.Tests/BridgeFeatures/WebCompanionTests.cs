/*
 * Uses a per-test temp folder for the cron scheduler's database and the profile store's file. The
 * cron test adds, lists, pauses, resumes and deletes a monitor, checks that a bad expression is
 * refused, pauses a monitor while a local page holds its run open, and maps a spoken schedule to
 * cron. The profile test exports encrypted cards, imports them back only with the right password,
 * and builds a file in the older fixed-salt layout by hand to show it still imports.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Bridge.Web;
using Xunit;

namespace BRINOTRO.Tests.BridgeFeatures;

/// <summary>Web Companion: cron monitors (Cronos + SQLite) and encrypted profile cards.</summary>
public sealed class WebCompanionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("web").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task Cron_monitor_is_added_listed_with_its_next_run_and_invalid_cron_is_rejected()
    {
        var cron = WebCronScheduler.Instance;
        await cron.InitializeAsync(Path.Combine(_dir, "web.db"), heartbeatSec: 3600);
        var id = await cron.AddTaskAsync(new CronTaskDefinition
        {
            TaskName = "新闻", TargetUrl = "http://127.0.0.1:9/none", CronExpression = "*/5 * * * *",
        }, runBaselineNow: false);

        var entry = cron.GetAllTasks().Single(t => t.TaskId == id);
        Assert.Equal(CronTaskStatus.Scheduled, entry.Status);
        Assert.InRange(entry.NextRunAt!.Value, DateTime.UtcNow, DateTime.UtcNow.AddMinutes(5));
        Assert.Equal(0, entry.NextRunAt.Value.Minute % 5);

        // "every day" is not a cron expression, so AddTaskAsync throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => cron.AddTaskAsync(new CronTaskDefinition
        {
            TargetUrl = "http://127.0.0.1:9/none", CronExpression = "every day",
        }, runBaselineNow: false));
        Assert.True(await cron.PauseTaskAsync(id));
        Assert.True(await cron.ResumeTaskAsync(id));
        Assert.True(await cron.DeleteTaskAsync(id));
        Assert.DoesNotContain(cron.GetAllTasks(), t => t.TaskId == id);

        // A monitor paused while its run is in progress stays paused when the run ends.
        using var page = new HttpListener();
        var url = $"http://127.0.0.1:{Loopback.FreePort()}/";
        page.Prefixes.Add(url);
        page.Start();
        var slow = await cron.AddTaskAsync(new CronTaskDefinition
        {
            TaskName = "价格", TargetUrl = url, CronExpression = "*/5 * * * *", Keywords = { "降价" },
        }, runBaselineNow: false);
        // The run is not awaited yet: it waits on the local page, whose request GetContextAsync
        // hands over, so the pause below lands mid-run.
        var run = cron.ExecuteTaskNowAsync(slow);
        var request = await page.GetContextAsync();
        Assert.True(await cron.PauseTaskAsync(slow));
        // The page lacks the keyword 降价; the run still returns true.
        await request.Response.OutputStream.WriteAsync("<html><body>今日价格不变</body></html>"u8.ToArray());
        request.Response.Close();
        Assert.True(await run);
        Assert.Equal(CronTaskStatus.Paused, cron.GetAllTasks().Single(t => t.TaskId == slow).Status);
        Assert.Equal("0 */2 * * *", WebCronScheduler.MapHumanSchedule("每两个小时看一次"));
    }

    [Fact]
    public async Task Profiles_export_encrypted_and_import_only_with_the_right_password()
    {
        var store = ProfileCardStore.Instance;
        await store.InitializeAsync(filePath: Path.Combine(_dir, "profiles.json"));
        var card = await store.CreateProfileAsync("工作用");
        card.Contact.Email = "a@b.example";
        await store.SaveProfileAsync(card);

        var file = Path.Combine(_dir, "p.feaiaprofile");
        // The too-short password fails the export.
        Assert.False((await ProfileExporter.Instance.ExportAllAsync("short", file)).Success);
        var export = await ProfileExporter.Instance.ExportAllAsync("correct horse", file);
        Assert.True(export.Success, export.ErrorMessage);
        Assert.DoesNotContain("a@b.example", File.ReadAllText(file));
        Assert.True(await store.DeleteProfileAsync(card.ProfileId));

        var wrong = await ProfileExporter.Instance.ImportProfileAsync(file, "wrong horse");
        // The wrong password opens no block: 0 imported and the one profile skipped.
        Assert.Equal((0, 1), (wrong.ImportedCount, wrong.SkippedCount));
        Assert.Null(store.FindProfileByName("工作用"));

        var right = await ProfileExporter.Instance.ImportProfileAsync(file, "correct horse");
        Assert.Equal(1, right.ImportedCount);
        // Reloading from the same file checks the import was saved, not only held in memory.
        await store.InitializeAsync(filePath: Path.Combine(_dir, "profiles.json"));
        Assert.Equal("a@b.example", store.FindProfileByName("工作用")!.Contact.Email);
        Assert.Equal("a@b.example", ProfileCardStore.Flatten(store.FindProfileByName("工作用")!)["email"]);

        // Each export salts its key: the key that every file of the older format shares (salt = the magic) opens
        // no block of it, while a file written in that older format still imports.
        var shared = Rfc2898DeriveBytes.Pbkdf2("correct horse", "FEAP"u8, ProfileExporter.Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);
        var bytes = File.ReadAllBytes(file);
        // Read as the older layout, the new file's bytes 8..20 are the nonce, 20..36 the tag and
        // 40.. the sealed data; GCM authentication fails with the shared key.
        Assert.ThrowsAny<CryptographicException>(() =>
            new AesGcm(shared, 16).Decrypt(bytes[8..20], bytes[40..], bytes[20..36], new byte[bytes.Length - 40]));
        (card.ProfileId, card.ProfileName) = ("old-file", "旧文件");
        var plain = JsonSerializer.SerializeToUtf8Bytes(card, JsonOptions.Default);
        var (nonce, tag, sealedJson) = (new byte[12], new byte[16], new byte[plain.Length]);
        new AesGcm(shared, 16).Encrypt(nonce, plain, sealedJson, tag);
        var old = Path.Combine(_dir, "old.feaiaprofile");
        // Older layout: the magic, four header bytes, a zeroed 12-byte nonce, the 16-byte tag, the
        // plain length as 4 bytes in machine byte order, then the sealed JSON, which puts the
        // offsets at 8, 20, 36 and 40.
        File.WriteAllBytes(old, [.. "FEAP"u8, 4, 0, 1, 0, .. nonce, .. tag, .. BitConverter.GetBytes(plain.Length), .. sealedJson]);
        Assert.Equal(1, (await ProfileExporter.Instance.ImportProfileAsync(old, "correct horse")).ImportedCount);
        Assert.Equal("a@b.example", store.FindProfileByName("旧文件")!.Contact.Email);
    }
}
