using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Bridge.Web;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BRINOTRO.Tests.BridgeFeatures;

/// <summary>Web Companion: the content archive (chunks into the SQLite vector memory) and FormMate (form fields to a profile card).</summary>
public sealed class WebArchiveFormMateTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("webarch").FullName;

    public async Task InitializeAsync()
    {
        // Reset first because the singleton may still hold another test class's database.
        await VectorMemoryService.Instance.ResetForTestingAsync();
        await VectorMemoryService.Instance.InitializeAsync(Path.Combine(_dir, "memory.db"));
    }

    public async Task DisposeAsync()
    {
        await VectorMemoryService.Instance.ResetForTestingAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Archived_page_is_chunked_into_its_url_session_and_found_by_search()
    {
        // Thirty repeated lines force at least two chunks. The distinct last line is the search
        // target.
        var text = string.Join("\n", Enumerable.Range(1, 30).Select(i => $"第{i}段：今天的天气晴朗，城市公园里的樱花开得正好。"))
                   + "\n量子计算机首次在常温下完成了纠错实验。";
        var archiver = ContentArchiver.Instance;
        var saved = await archiver.ArchiveNowAsync(new ArchiveRequest
            { SourceUrl = "http://127.0.0.1/News/1", Content = text, Title = "科技新闻" });
        Assert.True(saved.Success, saved.Error);
        Assert.True(saved.ChunksWritten >= 2);
        Assert.StartsWith("web_", saved.SessionId);
        // Every chunk of a plain page archive lands in the mid tier.
        Assert.Equal(saved.ChunksWritten, (await VectorMemoryService.Instance.GetStatsAsync(saved.SessionId)).MidCount);

        // The same URL in other letter case lands in the same session.
        var again = await archiver.ArchiveNowAsync(new ArchiveRequest
            { SourceUrl = "http://127.0.0.1/news/1", Content = "同一篇文章的更新：实验结果已经发表。" });
        Assert.Equal(saved.SessionId, again.SessionId);

        // The archive search (OC's SearchWebArchive) finds the page across the archive's sessions.
        var plugin = new WebSkillPlugin(WebCronScheduler.Instance, FormMateService.Instance, ProfileCardStore.Instance, archiver);
        var answer = await plugin.SearchWebArchiveAsync("量子计算机纠错实验", topK: 1);
        Assert.Contains("找到 1 条", answer);
        // A plain page archive is stored at importance 2 of 10.
        Assert.Contains("[Mid 层 | 重要性 2/10]", answer);

        // An important cron result goes to long-term memory with top importance; too short a text is refused.
        var cron = await archiver.ArchiveNowAsync(new ArchiveRequest
        {
            SourceUrl = "http://127.0.0.1/price", Content = "新款耳机售价 ¥399，比上周便宜。", Source = ArchiveSource.CronTask,
            IsImportant = true, SessionId = "cron_t1",
        });
        var price = Assert.Single(await VectorMemoryService.Instance.SearchAsync("耳机售价", 5, 0.1f, "cron_t1"));
        // Important cron results go to the long tier at importance 5 in the web_monitor category.
        Assert.Equal((1, MemoryTier.Long, 5, "web_monitor"), (cron.ChunksWritten, price.Tier, price.Importance, price.Category));
        // The stored chunk carries a title prefix taken from the content.
        Assert.Contains("【标题】新款耳机售价", price.Content);
        // A two-character text is refused.
        Assert.False((await archiver.ArchiveNowAsync(new ArchiveRequest { SourceUrl = "http://127.0.0.1/x", Content = "ok" })).Success);
    }

    [Fact]
    public async Task Form_fields_are_detected_matched_to_the_profile_and_a_repeated_mapping_is_learned_per_site()
    {
        var store = ProfileCardStore.Instance;
        await store.InitializeAsync(filePath: Path.Combine(_dir, "profiles.json"));
        var card = await store.CreateProfileAsync("求职");
        card.Basic.FullName = "张三";
        card.Contact.Email = "z@example.org";
        card.Contact.PhoneNumber = "13800000000";
        card.Professional.Company = "某某科技";
        await store.SaveProfileAsync(card);

        var formMate = FormMateService.Instance;
        await formMate.InitializeAsync(Path.Combine(_dir, "web.db"));
        // Learning is on with a threshold of 2: one recorded fill is not enough, the second makes
        // the mapping stick.
        formMate.ConfigureLearning(true, 2);
        const string html = """
            <form><label for="realname">姓名：</label><input id="realname" required>
            <input type="email" name="email"><input name="mobile" placeholder="手机号">
            <input type="password" name="pwd"><input name="hobby" placeholder="爱好">
            <input type="hidden" name="token" value="x"><input type="submit" value="注册"></form>
            """;
        var detect = await formMate.DetectFormAsync(html);
        Assert.Equal(FormType.Registration, detect.Type);
        Assert.True(detect.ShouldTrigger);
        // Hidden and submit inputs are left out; the password field stays, marked sensitive.
        Assert.Equal(new[] { "realname", "email", "mobile", "pwd", "hobby" }, detect.Fields.Select(f => f.FieldKey));
        Assert.Equal(("姓名", true), (detect.Fields[0].Label, detect.Fields[0].IsRequired));
        Assert.True(detect.Fields.Single(f => f.FieldKey == "pwd").IsSensitive);

        const string url = "http://127.0.0.1/signup";
        var preview = await formMate.BuildFillPreviewAsync(detect, card.ProfileId, url);
        // Name, email and mobile match; password and hobby do not; the password is the one
        // sensitive field.
        Assert.Equal((3, 2, 1), (preview.MatchedCount, preview.UnmatchedCount, preview.SensitiveCount));
        var fills = preview.Matches.Where(m => m.FillValue != null).ToDictionary(m => m.Field.FieldKey, m => m.FillValue);
        Assert.Equal(new Dictionary<string, string?> { ["realname"] = "张三", ["email"] = "z@example.org", ["mobile"] = "13800000000" }, fills);

        // The user filled "hobby" with the company twice on this site: from then on it is matched there, not elsewhere.
        var hobby = new FormFieldMatch(detect.Fields[4], "company", "某某科技", 1f, MatchMethod.Rule);
        await formMate.RecordFillAsync(card.ProfileId, url, detect.Type.ToString(), new() { hobby }, 10);
        Assert.Null((await formMate.BuildFillPreviewAsync(detect, card.ProfileId, url)).Matches[4].FillValue);
        await formMate.RecordFillAsync(card.ProfileId, url, detect.Type.ToString(), new() { hobby }, 10);
        var learned = (await formMate.BuildFillPreviewAsync(detect, card.ProfileId, url)).Matches[4];
        Assert.Equal(("某某科技", MatchMethod.HistoryLearning), (learned.FillValue, learned.Method));
        Assert.Null((await formMate.BuildFillPreviewAsync(detect, card.ProfileId, "http://localhost/signup")).Matches[4].FillValue);

        // A search box is not offered for filling.
        var search = await formMate.DetectFormAsync("<input name='q' placeholder='搜索'><input name='kw'>");
        Assert.Equal((FormType.Search, false), (search.Type, search.ShouldTrigger));
    }
}
