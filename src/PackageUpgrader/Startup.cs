/*
 * Runs a chain of package upgrades starting from the installed version. It reads every type in its
 * own assembly that carries PackageUpgradeAttribute, picks the one whose range covers the current
 * version with the highest target, then creates it with the upgrade service and executes it. It
 * repeats from the newly reached version until no range matches. It returns true only if at least
 * one upgrade ran and no exception occurred; any exception is logged and yields false.
 */
using System.Reflection;
using Profitbase.Invision.Packaging.Upgrade;

namespace PackageUpgrader;

/// <summary>
///     The upgrader is started in this class
/// </summary>
[UpgradeStartupAttribute]
public class Startup
{
    /// <summary>
    ///     Entrypoint for upgrade execution
    /// </summary>
    /// <param name="upgradeServiceProvider">The service provide for executing upgrade</param>
    public static async Task<bool> RunAsync(IUpgradeServiceProvider upgradeServiceProvider)
    {
        var us = upgradeServiceProvider.GetUpgradeService();

        try
        {
            us.LogProgress("Getting current version.", null);
            var curVer = await upgradeServiceProvider.GetCurrentVersionAsync();
            var upgradeDone = false;
            // The from version is inclusive and the to version exclusive. At 5.3.0, a 5.2.8–5.3.0
            // range fails because 5.3.0 is not greater than 5.3.0, while 5.3.0–5.3.1 matches. The
            // query is lazy, so each ToList rescans the assembly.
            var infoWithStopAfterFirst = GetUpgraderRunnerInfo()
                .Where(c => c.fromVersion <= curVer && c.toVersion > curVer)
                .OrderByDescending(c => c.toVersion)
                .Take(1);
            var upgradesAvailable = infoWithStopAfterFirst.ToList().Count > 0;
            while (upgradesAvailable)
            {
                // This holds exactly one element, because the loop is entered or continued only
                // after a non-empty check.
                var upgradeInfo = infoWithStopAfterFirst.ToList();
                var type = upgradeInfo[0].type;
                var fromVersion = upgradeInfo[0].fromVersion;
                var toVersion = upgradeInfo[0].toVersion;
                us.LogProgress($"Upgrade from version {curVer} to {toVersion} started...", null);
                us.LogProgress($"Using package with from version {fromVersion} to {toVersion}.", null);
                // The type needs a public constructor taking the upgrade service, or
                // CreateInstance throws. Either failure lands in the catch below and returns
                // false.
                if (Activator.CreateInstance(type, us) is not UpgraderBase upgradeRunner)
                {
                    throw new Exception("Unable to create instance of type 'UpgraderBase'.");
                }

                await upgradeRunner.ExecuteAsync();
                us.LogProgress($"Upgrade to version {toVersion} completed...", null);
                upgradeDone = true;
                curVer = toVersion;
                // The next lookup starts from the version just reached, so 5.2.8 → 5.3.0 → 5.3.1
                // runs both upgraders in sequence.
                infoWithStopAfterFirst = GetUpgraderRunnerInfo()
                    .Where(c => c.fromVersion <= toVersion && c.toVersion > toVersion)
                    .OrderByDescending(c => c.toVersion)
                    .Take(1);
                if (infoWithStopAfterFirst.ToList().Count == 0)
                {
                    upgradesAvailable = false;
                }
            }
            // Reached when no range covered the starting version.
            if (!upgradeDone)
            {
                us.LogError("No upgrade was done. Either the system is already upgraded or there are issues.", new Exception("No upgrade performed."));
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            us.LogError("Error occurred while upgrading.", e);
            return false;
        }
    }

    /// <summary>
    /// Parsing runs inside RunAsync's try, so a malformed version string in an attribute makes the
    /// whole run fail before any upgrade starts. Inherited attributes are ignored.
    /// </summary>
    private static IEnumerable<(Type type, Version fromVersion, Version toVersion)> GetUpgraderRunnerInfo()
    {
        var upgradeInfoList = new List<(Type type, Version fromVersion, Version toVersion)>();
        foreach (var type in typeof(Startup).Assembly.GetTypes())
        {
            // Check if class has the "PackageUpgradeAttribute"
            var attr = type.GetCustomAttributes(false)?.FirstOrDefault(c => c is PackageUpgradeAttribute) as PackageUpgradeAttribute;
            if (attr != null)
            {
                upgradeInfoList.Add((type, new Version(attr.FromVersion), new Version(attr.ToVersion)));
            }
        }
        return upgradeInfoList;
    }
}
