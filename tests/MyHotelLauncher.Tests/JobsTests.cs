using System.Reflection;
using System.Text;
using System.Windows.Forms;
using MyHotel.Updater;
using Xunit;

/// <summary>One test a job of shared/JOBS.md: the built launcher run under Mono as its users run it.</summary>
public class JobsTests
{
    /// <summary>
    /// User.Answer fills {0} with the window id through string.Format. At replaces only {1} and
    /// {2}, because a string.Format here would need that id already.
    /// </summary>
    private const string Click = "mousemove --window {0} {1} {2} click 1";
    private static string At(int x, int y) => Click.Replace("{1}", x.ToString()).Replace("{2}", y.ToString());
    /// <summary>
    /// These are points in window coordinates: At(34, 154) gives "mousemove --window {0} 34 154
    /// click 1". A change to the window's layout has to be followed here.
    /// </summary>
    internal static readonly string Main = At(34, 154), Kiosk = At(34, 176), Site = At(300, 223), Link = At(276, 314), Install = At(417, 381);

    /// <summary>Whether the file holds the text, in the one-byte or the Unicode form.</summary>
    private static bool Holds(string file, string text)
    {
        // Latin-1 turns every byte into exactly one char, so the file and the text, each taken as
        // bytes first, compare byte for byte. ShellLink writes the target in Encoding.Default and
        // the working folder and icon in UTF-16, hence the two forms: "A" in UTF-16 is the bytes
        // 41 00, searched for as "A\0".
        var bytes = Encoding.GetEncoding(28591);
        string all = bytes.GetString(File.ReadAllBytes(file));
        return all.Contains(bytes.GetString(Encoding.UTF8.GetBytes(text))) || all.Contains(bytes.GetString(Encoding.Unicode.GetBytes(text)));
    }

    [Fact]
    public void InstallWindowListsTheNewestStableAndThePilotsFromTheUpdateServer()
    {
        // This is set before the form is built, so its version list comes from the test server.
        Environment.SetEnvironmentVariable("MYHOTEL_UPDATE_SERVER", UpdateServer.Url);
        // Work the form posts back to its own thread then runs inside Application.DoEvents below.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using var form = new InstallForm();
        var list = (ComboBox)typeof(InstallForm).GetField("_version", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);
        form.Show();
        // Pumps messages for up to 30 seconds, until both versions have arrived.
        for (var until = DateTime.Now.AddSeconds(30); list.Items.Count < 2 && DateTime.Now < until; Thread.Sleep(50))
            Application.DoEvents();
        var items = list.Items.Cast<object>().Select(i => i.ToString()).ToList();
        form.Close();
        Application.DoEvents();   // its window leaves the screen now, not when the tests end
        // Only the first line of the pilot's notes shows: "The new room plan.\nTry it on one front
        // desk first." becomes "The new room plan.".
        Assert.Equal(new[] { "MyHotelApp 4.2.0.0 (newest stable version, recommended)",
                             "Pilot 4.3.0.0 (test version, needs a pilot code): The new room plan." }, items);
    }

    [Fact]
    public void FirstStartInstallsTheNewestStableFromTheUpdateServerAndStartsIt()
    {
        using var user = new User();
        // This uses the launcher from the build folder with nothing installed for this user, so
        // the install window opens by itself.
        var p = user.Start(null);
        User.Answer(p, "Install MyHotelApp", Install);
        User.Answer(p, "MyHotelApp installed");
        Assert.Equal(0, User.Exit(p));
        Assert.Contains("started:", user.Started("4.2.0.0"));
        Assert.Contains("installed 4.2.0.0 from " + Path.GetTempPath(), user.State("updater.log"));
        Assert.True(File.Exists(user.Desktop));
    }

    [Fact]
    public void ADamagedDownloadAPlainHttpLinkOrAnExpiredLinkInstallsNothing()
    {
        using var user = new User();
        var p = user.Start(null, "install");
        // From the link box, Shift+Tab, Down and Return choose the pilot.
        User.Answer(p, "Install MyHotelApp", Link + " key shift+Tab Down Return");   // the pilot
        // The confirmation carries the same title, so the test waits for a second window with that
        // title.
        User.Answer(p, "Install MyHotelApp", windows: 2);   // "Install pilot 4.3.0.0?" OK
        // The pilot zip has one byte flipped, so its SHA-256 differs from the one pilots.json
        // gives.
        Assert.True(User.Until(() => user.State("updater.log").Contains("install failed: the download is damaged")));
        User.Answer(p, "Install MyHotelApp", Link + " type " + UpdateServer.Url + "expired.zip");
        User.Answer(p, "Install MyHotelApp", Install);
        // The typed link is plain http and carries no fingerprint.
        Assert.True(User.Until(() => user.State("updater.log").Contains("install failed: a link with no fingerprint must start with https://")));
        Assert.Equal("", user.State("current.txt"));
        User.Answer(p, "Install MyHotelApp", "key --window {0} Escape");
        Assert.Equal(1, User.Exit(p));
        // Called in the test process, the same link reaches the server, which answers 403 for any
        // path ending in expired.zip.
        var expired = Assert.Throws<InvalidOperationException>(() => Installer.InstallFrom(UpdateServer.Url + "expired.zip", new List<string>(), "0", null));
        Assert.StartsWith("the install link has expired", expired.Message);
    }

