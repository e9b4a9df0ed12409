/*
 * Tests RolloutDecider. A percentage at or below 0 excludes the machine, one at or above 100
 * includes it, and a null rollout includes everyone. For a fixed seed, the machine is included at
 * every percentage from the first that takes it up to 99, so raising the percentage never drops
 * it.
 */
using ElneZo.SupportAssist.Core.Update;

namespace ElneZo.SupportAssist.Tests;

public class RolloutDeciderTests
{
    private readonly RolloutDecider _decider = new(new MachineIdentityProvider());

    [Theory]
    [InlineData(0, false)]
    [InlineData(-5, false)]
    [InlineData(100, true)]
    [InlineData(150, true)]
    public void Percentage_bounds_are_clamped(int percentage, bool expected)
    {
        Assert.Equal(expected, _decider.IsInRollout(new RolloutConfig { Percentage = percentage, Seed = "s" }));
    }

    [Fact]
    public void No_rollout_block_means_everyone_and_a_cohort_only_grows()
    {
        Assert.True(_decider.IsInRollout(null));
        var first = Enumerable.Range(1, 99).First(p => _decider.IsInRollout("seed-a", p));
        Assert.All(Enumerable.Range(first, 100 - first), p => Assert.True(_decider.IsInRollout("seed-a", p)));
        Assert.False(_decider.IsInRollout("seed-a", first - 1));
    }
}
