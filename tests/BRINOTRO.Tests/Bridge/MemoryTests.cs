using BRINOTRO.TrayTool.Bridge.Kernel;
using Xunit;

namespace BRINOTRO.Tests.Bridge;

public class MemoryTests
{
    [Fact]
    public async Task RememberRecallForget_OnSqliteInTempFolder()
    {
        var dir = Directory.CreateTempSubdirectory("brinotro-mem-");
        try
        {
            await VectorMemoryService.Instance.InitializeAsync(Path.Combine(dir.FullName, "memory.db"));
            var plugin = new MemoryPlugin();
            plugin.SetContext("session-a", "omni-assistant");

            Assert.DoesNotContain("失败", await plugin.RememberFact("用户最喜欢的饮料是茉莉绿茶", "8", "mid"));
            await plugin.RememberFact("会议改到周五下午三点", "5", "short");

            // Searches (each with its access-count update on the pool) and stats run side by side, as the agent's calls do.
            var memory = VectorMemoryService.Instance;
            await Task.WhenAll(Enumerable.Range(0, 16).Select(_ => Task.Run(async () =>
            {
                for (int i = 0; i < 1000; i++)
                {
                    Assert.NotEmpty(await memory.SearchAsync("会议", 5, 0.05f, "session-a"));
                    var stats = await memory.GetStatsAsync("session-a");
                    Assert.Equal((1, 1), (stats.ShortCount, stats.MidCount));
                }
            })));

            // A long-term fact saved again with the default tier stays long-term.
            await plugin.RememberFact("用户的生日是三月十四日", "6", "long");
            await plugin.RememberFact("用户的生日是三月十四日");
            Assert.Contains("[长期", await plugin.RecallFacts("生日"));

            var recalled = await plugin.RecallFacts("喜欢的饮料");
            Assert.Contains("茉莉绿茶", recalled);

            Assert.Contains("已遗忘", await plugin.ForgetFact("最喜欢的饮料 茉莉绿茶"));
            Assert.DoesNotContain("茉莉绿茶", await plugin.RecallFacts("喜欢的饮料"));
            // Remembered again (default tier) after it was forgotten, it is found again.
            await plugin.RememberFact("用户最喜欢的饮料是茉莉绿茶");
            Assert.Contains("茉莉绿茶", await plugin.RecallFacts("喜欢的饮料"));
            Assert.Contains("周五", await plugin.RecallFacts("会议"));
        }
        finally
        {
            await VectorMemoryService.Instance.DisposeAsync();
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            dir.Delete(true);
        }
    }
}
