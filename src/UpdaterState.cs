using System.Globalization;

namespace MyHotel.Updater;

/// <summary>
/// Everything the updater knows about where the versions live and which one to use.
/// The pieces below just read and write files.
/// </summary>
public static class UpdaterState
{
    /// <summary>What gets launched, inside every version folder.</summary>
    public const string AppExe = "MyHotelFrontdesk.exe";

    /// <summary>This program, at its fixed place.</summary>
    public const string LauncherExe = "MyHotelLauncher.exe";

    /// <summary>How many crashes since the trial started count as "this version is broken".</summary>
    public const int CrashesToRollBack = 3;

    /// <summary>Sent with an update launch: switch now, no questions.</summary>
    public const string UpdateNowArg = "--update-now";

    /// <summary>
    /// Per-user folder, so each Windows user has their own versions and state files.
    /// </summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MyHotelApp");
    public static string VersionsDir => Path.Combine(Root, "versions");

    /// <summary>Fixed name, so shortcuts can point here forever.</summary>
    public static string LauncherPath => Path.Combine(Root, LauncherExe);

    private static string StateFile(string name) => Path.Combine(Root, name);
    private static string Read(string name)
    {
        // A missing or unreadable file reads as empty, and callers treat empty as "not set".
        try { return File.Exists(StateFile(name)) ? File.ReadAllText(StateFile(name)).Trim() : ""; } catch { return ""; }
    }
    private static void Write(string name, string value)
    {
        Directory.CreateDirectory(Root);
        // Setting a value to empty or null deletes the file, which reads back as empty.
        if (string.IsNullOrEmpty(value)) { try { File.Delete(StateFile(name)); } catch { } return; }
        File.WriteAllText(StateFile(name), value);
    }

    /// <summary>The version currently in service.</summary>
    public static string Current { get => Read("current.txt"); set => Write("current.txt", value); }

    /// <summary>Where we came from, for a rollback.</summary>
    public static string Previous { get => Read("previous.txt"); set => Write("previous.txt", value); }

    /// <summary>A newly arrived version, waiting for the next start.</summary>
    public static string Pending { get => Read("pending.txt"); set => Write("pending.txt", value); }

    /// <summary>
    /// The one case that allows going BACK: when this names the pending version, ApplyPending
    /// is allowed to move to that older version; otherwise an older pending version is refused.
    /// </summary>
    public static string GoingBackTo { get => Read("goingback.txt"); set => Write("goingback.txt", value); }

    /// <summary>The hotel site id last saved with a startup entry; the install window offers it again.</summary>
    public static string LastSite { get => Read("lastsite.txt"); set => Write("lastsite.txt", value); }

    /// <summary>
    /// A null version gives the versions folder itself, which has no app exe, so IsInstalled is
    /// false.
    /// </summary>
    public static string FolderOf(string version) => Path.Combine(VersionsDir, version ?? "");
    public static string ExeOf(string version) => Path.Combine(FolderOf(version), AppExe);
    public static bool IsInstalled(string version) => !string.IsNullOrEmpty(version) && File.Exists(ExeOf(version));

    /// <summary>
    /// The version folder an exe lies in, or null when it is not directly inside the
    /// versions folder.
    /// </summary>
    public static string? VersionOfExe(string? exePath)
    {
        try
        {
            // Only an exe directly inside a version folder counts; for example
            // versions\4.2\bin\x.exe gives null.
            var folder = Path.GetDirectoryName(Path.GetFullPath(exePath ?? ""));
            var parent = Path.GetDirectoryName(folder);
            // Trailing backslashes are trimmed and case is ignored so path spellings of the same
            // folder compare equal.
            if (parent != null && string.Equals(
                Path.GetFullPath(parent).TrimEnd('\\'), Path.GetFullPath(VersionsDir).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase))
                return Path.GetFileName(folder);
        }
        catch { }
        return null;
    }

    /// <summary>Installed versions, newest first. Unfinished downloads and folders without the app are left out.</summary>
    public static List<string> Installed()
    {
        if (!Directory.Exists(VersionsDir)) return new List<string>();
        // Folders ending ".partial" are downloads still in progress and are never offered, even
        // when the exe is already there.
        return Directory.GetDirectories(VersionsDir).Select(Path.GetFileName).Where(v => !v!.EndsWith(".partial", StringComparison.OrdinalIgnoreCase) && IsInstalled(v!))
            .OrderByDescending(v => v, Comparer<string>.Create(CompareVersions)).ToList()!;
    }

