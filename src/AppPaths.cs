using System.IO;
using System.Linq;

namespace Pelbera;

public static class AppPaths
{
    private static readonly string[] LegacyFolderNames = { "DynamicHub", "DeskPop" };
    private static readonly string[] DataFileNames =
    {
        "quicklaunch.json", "quicklaunch-groups.json", "window-position.json",
        "settings.json", "snippets.json", "notes.txt", "clipboard-history.json"
    };
    private const string MigrationMarkerName = ".migrated-from-legacy";

    private static string? _dataFolder;

    public static string MigrationSummary { get; private set; } = "not run";

    public static string RoamingRoot => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>The branded folder every Pelbera version shares from now on.</summary>
    public static string PelberaFolder => Path.Combine(RoamingRoot, "Pelbera");

    public static string DataFolder => _dataFolder ?? PelberaFolder;

    public static string QuickLaunchFile => Path.Combine(DataFolder, "quicklaunch.json");
    public static string QuickLaunchGroupsFile => Path.Combine(DataFolder, "quicklaunch-groups.json");
    public static string PositionFile => Path.Combine(DataFolder, "window-position.json");
    public static string SettingsFile => Path.Combine(DataFolder, "settings.json");
    public static string SnippetsFile => Path.Combine(DataFolder, "snippets.json");
    public static string NotesFile => Path.Combine(DataFolder, "notes.txt");
    public static string ClipboardHistoryFile => Path.Combine(DataFolder, "clipboard-history.json");
    public static string TasksFile => Path.Combine(DataFolder, "tasks.json");
    /// <summary>
    /// Log always lives in the Pelbera folder, even when a failed migration points DataFolder at a
    /// legacy folder.
    /// </summary>
    public static string LogFile => Path.Combine(PelberaFolder, "logs", "pelbera.log");

    /// <summary>Copies a damaged user file aside so recovery never overwrites the only copy.</summary>
    public static void BackupCorruptFile(string path)
    {
        try
        {
            // The timestamp in the name keeps earlier backups; overwrite false makes a same-second
            // repeat throw, which is logged instead of replacing a backup.
            if (File.Exists(path))
                File.Copy(path, path + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), false);
        }
        catch (Exception ex)
        {
            Log.Error("Backing up unreadable file " + path, ex);
        }
    }

    /// <summary>Decides which data folder this session uses. Copies each missing file once, taking the newest
    /// copy found in the legacy folders (DynamicHub, DeskPop); source files are never deleted or moved.</summary>
    public static void Initialize()
    {
        try
        {
            Directory.CreateDirectory(PelberaFolder);
            var marker = Path.Combine(PelberaFolder, MigrationMarkerName);
            // The marker makes migration one-time: once written, legacy folders are never read
            // again, even if they change.
            if (File.Exists(marker))
            {
                _dataFolder = PelberaFolder;
                MigrationSummary = "already completed earlier";
                return;
            }

            var legacyFolders = LegacyFolderNames
                .Select(name => Path.Combine(RoamingRoot, name))
                .Where(Directory.Exists)
                .ToList();

            var copied = 0;
            foreach (var fileName in DataFileNames)
            {
                var destination = Path.Combine(PelberaFolder, fileName);
                // An existing file in the Pelbera folder always wins, so a rerun after a partial
                // failure only fills the gaps.
                if (File.Exists(destination)) continue;

                // When both legacy folders hold a file, the one with the later write time is
                // taken, per file, so the result may mix folders.
                var newest = legacyFolders
                    .Select(folder => new FileInfo(Path.Combine(folder, fileName)))
                    .Where(info => info.Exists)
                    .OrderByDescending(info => info.LastWriteTimeUtc)
                    .FirstOrDefault();
                if (newest is null) continue;

                File.Copy(newest.FullName, destination, false);
                copied++;
            }

            // Written only after every copy succeeds; an exception leaves no marker, so the next
            // start retries.
            File.WriteAllText(marker,
                $"Pelbera data migration completed {DateTime.Now:yyyy-MM-dd HH:mm:ss}.{Environment.NewLine}" +
                $"Files copied: {copied}. Source folders (left untouched): " +
                (legacyFolders.Count == 0 ? "none" : string.Join(", ", legacyFolders)));
            _dataFolder = PelberaFolder;
            MigrationSummary = $"completed now, {copied} file(s) copied from {legacyFolders.Count} legacy folder(s)";
        }
        catch (Exception ex)
        {
            // Never block startup: fall back to whatever legacy folder already exists, or the Pelbera folder.
            _dataFolder = LegacyFolderNames.Select(name => Path.Combine(RoamingRoot, name))
                              .FirstOrDefault(Directory.Exists) ?? PelberaFolder;
            MigrationSummary = $"FAILED ({ex.GetType().Name}: {ex.Message}); using {DataFolder} for this session";
            Log.Error("Data migration", ex);
        }
    }
}
