// Stand-in for InVision's packaging SDK, which no registry serves: only the members PackageUpgrader calls.
namespace Profitbase.Invision.Packaging.Upgrade;

/// <summary>
///     Marks the class whose static RunAsync the host calls to start an upgrade.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class UpgradeStartupAttribute : Attribute
{
}
