/*
 * Picks one writable directory for data files and builds file paths inside it. The choice is made
 * once, on first access to DataDirectory. It tries an environment-variable override, then the base
 * directory, then local application data, then temp, and accepts each only after a probe file is
 * written and deleted. Helpers catch exceptions and fall back to another location instead of
 * throwing.
 */
namespace ValteTor.Core;

/// <summary>Central portable-data locations so ValteTor can be copied/exported without losing progress.</summary>
public static class AppPaths
{
    // Environment variable that overrides the data root.
    public const string DataDirectoryEnvironmentVariable = "FUNCRAFT_DATA_DIR";

    /// <summary>
    /// Lazy runs the selection at most once, so later changes to the variable or permissions go
    /// unnoticed for the process's lifetime.
    /// </summary>
    private static readonly Lazy<string> DataDirectoryLazy = new(ChooseDataDirectory);

    public static string PortableDirectory => SafeBaseDirectory();

    public static string LocalDataDirectory => SafeLocalDataDirectory();

    /// <summary>Writable directory for data files. Explicit env override wins. Otherwise the portable app folder is preferred and LocalApplicationData is used as a fallback.</summary>
    public static string DataDirectory
    {
        get
        {
            // With the default Lazy mode a thrown exception is cached, so every later access also
            // falls back to temp.
            try { return DataDirectoryLazy.Value; }
            catch { return SafeTempDirectory(); }
        }
    }

    public static string DataFile(string fileName)
    {
        // A null or blank name is replaced by a fixed default, so callers always get a file path.
        string safeName = string.IsNullOrWhiteSpace(fileName) ? "valtetor-data.txt" : fileName;
        try { return Path.Combine(DataDirectory, safeName); }
        catch { return Path.Combine(SafeTempDirectory(), safeName); }
    }

    public static bool CanWriteTo(string directory)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(directory)) return false;
            // The directory is created as a side effect, so probing can leave an empty folder
            // behind.
            Directory.CreateDirectory(directory);
            string probe = Path.Combine(directory, "valtetor-write-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    private static string ChooseDataDirectory()
    {
        string? requested = null;
        try { requested = Environment.GetEnvironmentVariable(DataDirectoryEnvironmentVariable); }
        catch { }
        return ResolveDataDirectory(requested);
    }

    /// <summary>Pure/testable directory selection. Invalid or non-writable explicit overrides are ignored before attempting to write.</summary>
    public static string ResolveDataDirectory(string? requestedDirectory)
    {
        if (!string.IsNullOrWhiteSpace(requestedDirectory))
        {
            try
            {
                // A relative override resolves against the current directory; a malformed one
                // throws, is swallowed, and the defaults are tried.
                string requested = Path.GetFullPath(requestedDirectory.Trim());
                if (CanWriteTo(requested)) return requested;
            }
            catch { }
        }

        string portable = SafeBaseDirectory();
        if (CanWriteTo(portable)) return portable;

        string local = SafeLocalDataDirectory();
        if (CanWriteTo(local)) return local;

        string temp = SafeTempDirectory();
        if (CanWriteTo(temp)) return temp;

        // If no candidate passes the probe, the base directory is still returned so callers get a
        // path.
        return portable;
    }

    private static string SafeBaseDirectory()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(AppContext.BaseDirectory)) return AppContext.BaseDirectory;
        }
        catch { }
        try { return Directory.GetCurrentDirectory(); }
        catch { return "."; }
    }

    private static string SafeLocalDataDirectory()
    {
        try
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrWhiteSpace(root)) return Path.Combine(root, "ValteTor");
        }
        catch { }
        return Path.Combine(SafeTempDirectory(), "ValteTor");
    }

    private static string SafeTempDirectory()
    {
        try
        {
            string temp = Path.GetTempPath();
            if (!string.IsNullOrWhiteSpace(temp)) return Path.Combine(temp, "ValteTor");
        }
        catch { }
        return Path.Combine(SafeBaseDirectory(), "ValteTorData");
    }
}
