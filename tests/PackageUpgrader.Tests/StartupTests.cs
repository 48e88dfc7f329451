using UpgradeHost;
using Xunit;

namespace PackageUpgrader.Tests;

public class StartupTests
{
    [Fact]
    public async Task RunAsync_AlreadyAtLatestVersion_LogsNoUpgradeAndReturnsFalse()
    {
        var upgradeService = new InMemoryUpgradeService(new Version("5.4.0"), TextWriter.Null);

        Assert.False(await Startup.RunAsync(upgradeService));
        Assert.Contains(upgradeService.Journal, c => c.StartsWith("error: No upgrade was done"));
        Assert.DoesNotContain("begin", upgradeService.Journal);
    }
}
