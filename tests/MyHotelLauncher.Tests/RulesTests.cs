/*
 * Checks UpdaterState's rules in the test process, without the launcher. xUnit builds a new
 * instance per test, so each test points XDG_DATA_HOME at a fresh temporary folder, where the
 * state files and version folders land, and Dispose deletes it. Have makes versions look
 * installed. The tests then set Current, Pending and GoingBackTo directly and check what
 * ApplyPending, RecordCrash, ShouldRollBack, RollBack and Cleanup make of them.
 */
using MyHotel.Updater;
using Xunit;

/// <summary>The rules of UpdaterState that the starts rest on, on its own files in a temporary
/// folder (LocalApplicationData follows XDG_DATA_HOME at each call).</summary>
public class RulesTests : IDisposable
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "myhotel-rules-" + Guid.NewGuid().ToString("N"));

    public RulesTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);

    public void Dispose() { try { Directory.Delete(_data, true); } catch { } }

    /// <summary>
    /// A version folder holding an empty exe is enough for Installed to count the version.
    /// </summary>
    private static void Have(params string[] versions)
    {
        foreach (string v in versions)
        {
            Directory.CreateDirectory(UpdaterState.FolderOf(v));
            File.WriteAllText(UpdaterState.ExeOf(v), "");
        }
    }

    [Fact]
    public void VersionsAreOrderedByNumberNewestFirst()
    {
        // Parts compare as numbers: 1 > 0 decides before 19 is reached, 10 > 9, and a missing part
        // counts as 0.
        Assert.True(UpdaterState.CompareVersions("4.2.1.0", "4.2.0.19") > 0);
        Assert.True(UpdaterState.CompareVersions("4.10", "4.9") > 0);
        Assert.Equal(0, UpdaterState.CompareVersions("4.2", "4.2.0"));
        Have("4.9", "4.10", "4.2.0.19", "4.11.partial");
        Directory.CreateDirectory(UpdaterState.FolderOf("5.0"));   // no app in it
        // 4.11.partial is not listed, and neither is 5.0, which has no exe.
        Assert.Equal(new[] { "4.10", "4.9", "4.2.0.19" }, UpdaterState.Installed());
        Assert.Equal("4.10", UpdaterState.VersionOfExe(UpdaterState.ExeOf("4.10")));
        // Only the exe directly inside a version folder yields a version.
        Assert.Null(UpdaterState.VersionOfExe(Path.Combine(UpdaterState.FolderOf("4.10"), "bin", "x.exe")));
    }

    [Fact]
    public void AnOlderPendingVersionIsDroppedUnlessGoingBackToNamesIt()
    {
        Have("4.2", "4.3");
        UpdaterState.Current = "4.3";
        UpdaterState.Pending = "4.2";
        // 4.2 is older than the current 4.3, so ApplyPending refuses it and clears Pending.
        Assert.False(UpdaterState.ApplyPending());
        Assert.Equal("", UpdaterState.Pending);
        UpdaterState.Pending = UpdaterState.GoingBackTo = "4.2";
        Assert.True(UpdaterState.ApplyPending());
        Assert.Equal("4.2", UpdaterState.Current);
        Assert.Equal("4.3", UpdaterState.Previous);
        Assert.Equal("", UpdaterState.GoingBackTo);
        Assert.Equal("4.2", UpdaterState.TrialVersion);
    }

    [Fact]
    public void CrashesSinceTheTrialStartRollBackAndBlockUntilHealthy()
    {
        Have("4.2", "4.3");
        UpdaterState.Current = "4.2";
        UpdaterState.Pending = "4.3";
        UpdaterState.RecordCrash("4.3");   // before its trial: not counted
        // Places the trial's start clearly after that first crash.
        Thread.Sleep(20);
        Assert.True(UpdaterState.ApplyPending());
        UpdaterState.RecordCrash("4.3");
        UpdaterState.RecordCrash("4.3");
        // Two crashes since the trial started do not roll back; the third does.
        Assert.False(UpdaterState.ShouldRollBack(out _));
        UpdaterState.RecordCrash("4.3");
        Assert.True(UpdaterState.ShouldRollBack(out string reason));
        Assert.Equal("4.2", UpdaterState.RollBack(reason));
        Assert.Equal("4.2", UpdaterState.Current);
        Assert.Contains("4.3", UpdaterState.Blocked);
        Assert.Contains("|4.3|4.2|", UpdaterState.LastRollBack);
        // With 4.3 blocked and 4.2 current, no older version is left to roll back to.
        Assert.Null(UpdaterState.RollBack("again"));   // nothing older left
        UpdaterState.Unblock("4.3");
        Assert.Empty(UpdaterState.Blocked);

        UpdaterState.Pending = "4.3";
        UpdaterState.ApplyPending();
        // Once the version is marked healthy, later crashes no longer roll back.
        UpdaterState.MarkHealthy("4.3");
        for (int i = 0; i < 3; i++) UpdaterState.RecordCrash("4.3");
        Assert.False(UpdaterState.ShouldRollBack(out _));
    }

    [Fact]
    public void CleanupKeepsTheVersionsInUseAndRemovesOldOnesAndDayOldDownloads()
    {
        Have("4.0", "4.1", "4.2", "4.3");
        UpdaterState.Current = "4.3";
        UpdaterState.Previous = "4.0";
        string oldPart = UpdaterState.FolderOf("install-1.partial"), newPart = UpdaterState.FolderOf("install-2.partial");
        Directory.CreateDirectory(oldPart);
        Directory.CreateDirectory(newPart);
        Directory.SetLastWriteTimeUtc(oldPart, DateTime.UtcNow.AddDays(-2));
        UpdaterState.Cleanup();
        // Keeps current 4.3, previous 4.0 and the next newest 4.2, and removes 4.1. The
        // two-day-old download folder goes; the new one stays.
        Assert.Equal(new[] { "4.3", "4.2", "4.0" }, UpdaterState.Installed());
        Assert.False(Directory.Exists(oldPart));
        Assert.True(Directory.Exists(newPart));
    }
}