    /// <summary>
    /// Compares dotted numbers: "4.2.1.0" beats "4.2.0.19", "4.10" beats "4.9". String
    /// comparison gets those wrong, and a wrong answer here means running an old version over
    /// a new one.
    /// </summary>
    public static int CompareVersions(string? a, string? b)
    {
        // Parts that are not numbers count as 0, and missing parts count as 0, so "4.2" equals
        // "4.2.0".
        var x = (a ?? "").Split('.');
        var y = (b ?? "").Split('.');
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            long p = 0, q = 0;
            if (i < x.Length) long.TryParse(x[i], out p);
            if (i < y.Length) long.TryParse(y[i], out q);
            // The first differing part decides: "4.10" against "4.9" compares 10 with 9.
            if (p != q) return p.CompareTo(q);
        }
        return 0;
    }

    // --- trial -----------------------------------------------------------------------

    /// <summary>The version whose first runs are being watched.</summary>
    public static string TrialVersion
    {
        // trial.txt holds "version|ticks"; with no bar the whole text is the version.
        get { var t = Read("trial.txt"); var i = t.IndexOf('|'); return i <= 0 ? t : t.Substring(0, i); }
    }

    private static DateTime TrialStartUtc
    {
        get
        {
            var t = Read("trial.txt"); var i = t.IndexOf('|');
            // Without a readable start time, counting starts from DateTime.MinValue, so every
            // recorded crash counts.
            return i > 0 && long.TryParse(t.Substring(i + 1), out var ticks)
                ? new DateTime(ticks, DateTimeKind.Utc) : DateTime.MinValue;
        }
    }

    public static void StartTrial(string version) =>
        Write("trial.txt", version + "|" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));

    /// <summary>Proven: nothing more is counted against it.</summary>
    public static void MarkHealthy(string version)
    {
        if (!string.IsNullOrEmpty(version) && TrialVersion == version) { Write("trial.txt", ""); Log("healthy: " + version); }
    }

    public static void RecordCrash(string version)
    {
        if (string.IsNullOrEmpty(version)) return;
        try
        {
            Directory.CreateDirectory(Root);
            // One line of UTC ticks is appended per crash; the file is kept per version and never
            // cleared here.
            File.AppendAllText(StateFile("crashes_" + version + ".txt"), DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + Environment.NewLine);
        }
        catch { }
    }

    private static int CrashesSince(string version, DateTime sinceUtc)
    {
        try
        {
            var p = StateFile("crashes_" + version + ".txt");
            if (!File.Exists(p)) return 0;
            var since = sinceUtc.Ticks;
            // Only crashes at or after the trial start count, so crashes from an earlier trial of
            // the same version are ignored.
            return File.ReadAllLines(p).Count(l => long.TryParse(l.Trim(), out var t) && t >= since);
        }
        catch { return 0; }
    }

    /// <summary>True and a reason when the version on trial is crashing and an older one exists.</summary>
    public static bool ShouldRollBack(out string reason)
    {
        reason = "";
        var trial = TrialVersion;
        // Only the version on trial that is also current can be rolled back, and only when the
        // previous one is still installed.
        if (string.IsNullOrEmpty(trial) || trial != Current || !IsInstalled(Previous)) return false;
        var n = CrashesSince(trial, TrialStartUtc);
        if (n < CrashesToRollBack) return false;
        reason = trial + " crashed " + n + " times in its first minutes";
        return true;
    }

    /// <summary>
    /// Goes back one step and keeps the same version from being put on again.
    /// Returns the version switched to, or null when there is nothing older to go back to.
    /// </summary>
    public static string? RollBack(string reason)
    {
        var broken = Current; var older = Previous;
        if (!IsInstalled(older)) { Log("roll back not possible (no previous version): " + reason); return null; }
        // Previous is cleared, so a second rollback in a row finds nothing and returns null.
        Current = older; Previous = ""; Pending = ""; Write("trial.txt", "");
        // Blocks the broken version so it is not put on again.
        Block(broken);
        try { File.AppendAllText(StateFile("rollback.txt"), DateTime.UtcNow.ToString("u") + "|" + broken + "|" + older + "|" + reason + Environment.NewLine); } catch { }
        Log("rolled back " + broken + " -> " + older + ": " + reason);
        return older;
    }

    /// <summary>When the last roll back happened, for the notice; empty when it never happened.</summary>
    public static string LastRollBack
    {
        get { try { var p = StateFile("rollback.txt"); return File.Exists(p) ? (File.ReadAllLines(p).LastOrDefault(l => l.Trim().Length > 0) ?? "") : ""; } catch { return ""; } }
    }

    // --- versions never to put on ---------------------------------------------------------

    public static List<string> Blocked => Read("blocked.txt").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();

    public static void Block(string version)
    {
        if (string.IsNullOrEmpty(version)) return;
        var blocked = Blocked; if (!blocked.Contains(version)) { blocked.Add(version); Write("blocked.txt", string.Join(Environment.NewLine, blocked)); }
    }

    public static void Unblock(string version)
    {
        var blocked = Blocked; if (blocked.Remove(version)) Write("blocked.txt", string.Join(Environment.NewLine, blocked));
    }

    /// <summary>
    /// Switches Pending into Current. When the pending version is OLDER than what is already
    /// current, it only switches if the person asked for it (GoingBackTo names exactly that
    /// version) — otherwise the question is dropped and the current version opens as-is.
    /// </summary>
    public static bool ApplyPending()
    {
        var pending = Pending;
        if (string.IsNullOrEmpty(pending)) return false;
        // A pending version that is missing or already current is cleared so it is not checked
        // again.
        if (!IsInstalled(pending) || pending == Current) { Pending = ""; return false; }
        if (!string.IsNullOrEmpty(Current)
            && CompareVersions(pending, Current) < 0
            && GoingBackTo != pending)
        {
            Pending = "";   // drop the stale question, open what we have
            Log("not switched to " + pending + ": older than " + Current + " and not asked for");
            return false;
        }
        // Cleared first so an allowed step back is used only once.
        GoingBackTo = "";   // an explicit step back was taken, if that is what this was
        Previous = Current; Current = pending; Pending = "";
        // The new version starts a trial, so its early crashes can trigger a rollback.
        StartTrial(pending);
        Log("switched to " + pending + " (previous " + Previous + ")");
        return true;
    }

    /// <summary>Keeps the newest versions (so a rollback is possible) and removes old unfinished downloads.</summary>
    public static void Cleanup(int keep = 3)
    {
        try
        {
            if (!Directory.Exists(VersionsDir)) return;
            // Current, Previous and Pending are never deleted, whatever their age.
            var protect = new HashSet<string>(new[] { Current, Previous, Pending }.Where(v => !string.IsNullOrEmpty(v)), StringComparer.OrdinalIgnoreCase);
            foreach (var name in Directory.GetDirectories(VersionsDir).Select(Path.GetFileName).ToList().Where(v => v!.EndsWith(".partial", StringComparison.OrdinalIgnoreCase)))
            {   // interrupted downloads, a day old
                // Partial folders are removed only after a day without writes, so a download still
                // running is left alone.
                var p = Path.Combine(VersionsDir, name!); if (Directory.GetLastWriteTimeUtc(p) < DateTime.UtcNow.AddDays(-1)) TryDelete(p);
            }
            // interrupted file downloads, a day old
            foreach (var part in Directory.GetFiles(VersionsDir, "*.partial")) { if (File.GetLastWriteTimeUtc(part) < DateTime.UtcNow.AddDays(-1)) { try { File.Delete(part); } catch { } } }
            var installed = Installed().Where(v => !protect.Contains(v)).ToList();
            // With keep 3 and two protected names, one more unprotected version is kept, newest
            // first; with three or more protected names all others go.
            foreach (var v in installed.Skip(Math.Max(0, keep - protect.Count))) TryDelete(FolderOf(v));
        }
        catch { }
    }

    private static void TryDelete(string dir) { try { Directory.Delete(dir, true); Log("removed " + Path.GetFileName(dir)); } catch { } }

    public static void Log(string line)
    {
        try
        {
            Directory.CreateDirectory(Root);
            var p = StateFile("updater.log");
            // Past about 1 MB the log is deleted and starts over, not trimmed.
            if (File.Exists(p) && new FileInfo(p).Length > 1000000) File.Delete(p);
            // Local time with the machine name, so logs from several machines can be told apart.
            File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + Environment.MachineName + " " + line + Environment.NewLine);
        }
        catch { }
    }
}
