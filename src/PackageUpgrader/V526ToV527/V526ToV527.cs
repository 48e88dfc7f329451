/*
 * Upgrades a module package from 5.2.6 to 5.2.7 through the upgrade service in a fixed, fully
 * awaited order. It runs an embedded "Pre" SQL script, deletes the package, prepares and deploys
 * every solution object, materializes objects and views, then runs an embedded "Post" SQL script.
 * An exception in any step skips all later steps and reaches the caller.
 */
using Profitbase.Invision.Packaging;
using Profitbase.Invision.Packaging.Upgrade;

namespace PackageUpgrader.V526ToV527
{
    [PackageUpgrade("5.2.6", "5.2.7")]
    public class V526ToV527Upgrader : UpgraderBase
    {
        /// <summary>
        /// Names the embedded SQL resources and log lines, so it must match the resource path; for
        /// example "Pre" reads "PackageUpgrader.V526ToV527.V526ToV527Pre.txt".
        /// </summary>
        private string version = "V526ToV527";
        public V526ToV527Upgrader(IUpgradeService upgradeService)
           : base(upgradeService) { }

        /// <summary>
        /// Pre runs before the package is deleted, and Post runs only after every object is
        /// deployed and materialized.
        /// </summary>
        protected override async Task ExecuteAsync(ModulePackage package)
        {
            await this.RunSQLScript("Pre");
            await this._upgradeService.DeletePackageAsync();
            PrepareObjectsForDeployment(package);
            await DeployObjectsAsync(package);
            await MaterializeObjectsAsync(package);
            await RunSQLScript("Post");
        }

        /// <summary>
        /// A synchronous pass that logs every 100th object: 250 objects log at 100 and 200, then
        /// the success line.
        /// </summary>
        private void PrepareObjectsForDeployment(ModulePackage package)
        {
            int counter = 0;
            foreach (var item in package.SolutionObjects)
            {
                _upgradeService.PrepareObjectForDeployment(item);
                counter++;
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
                int counter = 0;
                // Read once before the loop and used in every progress line, including the final
                // one such as 25 / 25.
                int solutionObjectsCount = package.SolutionObjects.Count;
                foreach (var solutionObject in package.SolutionObjects)
                {
                    await _upgradeService.DeployObjectAsync(solutionObject);
                    counter++;
                    if (counter % 10 == 0)
                    {
                        LogProgressDeployObjects($"Deploying objects...({counter} / {solutionObjectsCount})");
                    }
                }
                LogProgressDeployObjects($"Package objects deployment succeeded ({counter} / {solutionObjectsCount}).");
            }
            catch (Exception e)
            {
                // `throw;` keeps the original stack trace, so ExecuteAsync stops before
                // materialization.
                _upgradeService.LogError("Unable to deploy object.", e);
                throw;
            }
        }

        private async Task MaterializeObjectsAsync(ModulePackage package)
        {
            var viewMaterializationOrder = _upgradeService.GetViewMaterializationOrder();
            int counter = 0;
            // Objects whose ContentId is in the view list are left to the second loop. For
            // example, 30 objects with 5 listed ids give 25 calls here, logging at 10 and 20.
            foreach (var solutionObject in package.SolutionObjects.Where(c => !viewMaterializationOrder.Contains(c.ContentId)))
            {
                await _upgradeService.MaterializeObjectAsync(solutionObject);
                counter++;
                if (counter % 10 == 0)
                {
                    LogProgressMaterializeObjects($"Materializing Package configuration {counter} / {package.SolutionObjects.Count} ");
                }
            }
            foreach (var viewName in viewMaterializationOrder)
            {
                await _upgradeService.MaterializeViewAsync(viewName);
                // The counter continues from the first loop, so in that example a five-name view
                // list takes it from 26 to 30. The total shown stays the package object count.
                counter++;
                if (counter % 10 == 0)
                {
                    LogProgressMaterializeObjects($"Materializing Package configuration {counter} / {package.SolutionObjects.Count} ");
                }
            }

            LogProgressMaterializeObjects("Package configuration materialization succeeded.");
        }
        private async Task RunSQLScript(string timeToRun)
        {
            string resourceName = $"PackageUpgrader.{version}.{version}{timeToRun}.txt";
            LogSqlScript("Running SQL script - " + version + timeToRun);
            // Line endings are normalized to Environment.NewLine so this split works for any saved
            // line ending.
            var lines = EmbeddedResourceFileReader.ReadAllText(resourceName).ReplaceLineEndings().Split(Environment.NewLine).ToList();
            //Removing all the comments 
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                // Backwards iteration keeps RemoveAt from shifting unvisited lines. Only lines
                // starting exactly with "--" are removed, so indented ones stay.
                if (lines[i].StartsWith("--")) lines.RemoveAt(i);
            }
            // RemoveEmptyEntries drops zero-length pieces, such as the one after a trailing
            // "#GO#". A piece holding only a line break is still passed to ExecuteNonQueryAsync.
            var sqlScriptBlocks = string.Join(Environment.NewLine, lines).Split(new string[] { "#GO#" }, StringSplitOptions.RemoveEmptyEntries);
            int scriptCounter = 0;
            foreach (var sqlScriptBlock in sqlScriptBlocks)
            {
                await this._upgradeService.ExecuteNonQueryAsync(sqlScriptBlock);
                scriptCounter++;
            }
            // The summary is logged only if at least one block ran.
            if (scriptCounter > 0)
            {
                LogSqlScript("Executed " + scriptCounter + " SQL Script blocks.");
            }
        }
    }
}
