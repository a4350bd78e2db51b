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
