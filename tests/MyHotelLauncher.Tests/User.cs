using System.Diagnostics;
using System.IO.Compression;
using Xunit;

// One window on the screen at a time: the tests that start the launcher must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A new Windows user for one test: a temporary HOME (Mono keeps the registry there) in
/// which the built launcher runs under Mono, its windows answered with xdotool as a person would.</summary>
internal sealed class User : IDisposable
{
    /// <summary>The built launcher and front desk stand-in (4.2.0.0), beside the tests.</summary>
    public static readonly string Bin = AppContext.BaseDirectory;
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", "..", "stubs"));
    public readonly string Home = Path.Combine(Path.GetTempPath(), "myhotel-test-" + Guid.NewGuid().ToString("N"));
    public string Root => Path.Combine(Home, ".local", "share", "MyHotelApp");
    public string Launcher => Path.Combine(Root, "MyHotelLauncher.exe");
    public string Desktop => Path.Combine(Home, "Desktop", "MyHotelApp.lnk");
    public string StartMenu => Path.Combine(Home, ".config", "Microsoft", "Windows", "Start Menu", "Programs", "MyHotelApp.lnk");

    private readonly List<Process> _started = new();

    public User() => Directory.CreateDirectory(Home);

    /// <summary>A launcher left with a window open by a failed test is ended with it.</summary>
    public void Dispose()
    {
        foreach (var p in _started) try { if (!p.HasExited) p.Kill(); } catch { }
        try { Directory.Delete(Home, true); } catch { }
    }

    /// <summary>Starts a launcher (the built one unless named) with these arguments.</summary>
    public Process Start(string? launcher, params string[] args)
    {
        var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { launcher ?? Path.Combine(Bin, "MyHotelLauncher.exe") }
            .Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = Home;
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        psi.EnvironmentVariables["MYHOTEL_UPDATE_SERVER"] = UpdateServer.Url;
        psi.EnvironmentVariables["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        _started.Add(Process.Start(psi)!);
        return _started.Last();
    }

    /// <summary>Waits for the launcher to end on its own, and gives its exit code.</summary>
    public static int Exit(Process p)
    {
        Assert.True(p.WaitForExit(60000), "the launcher did not end");
        return p.ExitCode;
    }

    /// <summary>Waits until this many windows have this title, then does to the newest what
    /// xdotool is told ({0} is that window): by default, presses Enter in it.</summary>
    public static void Answer(Process p, string title, string action = "key --window {0} Return", int windows = 1)
    {
        string[] ids = { };
        for (var until = DateTime.Now.AddSeconds(60); ids.Length < windows; Thread.Sleep(200))
        {
            Assert.False(DateTime.Now > until || p.HasExited, "no window \"" + title + "\"");
            ids = Xdotool("search --name \"^" + title + "$\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
        Thread.Sleep(500);
        Xdotool(string.Format(action, ids.Last()));
        Thread.Sleep(300);
    }

    private static string Xdotool(string args)
    {
        var psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>A zip of the front desk stand-in, as a release is shipped, in this user's HOME.</summary>
    public string Zip() => ZipIn(Home);

    public static string ZipIn(string folder)
    {
        string release = Path.Combine(folder, "release"), zip = Path.Combine(folder, "release.zip");
        if (File.Exists(zip)) return zip;
        Directory.CreateDirectory(release);
        File.Copy(Path.Combine(Bin, "MyHotelFrontdesk.exe"), Path.Combine(release, "MyHotelFrontdesk.exe"));
        ZipFile.CreateFromDirectory(release, zip);
        return zip;
    }

    /// <summary>Waits up to ten seconds for what a started program does.</summary>
    public static bool Until(Func<bool> done)
    {
        for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
        return done();
    }

    /// <summary>`MyHotelLauncher.exe install &lt;zip&gt;` with these startup entries, its report closed.</summary>
    public void Install(params string[] startups)
    {
        var p = Start(null, new[] { "install", Zip() }.Concat(startups.SelectMany(s => new[] { "--startup", s })).ToArray());
        Answer(p, "MyHotelApp installed");
        Assert.Equal(0, Exit(p));
    }

    /// <summary>The version folder's copy of an installed one, to stand for another version.</summary>
    public void AddVersion(string version, string from = "4.2.0.0")
    {
        Directory.CreateDirectory(Path.Combine(Root, "versions", version));
        foreach (string f in Directory.GetFiles(Path.Combine(Root, "versions", from)))
            File.Copy(f, Path.Combine(Root, "versions", version, Path.GetFileName(f)));
    }

    public string State(string file) => File.Exists(Path.Combine(Root, file)) ? File.ReadAllText(Path.Combine(Root, file)).Trim() : "";
    public void SetState(string file, string value) => File.WriteAllText(Path.Combine(Root, file), value);

    /// <summary>What the front desk stand-in of that version said when it started, once it did.</summary>
    public string Started(string version)
    {
        string file = Path.Combine(Root, "versions", version, "started.txt");
        return Until(() => File.Exists(file)) ? File.ReadAllText(file).Trim() : "";
    }

    /// <summary>A key of Mono's registry for this user (below ...\CurrentVersion) as its XML, "" when none.</summary>
    public string Registry(string key)
    {
        string file = Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", key, "values.xml");
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }
}
