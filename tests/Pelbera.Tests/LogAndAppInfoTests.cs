/*
 * Checks that Log rolls over a log file that has grown too large, and that AppInfo.Version is
 * taken from the assembly's informational version.
 */
using System.Reflection;

namespace Pelbera.Tests;

public class LogAndAppInfoTests
{
    [Fact]
    public void Log_RollsAFullFileOverToDotOne()
    {
        using var roaming = new TempRoaming();
        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.LogFile)!);
        // The file is one byte over 512 KiB before Log.Info writes.
        File.WriteAllText(AppPaths.LogFile, new string('x', 512 * 1024 + 1));
        File.WriteAllText(AppPaths.LogFile + ".1", "older rollover");

        Log.Info("after rollover");

        // The length shows the full file replaced the older .1 file, and the new log holds only
        // the one new line.
        Assert.Equal(512 * 1024 + 1, new FileInfo(AppPaths.LogFile + ".1").Length);
        var line = Assert.Single(File.ReadAllLines(AppPaths.LogFile));
        Assert.EndsWith("INFO  after rollover", line);
    }

    [Fact]
    public void Version_TrimsTheCommitHashSuffix()
    {
        var informational = typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;

        // Without a '+' suffix in the version, this test would not exercise the trimming at all.
        Assert.Contains('+', informational);
        Assert.Equal("1.3.0", AppInfo.Version);
    }
}
