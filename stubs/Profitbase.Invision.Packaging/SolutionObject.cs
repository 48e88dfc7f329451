// Stand-in for InVision's packaging SDK, which no registry serves: only the members PackageUpgrader calls.
namespace Profitbase.Invision.Packaging;

/// <summary>
///     One object of a module package.
/// </summary>
public class SolutionObject
{
    /// <summary>
    ///     Id of the object's content.
    /// </summary>
    public string ContentId { get; set; } = "";

    /// <summary>
    ///     Type of the object; "View" marks a view.
    /// </summary>
    public string ObjectType { get; set; } = "";
}
