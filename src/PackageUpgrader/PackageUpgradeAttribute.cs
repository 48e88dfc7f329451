namespace PackageUpgrader;

/// <summary>
///     Specify a package upgrade from and to version.
///     Support upgrading to a range of versions.
///     Avoid big-bang upgrades.
///     Try to detect and deploy only changes for each version.
/// </summary>
public class PackageUpgradeAttribute : Attribute
{
    /// <summary>
    ///     The original version an upgrade is possible from.
    /// </summary>
    public string FromVersion { get; }

    /// <summary>
    ///     Version the upgrade package upgrades to.
    /// </summary>
    public string ToVersion { get; }

    /// <inheritdoc />
    /// <param name="fromVersion">The original version an upgrade is possible from.</param>
    /// <param name="toVersion">Version the upgrade package upgrades to.</param>
    public PackageUpgradeAttribute(string fromVersion, string toVersion)
    {
        // Both strings are later parsed with new Version, so they must be in a form like "1.2.0".
        // FromVersion is inclusive, and ToVersion must be above the current version for the
        // package to be picked.
        FromVersion = fromVersion;
        ToVersion = toVersion;
    }
}
