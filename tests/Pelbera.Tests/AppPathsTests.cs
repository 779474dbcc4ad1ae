/*
 * Checks how AppPaths.Initialize picks its data folder and copies files from the DynamicHub and
 * DeskPop roaming folders. Each test runs inside its own TempRoaming, so the roaming folder starts
 * empty. The first test fills both legacy folders with files that have different write times, then
 * runs Initialize twice so that the second run shows what the marker does. The second test blocks
 * the Pelbera folder and expects a fallback.
 */
namespace Pelbera.Tests;

public class AppPathsTests
{
    /// <summary>
    /// The write time is set after writing because WriteAllText stamps the current time, and these
    /// tests depend on which copy is newer.
    /// </summary>
    private static void WriteFile(string path, string text, DateTime writtenUtc)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, writtenUtc);
    }

    [Fact]
    public void Initialize_MigratesNewestLegacyCopyPerFileOnce()
    {
        using var roaming = new TempRoaming();
        // Which copy wins is decided by write time alone: settings.json is two days newer in
        // DynamicHub, and snippets.json is two days newer in DeskPop.
        var old = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        WriteFile(roaming.PathOf("DynamicHub", "settings.json"), "hub settings", old.AddDays(2));
        WriteFile(roaming.PathOf("DeskPop", "settings.json"), "pop settings", old);
        WriteFile(roaming.PathOf("DynamicHub", "snippets.json"), "hub snippets", old);
        WriteFile(roaming.PathOf("DeskPop", "snippets.json"), "pop snippets", old.AddDays(2));
        WriteFile(roaming.PathOf("DeskPop", "notes.txt"), "legacy notes", old.AddDays(5));
        // notes.txt already exists in Pelbera, so the legacy copy must not replace it, even though
        // it is five days newer.
        WriteFile(roaming.PathOf("Pelbera", "notes.txt"), "current notes", old);

        AppPaths.Initialize();

        Assert.Equal(roaming.PathOf("Pelbera"), AppPaths.DataFolder);
        Assert.Equal("hub settings", File.ReadAllText(AppPaths.SettingsFile));
        Assert.Equal("pop snippets", File.ReadAllText(AppPaths.SnippetsFile));
        Assert.Equal("current notes", File.ReadAllText(AppPaths.NotesFile));
        Assert.True(File.Exists(roaming.PathOf("Pelbera", ".migrated-from-legacy")));
        // Two files were copied, one from each legacy folder; notes.txt is not counted because the
        // existing file was kept.
        Assert.Equal("completed now, 2 file(s) copied from 2 legacy folder(s)", AppPaths.MigrationSummary);

        // With the marker written, a later start reads no legacy folder, even for a missing file.
        File.Delete(AppPaths.SettingsFile);
        AppPaths.Initialize();

        Assert.False(File.Exists(AppPaths.SettingsFile));
        Assert.Equal("already completed earlier", AppPaths.MigrationSummary);
        // The legacy copy is still there, so the missing settings file shows that the second run
        // read nothing.
        Assert.Equal("hub settings", File.ReadAllText(roaming.PathOf("DynamicHub", "settings.json")));
    }

    [Fact]
    public void Initialize_FallsBackToLegacyFolderWhenPelberaFolderIsUnusable()
    {
        using var roaming = new TempRoaming();
        // The DeskPop folder is created so that the expected fallback has an existing legacy
        // folder to use.
        Directory.CreateDirectory(roaming.PathOf("DeskPop"));
        // A file where the folder should be makes CreateDirectory throw.
        File.WriteAllText(roaming.PathOf("Pelbera"), "");

        AppPaths.Initialize();

        Assert.Equal(roaming.PathOf("DeskPop"), AppPaths.DataFolder);
        Assert.StartsWith("FAILED", AppPaths.MigrationSummary);
    }
}
