using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MyHotel.Updater;

/// <summary>What Windows shows of the app for this user, all under HKCU and the user's own
/// folders: the desktop and Start menu shortcuts, the Settings &gt; Apps entry, the startup
/// entries, the download mark, the move-over from the old ClickOnce copy, and the uninstall.</summary>
internal static class WindowsIntegration
{
    private const string Name = "MyHotelApp";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string AppsKey = UninstallKey + @"\" + Name;
    /// <summary>The removal command of the first installation (ClickOnce, per user).</summary>
    private const string OldClickOnce = "dfshim.dll,ShArpMaintain MyHotelFrontdesk.application";

    private static string DesktopLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Name + ".lnk");
    // The Start menu folder as Windows lays it out (SpecialFolder.Programs), spelt out because
    // Mono has no answer for Programs.
    private static string StartMenuLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Microsoft", "Windows", "Start Menu", "Programs", Name + ".lnk");

    /// <summary>Both shortcuts to the launcher and the Settings &gt; Apps entry; a report line
    /// each, and one failing item does not stop the others.</summary>
    public static string InstallAll(string version) => string.Join("\r\n",
        Try("Desktop shortcut", () => WriteLink(DesktopLink, version)),
        Try("Start menu shortcut", () => WriteLink(StartMenuLink, version)),
        Try("Settings > Apps entry", () => WriteAppsEntry(version)));

    /// <summary>At every start: the shortcuts that exist (a deleted one stays deleted) and the
    /// Apps entry, if there, point at the launcher and this version again. Never throws.</summary>
    public static void Repair(string version)
    {
        if (File.Exists(DesktopLink)) Try("Desktop shortcut", () => WriteLink(DesktopLink, version));
        if (File.Exists(StartMenuLink)) Try("Start menu shortcut", () => WriteLink(StartMenuLink, version));
        Try("Settings > Apps entry", () =>
        {
            using (var entry = Registry.CurrentUser.OpenSubKey(AppsKey)) if (entry == null) return;
            WriteAppsEntry(version);
        });
    }

    /// <summary>One more startup entry, running the launcher with these arguments (empty: the
    /// plain front desk start); the others stay, and the same arguments twice give one entry.</summary>
    public static string StartWithWindows(string arguments)
    {
        arguments = (arguments ?? "").Trim();
        string entry = (Name + " " + arguments).Trim();
        return Try("Startup entry \"" + entry + "\"", () =>
        {
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
                run.SetValue(entry, ("\"" + UpdaterState.LauncherPath + "\" " + arguments).Trim());
            string site = SiteOf(arguments);
            if (site.Length > 0) UpdaterState.LastSite = site;
        });
    }

    /// <summary>This program's startup entries replaced by one for each of these.</summary>
    public static string SetStartup(IList<string> startups)
    {
        RemoveStartup();
        return startups.Count == 0 ? "Nothing starts with Windows." : string.Join("\r\n", startups.Select(StartWithWindows));
    }

    /// <summary>The startup entries read back as the setup window's ticks and site id.</summary>
    public static void CurrentStartup(out bool main, out bool kiosk, out bool sync, out string site)
    {
        main = kiosk = sync = false;
        site = "";
        using var run = Registry.CurrentUser.OpenSubKey(RunKey);
        foreach (string entry in OwnEntries(run))
        {
            string arguments = entry.Substring(Name.Length).Trim();
            main |= arguments.Length == 0;
            kiosk |= arguments.Contains("--mode kiosk");
            sync |= arguments.Contains("--mode sync");
            string siteHere = SiteOf(arguments);
            if (siteHere.Length > 0) site = siteHere;
        }
    }

    /// <summary>Drops the mark Windows puts on downloaded files; none there, or a failure, is
    /// ignored.</summary>
    public static void ClearDownloadMark(string path)
    {
        try { File.Delete(path + ":Zone.Identifier"); } catch { /* nothing to clear */ }
    }

    /// <summary>Why the install window opened by itself: nothing is installed for this user yet.</summary>
    public static string WhyNotInstalledHere() =>
        Name + " is not installed yet for the Windows user " + Environment.UserName + ". It is installed into "
        + UpdaterState.Root + " (no administrator rights needed)."
        + (OldClickOnceCommand() != null ? " The old " + Name + " on this computer is replaced by it and offered for removal after the install." : "");

    /// <summary>Move-over from the first installation: asks whether to remove the old ClickOnce
    /// copy and starts its own removal. Returns a report line ("" when there is none and
    /// quietWhenNone); never throws.</summary>
    public static string OfferRemoveOldClickOnce(bool quietWhenNone)
    {
        try
        {
            string? command = OldClickOnceCommand();
            if (command == null) return quietWhenNone ? "" : "Old " + Name + " (ClickOnce): none on this computer.";
            if (MessageBox.Show("The old " + Name + " (ClickOnce) is still on this computer; " + Name + " now runs from "
                    + UpdaterState.Root + ".\r\n\r\nRemove the old one?", Name,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return "Old " + Name + " (ClickOnce): kept.";
            int space = command.IndexOf(' ');
            Process.Start(command.Substring(0, space), command.Substring(space + 1));
            UpdaterState.Log("old ClickOnce copy: removal started");
            return "Old " + Name + " (ClickOnce): removal started.";
        }
        catch (Exception e) { return "NOT DONE - old " + Name + " (ClickOnce) removal: " + e.Message; }
    }

    /// <summary>Settings &gt; Apps' uninstall: asks, then removes the startup entries, the shortcuts,
    /// the Apps entry and the per-user folder. 0 when removed, 1 when the user said no.</summary>
    public static int Uninstall()
    {
        if (MessageBox.Show("Remove " + Name + " for this Windows user: what starts with Windows, the shortcuts, the Settings > Apps entry and every version in "
                + UpdaterState.Root + "?", Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return 1;
        string report = string.Join("\r\n",
            Try("Startup entries", RemoveStartup, "removed"),
            Try("Desktop shortcut", () => File.Delete(DesktopLink), "removed"),
            Try("Start menu shortcut", () => File.Delete(StartMenuLink), "removed"),
            Try("Settings > Apps entry", () => Registry.CurrentUser.DeleteSubKeyTree(AppsKey, false), "removed"),
            // What Windows keeps locked while it runs (this launcher) stays, and the line says so.
            Try("Folder " + UpdaterState.Root, () => Directory.Delete(UpdaterState.Root, true), "removed"));
        MessageBox.Show(report, Name + " uninstalled", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }

    /// <summary>"What: done", or "NOT DONE - what: the reason"; never throws.</summary>
    private static string Try(string what, Action action, string done = "done")
    {
        try { action(); return what + ": " + done; }
        catch (Exception e) { return "NOT DONE - " + char.ToLowerInvariant(what[0]) + what.Substring(1) + ": " + e.Message; }
    }

    private static string SiteOf(string arguments) => Regex.Match(arguments, @"--site\s+(\S+)").Groups[1].Value;

    private static IEnumerable<string> OwnEntries(RegistryKey? run) =>
        run?.GetValueNames().Where(n => n == Name || n.StartsWith(Name + " ")).ToList() ?? new List<string>();

    private static void RemoveStartup()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey, true);
        foreach (string entry in OwnEntries(run)) run!.DeleteValue(entry);
    }

    private static string? OldClickOnceCommand()
    {
        using var apps = Registry.CurrentUser.OpenSubKey(UninstallKey);
        foreach (string name in apps?.GetSubKeyNames() ?? new string[0])
        {
            using var app = apps!.OpenSubKey(name);
            if (app?.GetValue("UninstallString") is string command
                && command.IndexOf(OldClickOnce, StringComparison.OrdinalIgnoreCase) >= 0)
                return command;
        }
        return null;
    }

    private static void WriteAppsEntry(string version)
    {
        using var entry = Registry.CurrentUser.CreateSubKey(AppsKey);
        entry.SetValue("DisplayName", Name);
        entry.SetValue("DisplayVersion", version);
        entry.SetValue("DisplayIcon", UpdaterState.ExeOf(version));
        entry.SetValue("InstallLocation", UpdaterState.Root);
        entry.SetValue("UninstallString", "\"" + UpdaterState.LauncherPath + "\" uninstall");
        entry.SetValue("NoModify", 1);
        entry.SetValue("NoRepair", 1);
    }

    private static void WriteLink(string path, string version)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, ShellLink(UpdaterState.LauncherPath, UpdaterState.Root, UpdaterState.ExeOf(version)));
    }

    /// <summary>The smallest valid Shell Link (.lnk, MS-SHLLINK): the header, a LinkInfo with the
    /// target's local path, then the working folder and the icon as Unicode strings.</summary>
    private static byte[] ShellLink(string target, string workingFolder, string icon)
    {
        using var bytes = new MemoryStream();
        using var w = new BinaryWriter(bytes);
        w.Write(0x4C);                                                           // header size
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray()); // its class id
        w.Write(0x02 | 0x10 | 0x40 | 0x80);  // HasLinkInfo, HasWorkingDir, HasIconLocation, IsUnicode
        w.Write(0x20);                        // the target's attributes: archive
        w.Write(new byte[24 + 8]);            // its three times and size unknown, icon index 0
        w.Write(1);                           // show normal
        w.Write(new byte[12]);                // no hot key, reserved
        byte[] path = Encoding.Default.GetBytes(target + "\0");
        const int header = 0x1C, volume = 0x11;
        w.Write(header + volume + path.Length + 1); // LinkInfo size
        w.Write(header);
        w.Write(1);                           // VolumeIDAndLocalBasePath
        w.Write(header);                      // where the VolumeID is
        w.Write(header + volume);             // where the local path is
        w.Write(0);                           // no network path
        w.Write(header + volume + path.Length); // where the (empty) path suffix is
        w.Write(volume); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0); // fixed drive, no label
        w.Write(path);
        w.Write((byte)0);
        foreach (string s in new[] { workingFolder, icon })
        {
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
        w.Write(0);                           // no extra data
        return bytes.ToArray();
    }
}
