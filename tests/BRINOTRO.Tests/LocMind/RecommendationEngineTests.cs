using BRINOTRO.LocMind.Core;
using BRINOTRO.LocMind.Hardware;
using Xunit;

namespace BRINOTRO.Tests.LocMind;

public sealed class RecommendationEngineTests
{
    /// <summary>
    /// One GiB.
    /// </summary>
    private const long Gb = 1024L * 1024 * 1024;

    [Fact]
    public void Recommend_LowMemoryLaptopGetsSmallModelsThatFit()
    {
        var hw = new HardwareProfile { CpuName = "test", Cores = 4, Threads = 8, RamTotalBytes = 4 * Gb, RamAvailableBytes = 3 * Gb };

        var picks = RecommendationEngine.Recommend(hw, RecommendationGoal.Companion, gpuRuntime: false, context: 4096);

        // No top is passed, so this is the default pick count.
        Assert.Equal(3, picks.Count);
        // FitLevel values are ordered, so every pick must be Tight or better.
        Assert.All(picks, p => Assert.True(p.Fit.Level >= FitLevel.Tight, $"{p.Entry.Id} {p.Fit.Level}"));
        Assert.All(picks, p => Assert.True(p.Entry.ParamsB < 3, p.Entry.Id));
        Assert.NotEmpty(picks[0].Reasons);
    }

    [Fact]
    public void Recommend_GpuWorkstationGetsLargeModelForQuality()
    {
        var hw = new HardwareProfile
        {
            CpuName = "test", Cores = 12, Threads = 24, RamTotalBytes = 32 * Gb, RamAvailableBytes = 24 * Gb,
            GpuName = "NVIDIA GeForce RTX 4070", VramBytes = 12 * Gb,
        };
        Assert.Equal("cuda", hw.RecommendedRuntime);

        var top = RecommendationEngine.Recommend(hw, RecommendationGoal.Quality, gpuRuntime: true, context: 4096, top: 1).Single();

        Assert.True(top.Entry.ParamsB >= 7, top.Entry.Id);
        Assert.True(top.Fit.Level >= FitLevel.Smooth, top.Fit.Level.ToString());
    }

    [Fact]
    public void Recommend_DeviceTooSmallForAnyModelStillAnswersButMarksItTooLarge()
    {
        // 512 MiB of RAM with 256 MiB available; no model fits.
        var hw = new HardwareProfile { CpuName = "test", Cores = 1, Threads = 1, RamTotalBytes = Gb / 2, RamAvailableBytes = Gb / 4 };

        // Even with top set to 0, exactly one pick comes back, marked TooLarge.
        var picks = RecommendationEngine.Recommend(hw, RecommendationGoal.Balanced, gpuRuntime: false, context: 4096, top: 0);

        var only = Assert.Single(picks);
        Assert.Equal(FitLevel.TooLarge, only.Fit.Level);
    }
}
