// Stand-in for InVision's packaging SDK, which no registry serves: only the members PackageUpgrader calls.
namespace Profitbase.Invision.Packaging;

/// <summary>
///     A module package: the solution objects it deploys.
/// </summary>
public class ModulePackage
{
    /// <summary>
    ///     The objects of the package, in package order.
    /// </summary>
    public List<SolutionObject> SolutionObjects { get; set; } = new();
}
