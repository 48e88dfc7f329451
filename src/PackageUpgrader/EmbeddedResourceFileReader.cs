using System.Reflection;

namespace PackageUpgrader;

/// <summary>
///     Helper for embedding several text files in assembly and reading them again into strings.
/// </summary>
internal static class EmbeddedResourceFileReader
{
    /// <summary>
    ///     Reads a embedded file and returns text.
    /// </summary>
    /// <param name="file">File path.</param>
    internal static string ReadAllText(string file)
    {
        // GetCallingAssembly is the assembly of the method calling ReadAllText, so the resource is
        // looked up there; a missing resource gives a null stream, which StreamReader rejects.
        using var stream = Assembly.GetCallingAssembly().GetManifestResourceStream(file);
        using var streamReader = new StreamReader(stream!);
        return streamReader.ReadToEnd();
    }
}
