using System.Reflection;
using Profitbase.Invision.Packaging;
using Profitbase.Invision.Packaging.Upgrade;

namespace PackageUpgrader;

/// <summary>
///     Abstract base upgrader class.
/// </summary>
public abstract class UpgraderBase
{
    /// <summary>
    ///     Messageid for prepare objects progress.
    /// </summary>
    private string? ObjectPreparationMessageId;


    /// <summary>
    ///     Messageid for import objects progress.
    /// </summary>
    private string? ObjectImportMessageId;

    /// <summary>
    ///     Messageid for materialize objects progress.
    /// </summary>
    private string? ObjectMaterializationMessageId;

    /// <summary>
    ///     Log SQL Script by sending a new message each time.
    /// </summary>
    private string? SqlScriptMessageId;

    /// <summary>
    ///     Reference to upgrade service.
    /// </summary>
    protected readonly IUpgradeService _upgradeService;

    /// <summary>
    ///     Constructor.
    /// </summary>
    protected UpgraderBase(IUpgradeService upgradeService)
    {
        _upgradeService = upgradeService;
    }

    /// <summary>
    ///     Execute the upgrade
    /// </summary>
    public async Task ExecuteAsync()
    {
        // New ids on each run keep one id per phase, shared by all of that phase's messages, and
        // never reused across runs.
        ObjectPreparationMessageId = Guid.NewGuid().ToString();
        ObjectImportMessageId = Guid.NewGuid().ToString();
        ObjectMaterializationMessageId = Guid.NewGuid().ToString();
        // Begin loads and starts the package, and CompleteAsync runs only after the subclass step
        // returns. An exception in either step skips EndExecuteAsync.
        var package = await BeginExecuteAsync();
        await ExecuteAsync(package);
        await EndExecuteAsync(package);
    }

    /// <summary>
    ///     Inheritors should implement this method.
    /// </summary>
    protected abstract Task ExecuteAsync(ModulePackage package);

    /// <summary>
    ///     Begin Upgrade. Default action is to read package from file and start upgrade.
    /// </summary>
    protected virtual async Task<ModulePackage> BeginExecuteAsync()
    {
        // The package file is found by the concrete upgrader's namespace, so each upgrader's
        // .pbpck must sit in the folder that matches its namespace.
        var pbPckFileName = GetPbPckFileName(GetType().Namespace!);
        if (string.IsNullOrEmpty(pbPckFileName))
        {
            throw new Exception("Required .pbpck file not set.");
        }
        // GetExecutingAssembly is the assembly containing UpgraderBase, so packages must be
        // embedded there.
        using var packageStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(pbPckFileName);
        if (packageStream == null)
        {
            throw new Exception("Unable to create stream from .pbpck file.");
        }
        // The stream is disposed when this method returns, so the package must be fully read by
        // this call.
        var package = _upgradeService.LoadPackageFromPbPckFile(packageStream);
        await _upgradeService.BeginAsync(package);
        return package;
    }

    /// <summary>
    ///     End execution.
    /// </summary>
    /// <param name="package">Package loaded from file.</param>
    protected virtual async Task EndExecuteAsync(ModulePackage package)
    {
        await _upgradeService.CompleteAsync();
    }

    /// <summary>
    ///     Log progress for preparing objects.
    /// </summary>
    /// <param name="message"></param>
    protected virtual void LogProgressPrepareObjects(string message)
    {
        _upgradeService.LogProgress(message, ObjectPreparationMessageId);
    }


    /// <summary>
    ///     Log progress for materializing objects.
    /// </summary>
    /// <param name="message"></param>
    protected virtual void LogProgressMaterializeObjects(string message)
    {
        _upgradeService.LogProgress(message, ObjectMaterializationMessageId);
    }

    /// <summary>
    ///     Log progress for deploying objects.
    /// </summary>
    /// <param name="message"></param>
    protected virtual void LogProgressDeployObjects(string message)
    {
        _upgradeService.LogProgress(message, ObjectImportMessageId);
    }

    /// <summary>
    ///     Log progress for SQL scripts as a new message each time.
    /// </summary>
    /// <param name="message"></param>
    protected virtual void LogSqlScript(string message)
    {
        // A fresh id on each call makes every script its own message, unlike the shared per-phase
        // ids.
        _upgradeService.LogProgress(message, Guid.NewGuid().ToString());
    }

    /// <summary>
    ///     Get pbpck filename in the asssembly.
    /// </summary>
    /// <param name="callerNameSpace">Namespace where pbpck file is defined. Folder structure is same as namespace in class file.</param>
    protected static string GetPbPckFileName(string callerNameSpace)
    {
        // Prefix match, so a namespace also matches resources of any longer namespace starting
        // with it. The first match in manifest order wins.
        var pckFilename = Assembly.GetExecutingAssembly().GetManifestResourceNames()
            .Where(c => c.EndsWith(".pbpck", StringComparison.OrdinalIgnoreCase) && c.StartsWith(callerNameSpace, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        if (pckFilename != null)
        {
            return pckFilename;
        }

        throw new Exception("Required .pbpck file not found. Add package file as an 'Embedded resource' and match namespace with folder name. File location should match caller namespace: " + callerNameSpace);
    }
}