    [Fact]
    public void InstallWindowRefusesKioskWithoutSiteThenInstallsThePastedLink()
    {
        using var user = new User();
        var p = user.Start(null, "install");
        User.Answer(p, "Install MyHotelApp", Kiosk);
        User.Answer(p, "Install MyHotelApp", Install);
        // Install with the kiosk tick but no site id opens a second window with the same title.
        // Enter closes it, and nothing is installed.
        User.Answer(p, "Install MyHotelApp", windows: 2);   // "Enter the hotel's site id"
        Assert.Equal("", user.State("current.txt"));
        User.Answer(p, "Install MyHotelApp", Site + " type 17759");
        User.Answer(p, "Install MyHotelApp", Link + " type " + user.Zip());
        User.Answer(p, "Install MyHotelApp", Install);
        User.Answer(p, "MyHotelApp installed");
        Assert.Equal(0, User.Exit(p));
        Assert.Contains("installed 4.2.0.0 from " + user.Zip(), user.State("updater.log"));
        Assert.Contains("name=\"MyHotelApp --mode kiosk --site 17759\"", user.Registry("run"));
    }

    [Fact]
    public void InstallAtOnceAddsShortcutsAppsEntryAndStartupEntries()
    {
        using var user = new User();
        // The second install adds the plain startup entry and keeps the kiosk one, because
        // StartWithWindows only adds entries.
        user.Install("--mode kiosk --site 17759");
        user.Install("");
        Assert.Equal("4.2.0.0", user.State("current.txt"));
        Assert.True(File.Exists(Path.Combine(user.Root, "versions", "4.2.0.0", "MyHotelFrontdesk.exe")));
        Assert.True(Holds(user.Desktop, user.Launcher) && Holds(user.StartMenu, user.Launcher));
        // Mono's registry XML escapes the quotes around the launcher path as &quot;.
        Assert.Contains(user.Launcher + "&quot; uninstall", user.Registry("uninstall/myhotelapp"));
        string run = user.Registry("run");
        Assert.Contains("name=\"MyHotelApp --mode kiosk --site 17759\"", run);
        Assert.Contains("name=\"MyHotelApp\"", run);
        Assert.Equal("17759", user.State("lastsite.txt"));

        // The zip does not exist, so the report window is titled just MyHotelApp and the exit code
        // is 1.
        var p = user.Start(null, "install", Path.Combine(user.Home, "nothing.zip"));
        User.Answer(p, "MyHotelApp");   // "Not installed: ..."
        Assert.Equal(1, User.Exit(p));
    }

    [Fact]
    public void SetupFromElsewhereKeepsTheTicksSavesThemAndStartsTheInstalledVersion()
    {
        using var user = new User();
        user.Install("--mode kiosk --site 17759");
        // On a user who already has it installed, the build folder's launcher opens the setup
        // window. Its ticks start from the existing startup entries, so kiosk stays ticked and
        // clicking Main adds the plain entry.
        var p = user.Start(null);
        User.Answer(p, "MyHotelApp setup", Main);
        User.Answer(p, "MyHotelApp setup", Install);
        User.Answer(p, "MyHotelApp setup saved");
        Assert.Equal(0, User.Exit(p));
        string run = user.Registry("run");
        Assert.Contains("name=\"MyHotelApp\"", run);
        Assert.Contains("name=\"MyHotelApp --mode kiosk --site 17759\"", run);
        Assert.Contains("started:", user.Started("4.2.0.0"));
    }

