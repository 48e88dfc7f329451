// Stand-in for InVision's packaging SDK, which no registry serves: only the members PackageUpgrader calls.
namespace Profitbase.Invision.Packaging.Upgrade;

/// <summary>
///     What the host hands to the upgrade's entry point.
/// </summary>
public interface IUpgradeServiceProvider
{
    /// <summary>
    ///     The service that carries out the upgrade.
    /// </summary>
    IUpgradeService GetUpgradeService();

    /// <summary>
    ///     The installed version of the module.
    /// </summary>
    Task<Version> GetCurrentVersionAsync();
}
