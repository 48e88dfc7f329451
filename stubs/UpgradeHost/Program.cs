// Stand-in for the InVision host, which no registry serves: starts the upgrade as the host does.
using System.Reflection;
using Profitbase.Invision.Packaging.Upgrade;
using UpgradeHost;

if (args.Length != 1 || !Version.TryParse(args[0], out var installedVersion))
{
    Console.WriteLine("Usage: UpgradeHost <installed version>, e.g. UpgradeHost 5.2.2");
    return 2;
}

var startup = Assembly.Load("PackageUpgrader").GetTypes().Single(c => c.GetCustomAttribute<UpgradeStartupAttribute>() != null);
var runAsync = startup.GetMethod("RunAsync", BindingFlags.Public | BindingFlags.Static)!;
var upgradeService = new InMemoryUpgradeService(installedVersion, Console.Out);
var succeeded = await (Task<bool>)runAsync.Invoke(null, new object[] { upgradeService })!;
Console.WriteLine(succeeded ? "Upgrade succeeded." : "Upgrade failed.");
return succeeded ? 0 : 1;