    [Fact]
    public void NormalStartAsksAboutTheNewerVersionSwitchesAndCleansUp()
    {
        using var user = new User();
        user.Install();
        user.AddVersion("4.0.0.0");
        user.AddVersion("4.1.0.0");
        user.AddVersion("4.3.0.0");
        user.SetState("pending.txt", "4.3.0.0");
        // Off Windows this is an ordinary file whose name ends in :Zone.Identifier, and
        // ClearDownloadMark deletes it by that same name.
        File.WriteAllText(user.Launcher + ":Zone.Identifier", "[ZoneTransfer]");
        var p = user.Start(user.Launcher);
        User.Answer(p, "MyHotelApp update");   // Yes
        Assert.Equal(0, User.Exit(p));
        Assert.Contains("started:", user.Started("4.3.0.0"));
        Assert.Equal("4.3.0.0", user.State("current.txt"));
        Assert.Equal("4.2.0.0", user.State("previous.txt"));
        Assert.StartsWith("4.3.0.0|", user.State("trial.txt"));
        Assert.False(Directory.Exists(Path.Combine(user.Root, "versions", "4.0.0.0")));
        Assert.True(Directory.Exists(Path.Combine(user.Root, "versions", "4.1.0.0")));
        Assert.False(File.Exists(user.Launcher + ":Zone.Identifier"));
        Assert.True(Holds(user.Desktop, Path.Combine(user.Root, "versions", "4.3.0.0", "MyHotelFrontdesk.exe")));
    }

    /// <summary>
    /// The started program prints its arguments after "started:". The first case shows the startup
    /// entry's arguments passed on. In the second, nothing follows, so "started: " trims to
    /// "started:".
    /// </summary>
    [Theory]
    [InlineData("started: --mode kiosk --site 17759", "--mode", "kiosk", "--site", "17759")]   // a startup entry
    [InlineData("started:", "--update-now")]
    public void StartupEntryAndUpdateNowTakeTheWaitingVersionWithoutAsking(string said, params string[] args)
    {
        using var user = new User();
        user.Install();
        user.AddVersion("4.3.0.0");
        user.SetState("pending.txt", "4.3.0.0");
        Assert.Equal(0, User.Exit(user.Start(user.Launcher, args)));
        Assert.EndsWith(said, user.Started("4.3.0.0"));
        Assert.Equal("4.3.0.0", user.State("current.txt"));
    }

    [Fact]
    public void RollbackGoesBackAndBlocksTheBrokenVersion()
    {
        using var user = new User();
        user.Install();
        user.AddVersion("4.3.0.0");
        user.SetState("current.txt", "4.3.0.0");
        user.SetState("previous.txt", "4.2.0.0");
        Assert.Equal(0, User.Exit(user.Start(user.Launcher, "--rollback")));
        Assert.Contains("started:", user.Started("4.2.0.0"));
        Assert.Equal("4.2.0.0", user.State("current.txt"));
        Assert.Equal("4.3.0.0", user.State("blocked.txt"));
    }

    [Fact]
    public void UninstallRemovesEverything()
    {
        using var user = new User();
        user.Install("--mode sync --site 5");
        var p = user.Start(user.Launcher, "uninstall");
        User.Answer(p, "MyHotelApp");   // Yes
        User.Answer(p, "MyHotelApp uninstalled");
        Assert.Equal(0, User.Exit(p));
        Assert.False(Directory.Exists(user.Root));
        Assert.False(File.Exists(user.Desktop) || File.Exists(user.StartMenu));
        // Mono keeps key names in lower case; "" means the key's folder is gone.
        Assert.Equal("", user.Registry("uninstall/myhotelapp"));
        Assert.DoesNotContain("MyHotelApp", user.Registry("run"));
    }

    [Fact]
    public void OldClickOnceCopyIsOfferedAtAStartAndRemovedByItsOwnRemoval()
    {
        using var user = new User();
        user.Install();
        // The old ClickOnce entry is made by writing Mono's registry file directly, under an
        // arbitrary key name. Its UninstallString contains the text that OldClickOnceCommand
        // searches for.
        string old = Path.Combine(user.Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "b1c2d3e4");
        Directory.CreateDirectory(old);
        File.WriteAllText(Path.Combine(old, "values.xml"), "<values><value name=\"UninstallString\" type=\"string\">"
            + "rundll32.exe dfshim.dll,ShArpMaintain MyHotelFrontdesk.application, Culture=neutral, processorArchitecture=msil</value></values>");
        var p = user.Start(user.Launcher);
        User.Answer(p, "MyHotelApp");   // Yes
        Assert.Equal(0, User.Exit(p));
        // Waits for the started removal command to take the old key away; the launcher's own Apps
        // entry beside it stays.
        Assert.True(User.Until(() => !Directory.Exists(old)));
        Assert.True(Directory.Exists(Path.Combine(old, "..", "myhotelapp")));
    }
}
