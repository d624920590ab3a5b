/*
 * Tests the error log and its rotating file. Each test writes into its own fresh folder from
 * Fixtures.TempFolder, so no run sees another's files.
 */
using FenteZo.Core.Services.Diagnostics;

namespace FenteZo.Core.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void ErrorLogWritesAnEntryWithSourceAndException()
    {
        var folder = Path.Combine(Fixtures.TempFolder(), "Logs");
        ErrorLog.Configure(folder, "Designer");
        ErrorLog.Write("UI", new InvalidOperationException("boom"));

        Assert.Equal(Path.Combine(folder, "fentezo.log"), ErrorLog.CurrentPath);
        var line = File.ReadAllLines(ErrorLog.CurrentPath)[0];
        // The entry is expected as a UTC timestamp ending in Z, the bracketed host tag, the
        // source, and then the exception's type and message.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\dZ \[Designer engine 1\] UI: System.InvalidOperationException: boom$", line);
    }

    [Fact]
    public void LogRotatesAndKeepsOnlyTheNewestFiles()
    {
        var folder = Fixtures.TempFolder();
        // Every entry is longer than maxBytes, so each later write rotates. Four writes leave the
        // newest entry in the current file and the two before it in .1 and .2. With keep 2 the
        // first entry is gone.
        var log = new RotatingLogFile(folder, maxBytes: 10, keep: 2);
        foreach (var entry in new[] { "first entry", "second entry", "third entry", "fourth entry" })
            log.Write(entry);

        Assert.Equal("fourth entry", File.ReadAllText(log.CurrentPath).TrimEnd());
        Assert.Equal("third entry", File.ReadAllText(Path.Combine(folder, "fentezo.1.log")).TrimEnd());
        Assert.Equal("second entry", File.ReadAllText(Path.Combine(folder, "fentezo.2.log")).TrimEnd());
        Assert.Equal(3, Directory.GetFiles(folder).Length);
    }

    [Fact]
    public void LogFailureNeverReachesTheCaller()
    {
        // A plain file stands where the log folder should be, so the write fails. The file is left
        // unchanged and no exception escapes.
        var blocker = Path.Combine(Fixtures.TempFolder(), "not-a-folder");
        File.WriteAllText(blocker, "x");
        new RotatingLogFile(blocker).Write("lost");
        Assert.Equal("x", File.ReadAllText(blocker));
    }
}
