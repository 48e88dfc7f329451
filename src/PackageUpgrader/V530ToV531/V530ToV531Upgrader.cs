/*
 * Upgrades 5.3.0 to 5.3.1 using the same sequence as the other version upgrader. It runs the "Pre"
 * script, deletes the installed package, and then prepares, deploys and materializes the package
 * objects before running the "Post" script. UpgraderBase loads the package first and completes the
 * upgrade afterwards. An exception in any step stops the rest and is reported as failure by
 * Startup.
 */
using Profitbase.Invision.Packaging;
using Profitbase.Invision.Packaging.Upgrade;

namespace PackageUpgrader.V530ToV531;

/// <summary>
///     Upgrade from version 5.3.0 to 5.3.1
/// </summary>
[PackageUpgradeAttribute("5.3.0", "5.3.1")]
public class V530ToV531Upgrader : UpgraderBase
{
    /// <summary>
    /// Forms both the resource folder and the file prefix of the Pre and Post scripts, so it must
    /// equal this class's folder name.
    /// </summary>
    private string version = "V530ToV531"; // Change to version

    /// <summary>
    ///     Constructor
    /// </summary>
    /// <param name="upgradeService">Upgrade service.</param>
    public V530ToV531Upgrader(IUpgradeService upgradeService)
        : base(upgradeService)
    {
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(ModulePackage package)
    {
        await RunSQLScript("Pre");
        // Deletion comes after the Pre script and before any new object is prepared.
        await _upgradeService.DeletePackageAsync();
        PrepareObjectsForDeployment(package);
        await DeployObjectsAsync(package);
        await MaterializeObjectsAsync(package);
        await RunSQLScript("Post");
    }

    private void PrepareObjectsForDeployment(ModulePackage package)
    {
        var counter = 0;
        foreach (var solutionObject in package.SolutionObjects)
        {
            _upgradeService.PrepareObjectForDeployment(solutionObject);
            counter++;
            // A message is written every 100 prepared objects; 100 objects give one progress
            // message plus the success line.
            if (counter % 100 == 0)
            {
                LogProgressPrepareObjects($"Preparing Package contents for deployment ({counter} / {package.SolutionObjects.Count})");
            }
        }

        LogProgressPrepareObjects("Package deployment preparation succeeded.");
    }

    private async Task DeployObjectsAsync(ModulePackage package)
    {
        try
        {
            var counter = 0;
            var solutionObjectsCount = package.SolutionObjects.Count;
            foreach (var solutionObject in package.SolutionObjects)
            {
                await _upgradeService.DeployObjectAsync(solutionObject);
                counter++;
                // Progress is written every 10 deployed objects. The final message shows the full
                // count.
                if (counter % 10 == 0)
                {
                    LogProgressDeployObjects($"Deploying objects...({counter} / {solutionObjectsCount})");
                }
            }
            LogProgressDeployObjects($"Package objects deployment succeeded ({counter} / {solutionObjectsCount}).");
        }
        catch (Exception ex)
        {
            _upgradeService.LogError("Unable to deploy object.", ex);
            throw;
        }
    }

    private async Task MaterializeObjectsAsync(ModulePackage package)
    {
        // Objects named in this order are left out of the first loop and handled by name in the
        // second. One counter spans both loops, so views add to the count shown against the object
        // total.
        var viewMaterializationOrder = _upgradeService.GetViewMaterializationOrder();
        var counter = 0;
        foreach (var solutionObject in package.SolutionObjects.Where(c => !viewMaterializationOrder.Contains(c.ContentId)))
        {
            await _upgradeService.MaterializeObjectAsync(solutionObject);
            if (++counter % 10 == 0)
            {
                LogProgressMaterializeObjects($"Materializing Package configuration {counter} / {package.SolutionObjects.Count} ");
            }
        }

        foreach (var viewName in viewMaterializationOrder)
        {
            await _upgradeService.MaterializeViewAsync(viewName);
            if (++counter % 10 == 0)
            {
                LogProgressMaterializeObjects($"Materializing Package configuration {counter} / {package.SolutionObjects.Count} ");
            }
        }

        LogProgressMaterializeObjects("Package configuration materialization succeeded.");
    }

    private async Task RunSQLScript(string timeToRun)
    {
        // "Post" resolves to PackageUpgrader.V530ToV531.V530ToV531Post.txt. If that resource is
        // absent, reading it throws.
        var resourceName = "PackageUpgrader." + version + "." + version + timeToRun + ".txt";
        LogSqlScript("Running SQL script - " + version + timeToRun);
        var scriptOriginal = EmbeddedResourceFileReader.ReadAllText(resourceName);
        // Normalizing line endings first lets the split use Environment.NewLine reliably.
        // Iterating from the end keeps indexes valid while removing lines. Indented comments are
        // kept.
        var scriptList = scriptOriginal.ReplaceLineEndings().Split(Environment.NewLine).ToList();
        for (var i = scriptList.Count - 1; i >= 0; i--)
        {
            if (scriptList[i].StartsWith("--")) // Remove comment for each line.
            {
                scriptList.RemoveAt(i);
            }
        }

        // Splitting on #GO# drops only zero-length pieces. A block holding just a newline is still
        // sent to ExecuteNonQueryAsync.
        var scriptArray = String.Join(Environment.NewLine, scriptList).Split(new[] { "#GO#" }, StringSplitOptions.RemoveEmptyEntries);
        var scriptCounter = 0;
        foreach (var s in scriptArray)
        {
            await _upgradeService.ExecuteNonQueryAsync(s);
            scriptCounter++;
        }
        // The summary is skipped when no block was executed.
        if (scriptCounter > 0)
        {
            LogSqlScript("Executed " + scriptCounter + " SQL Script blocks.");
        }
    }
}
