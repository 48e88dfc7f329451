/*
 * Tests for Startup.RunAsync that run it against InMemoryUpgradeService and check the call journal
 * it records. Each test picks an installed version, or a subclass that throws on deploy. It then
 * asserts which journal lines appear, and in what order.
 */
using Profitbase.Invision.Packaging;
using UpgradeHost;
using Xunit;

namespace PackageUpgrader.Tests;

public class StartupTests
{
    /// <summary>
    /// The ten step folders, in the order the first test expects their scripts and deploys to run.
    /// </summary>
    private static readonly string[] _stepFolders =
    {
        "V522ToV523", "V523ToV524", "V524ToV525", "V525ToV526", "V526ToV527",
        "V527ToV528", "V528ToV530", "V530ToV531", "V531ToV532", "V532ToV540",
    };

    [Fact]
    public async Task RunAsync_FromFirstVersion_RunsEveryStepInVersionOrderWithItsOwnPackageAndScripts()
    {
        var upgradeService = new InMemoryUpgradeService(new Version("5.2.2"), TextWriter.Null);

        Assert.True(await Startup.RunAsync(upgradeService));
        // Because && binds tighter than ||, the filter keeps sql lines, deploy lines ending in
        // ".Table", and "complete". That gives four lines per step: pre script, table deploy, post
        // script, complete. Ten steps make 40 lines.
        Assert.Equal(
            _stepFolders.SelectMany(c => new[] { $"sql: PRINT '{c} pre'", $"deploy {c}.Table", $"sql: PRINT '{c} post'", "complete" }),
            upgradeService.Journal.Where(c => c.StartsWith("sql:") || c.StartsWith("deploy") && c.EndsWith(".Table") || c == "complete"));
        Assert.Equal("progress: Upgrade to version 5.4.0 completed...", upgradeService.Journal.Last());
    }

    [Fact]
    public async Task RunAsync_FromLastStepsVersion_RunsThatStepInOrderWithoutCommentLines()
    {
        // 5.3.2 is the start version of the last folder, V532ToV540, so only that step is expected
        // to run.
        var upgradeService = new InMemoryUpgradeService(new Version("5.3.2"), TextWriter.Null);

        Assert.True(await Startup.RunAsync(upgradeService));
        // Dropping the progress lines leaves the exact order of the remaining calls.
        Assert.Equal(
            new[]
            {
                "load package (2 objects)", "begin", "sql: PRINT 'V532ToV540 pre'", "delete package",
                "prepare V532ToV540.Table", "prepare V532ToV540.View", "deploy V532ToV540.Table", "deploy V532ToV540.View",
                "materialize object V532ToV540.Table", "materialize view V532ToV540.View", "sql: PRINT 'V532ToV540 post'", "complete",
            },
            upgradeService.Journal.Where(c => !c.StartsWith("progress:")));
    }

    [Fact]
    public async Task RunAsync_AlreadyAtLatestVersion_LogsNoUpgradeAndReturnsFalse()
    {
        // 5.4.0 is the target of the last step, so there is nothing to upgrade.
        var upgradeService = new InMemoryUpgradeService(new Version("5.4.0"), TextWriter.Null);

        Assert.False(await Startup.RunAsync(upgradeService));
        Assert.Contains(upgradeService.Journal, c => c.StartsWith("error: No upgrade was done"));
        Assert.DoesNotContain("begin", upgradeService.Journal);
    }

    [Fact]
    public async Task RunAsync_DeployFails_LogsErrorStopsTheChainAndReturnsFalse()
    {
        var upgradeService = new FailingDeployUpgradeService();

        Assert.False(await Startup.RunAsync(upgradeService));
        Assert.Contains(upgradeService.Journal, c => c.StartsWith("error: Unable to deploy object."));
        Assert.Contains(upgradeService.Journal, c => c.StartsWith("error: Error occurred while upgrading."));
        // One "begin" shows that the first step's failure stopped the chain before any later step
        // began.
        Assert.Single(upgradeService.Journal, "begin");
        Assert.DoesNotContain("complete", upgradeService.Journal);
    }

    /// <summary>
    /// Starts at 5.2.2 and overrides the virtual DeployObjectAsync to throw, so the first deploy
    /// fails.
    /// </summary>
    private class FailingDeployUpgradeService : InMemoryUpgradeService
    {
        public FailingDeployUpgradeService()
            : base(new Version("5.2.2"), TextWriter.Null)
        {
        }

        public override Task DeployObjectAsync(SolutionObject solutionObject) =>
            throw new InvalidOperationException($"{solutionObject.ContentId} can't be deployed.");
    }
}
