// Stand-in for InVision's packaging SDK, which no registry serves: only the members PackageUpgrader calls.
namespace Profitbase.Invision.Packaging.Upgrade;

/// <summary>
///     The host's operations on the installed module during an upgrade.
/// </summary>
public interface IUpgradeService
{
    /// <summary>
    ///     Logs progress; messages with the same id belong together.
    /// </summary>
    void LogProgress(string message, string? messageId);

    /// <summary>
    ///     Logs an error.
    /// </summary>
    void LogError(string message, Exception exception);

    /// <summary>
    ///     Reads a package from a .pbpck stream.
    /// </summary>
    ModulePackage LoadPackageFromPbPckFile(Stream stream);

    /// <summary>
    ///     Begins upgrading to the package.
    /// </summary>
    Task BeginAsync(ModulePackage package);

    /// <summary>
    ///     Completes the upgrade.
    /// </summary>
    Task CompleteAsync();

    /// <summary>
    ///     Deletes the installed package.
    /// </summary>
    Task DeletePackageAsync();

    /// <summary>
    ///     Prepares an object for deployment.
    /// </summary>
    void PrepareObjectForDeployment(SolutionObject solutionObject);

    /// <summary>
    ///     Deploys an object.
    /// </summary>
    Task DeployObjectAsync(SolutionObject solutionObject);

    /// <summary>
    ///     Content ids of the package's views, in the order they are to be materialized.
    /// </summary>
    IList<string> GetViewMaterializationOrder();

    /// <summary>
    ///     Materializes an object that is not a view.
    /// </summary>
    Task MaterializeObjectAsync(SolutionObject solutionObject);

    /// <summary>
    ///     Materializes a view.
    /// </summary>
    Task MaterializeViewAsync(string contentId);

    /// <summary>
    ///     Runs one SQL batch.
    /// </summary>
    Task ExecuteNonQueryAsync(string sql);
}
