/*
 * Supplies two directory paths for the desktop shells. The asset directory is computed once
 * through a Lazy and, inside a macOS app bundle, points at Contents/Resources. The data directory
 * is a per-user folder under local application data, created on first access under a lock and
 * cached for later calls.
 */
namespace GnollHackM;

/// <summary>
/// Resolves the asset and data directories for the Avalonia-backed desktop shells.
/// </summary>
public static class GHAvaloniaPaths
{
    public static string AssetDirectory => _assetDirectory.Value;

    public static string DataDirectory
    {
        get
        {
            lock (_dataDirectoryLock)
            {
                if (_dataDirectory is null)
                {
                    var folderName = "GnollHack";
                    var dataDirectory = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                        folderName);
                    Directory.CreateDirectory(dataDirectory);
                    _dataDirectory = dataDirectory;
                }

                return _dataDirectory;
            }
        }
    }

    private static string FindAssetDirectory()
    {
        // Inside a macOS app bundle the assets live in Contents/Resources; otherwise next to the executable.
        var basedir = AppContext.BaseDirectory;
        if (OperatingSystem.IsMacOS())
        {
            var trimmed = basedir.TrimEnd('/');
            // Example: a BaseDirectory of /Applications/X.app/Contents/MacOS/ trims to
            // .../Contents/MacOS, and its parent gives .../Contents/Resources, returned with a
            // trailing slash like BaseDirectory.
            if (trimmed.EndsWith("/Contents/MacOS", StringComparison.Ordinal))
            {
                var resources = Path.Combine(Path.GetDirectoryName(trimmed)!, "Resources");
                if (Directory.Exists(resources))
                {
                    return resources + "/";
                }
            }
        }

        return basedir;
    }

    private static readonly object _dataDirectoryLock = new();
    private static string? _dataDirectory = null;
    /// <summary>
    /// Lazy's default thread-safe mode runs FindAssetDirectory at most once, on the first
    /// AssetDirectory read.
    /// </summary>
    private static readonly Lazy<string> _assetDirectory = new(FindAssetDirectory);
}
