// Stand-in for the InVision host, which no registry serves: one installed module held in memory,
// every call journaled in order instead of being carried out on a database.
using System.Text.Json;
using Profitbase.Invision.Packaging;
using Profitbase.Invision.Packaging.Upgrade;

namespace UpgradeHost;

/// <summary>
///     Upgrade service over one installed module held in memory.
/// </summary>
public class InMemoryUpgradeService : IUpgradeServiceProvider, IUpgradeService
{
    private readonly Version _installedVersion;
    private readonly TextWriter _output;
    private ModulePackage? _package;

    /// <summary>
    ///     Constructor.
    /// </summary>
    /// <param name="installedVersion">Version of the installed module.</param>
    /// <param name="output">Where each journal line is written too.</param>
    public InMemoryUpgradeService(Version installedVersion, TextWriter output)
    {
        _installedVersion = installedVersion;
        _output = output;
    }

    /// <summary>
    ///     Every call, in order, one line each.
    /// </summary>
    public List<string> Journal { get; } = new();

    /// <inheritdoc />
    public IUpgradeService GetUpgradeService() => this;

    /// <inheritdoc />
    public Task<Version> GetCurrentVersionAsync() => Task.FromResult(_installedVersion);

    /// <inheritdoc />
    public void LogProgress(string message, string? messageId) => Write($"progress: {message}");

    /// <inheritdoc />
    public void LogError(string message, Exception exception) => Write($"error: {message} ({exception.Message})");

    /// <inheritdoc />
    public ModulePackage LoadPackageFromPbPckFile(Stream stream)
    {
        var package = JsonSerializer.Deserialize<ModulePackage>(stream)!;
        Write($"load package ({package.SolutionObjects.Count} objects)");
        return package;
    }

    /// <inheritdoc />
    public Task BeginAsync(ModulePackage package)
    {
        _package = package;
        return WriteAsync("begin");
    }

    /// <inheritdoc />
    public Task CompleteAsync() => WriteAsync("complete");

    /// <inheritdoc />
    public Task DeletePackageAsync() => WriteAsync("delete package");

    /// <inheritdoc />
    public void PrepareObjectForDeployment(SolutionObject solutionObject) => Write($"prepare {solutionObject.ContentId}");

    /// <inheritdoc />
    public virtual Task DeployObjectAsync(SolutionObject solutionObject) => WriteAsync($"deploy {solutionObject.ContentId}");

    /// <inheritdoc />
    public IList<string> GetViewMaterializationOrder() =>
        _package!.SolutionObjects.Where(c => c.ObjectType == "View").Select(c => c.ContentId).ToList();

    /// <inheritdoc />
    public Task MaterializeObjectAsync(SolutionObject solutionObject) => WriteAsync($"materialize object {solutionObject.ContentId}");

    /// <inheritdoc />
    public Task MaterializeViewAsync(string contentId) => WriteAsync($"materialize view {contentId}");

    /// <inheritdoc />
    public Task ExecuteNonQueryAsync(string sql) => WriteAsync($"sql: {sql.Trim()}");

    private void Write(string line)
    {
        Journal.Add(line);
        _output.WriteLine(line);
    }

    private Task WriteAsync(string line)
    {
        Write(line);
        return Task.CompletedTask;
    }
}
