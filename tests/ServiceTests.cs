using EvmeDor.Services;
using Xunit;

namespace EvmeDor.Tests;

public class ServiceTests
{
    [Fact]
    public void LauncherUpdatesOnlyToANewerVersion()
    {
        Assert.True(SelfUpdater.IsNewer(new LauncherRelease("1.0.1", "", "", null)));
        Assert.False(SelfUpdater.IsNewer(new LauncherRelease("1.0.0", "", "", null)));
        Assert.False(SelfUpdater.IsNewer(new LauncherRelease("soon", "", "", null)));
    }
}
