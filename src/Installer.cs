using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;

namespace MyHotel.Updater;

/// <summary>Installs the front desk application under the running user's own profile,
/// with desktop / Start menu shortcuts, an Apps &amp; features entry, and the
/// Windows startup entries. No administrator rights are needed.</summary>
internal static class Installer
{
    /// <summary>Shows the setup form for an installed copy; true when it finished.</summary>
    public static bool Setup()
    {
        using (var form = new InstallForm(null, true))
            return form.ShowDialog() == DialogResult.OK;
    }

    /// <summary>Without a source the install window opens (why says why it opened);
    /// a path or a link as the first argument installs it at once and shows a short
    /// result message. Each --startup "args" adds a Windows startup entry.</summary>
    public static int Run(List<string> args, string? why = null)
    {
        // Window only when no source was given: after --startup the source still
        // counts.
        string? source = null;
        List<string> onlyStartups = new();
        for (int i = 0; i < args.Count; i++)
        {
            if (args[i].Equals("--startup", StringComparison.OrdinalIgnoreCase))
            {
                // A trailing --startup with nothing after it still adds an entry, with empty
                // arguments, which stands for the plain front desk start.
                onlyStartups.Add(i + 1 < args.Count ? args[++i] : "");
            }
            else if (source == null)
            {
                // Only the first non-flag argument is the source; any later ones are ignored.
                source = args[i];
            }
        }
        // An empty source counts as none, so a blank first argument opens the window too.
        if (string.IsNullOrEmpty(source))
        {
            using (var form = new InstallForm(why, false))
                return form.ShowDialog() == DialogResult.OK ? 0 : 1;
        }
        try
        {
            // Startups are added to the existing entries here (replaceStartup false), not swapped
            // for them as the setup window does.
            string report = InstallFrom(source, onlyStartups, null, null, false);
            // Move-over from the very first installation (ClickOnce per-user): the new
            // install is done, the old one is offered for removal.
            string oldMoved = WindowsIntegration.OfferRemoveOldClickOnce(quietWhenNone: true);
            if (oldMoved.Length > 0) report += "\r\n" + oldMoved;
            MessageBox.Show(report, "MyHotelApp installed", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception e)
        {
            UpdaterState.Log("install failed: " + e.Message);
            MessageBox.Show("Not installed: " + e.Message, "MyHotelApp", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>Installs from a .zip, a folder already on the disk, or a web address
    /// pointing at the .zip: that is downloaded to a temporary file, checked against
    /// the given SHA-256 (with none, only over https), installed, and removed again. Progress
    /// reports percent (-1 until the total size is known).</summary>
    public static string InstallFrom(string source, IList<string> startups, string? sha256,
        Action<int>? progress, bool replaceStartup = false)
    {
        // Quotes are stripped because a path pasted from Explorer's "Copy as path" arrives wrapped
        // in them.
        source = (source ?? "").Trim().Trim('"');
        if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // With no fingerprint to check it against, only a download over https is trusted.
            if (string.IsNullOrEmpty(sha256) && !source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("a link with no fingerprint must start with https://");
            // Ticks in the name keep two installs running at the same time from sharing one
            // temporary file.
            string zip = Path.Combine(Path.GetTempPath(), "MyHotelApp-install-" + DateTime.Now.Ticks + ".zip");
            try
            {
                Download(source, zip, progress);
                // With no fingerprint given, the https download is installed as it came; the comparison
                // ignores case because the hash is written in lower-case hex.
                if (!string.IsNullOrEmpty(sha256)
                    && !Sha256Of(zip).Equals(sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("the download is damaged (its fingerprint doesn't match): try again");
                // The temporary zip is deleted by the finally below whether the install succeeds
                // or throws.
                return Install(zip, startups, replaceStartup);
            }
            finally { try { File.Delete(zip); } catch { /* already gone */ } }
        }
        return Install(source, startups, replaceStartup);
    }

    private static string Sha256Of(string path)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        using var f = File.OpenRead(path);
        // Gives 64 lower-case hex characters, with the dashes BitConverter puts between bytes
        // removed.
        return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }

    private static void Download(string url, string path, Action<int>? progress)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        // ResponseHeadersRead lets the body stream to disk instead of being buffered whole in
        // memory, so progress can be shown while it arrives.
        using var resp = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).Result;
        // A 403 gets its own message, since that is how an expired or invalid install link
        // answers.
        if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            throw new InvalidOperationException(
                "the install link has expired or is not valid: make a new one in the admin app (Releases > Install link)");
        resp.EnsureSuccessStatusCode();
        // -1 when the server sends no length; progress then stays at -1.
        long total = resp.Content.Headers.ContentLength ?? -1;
        long got = 0;
        using var inp = resp.Content.ReadAsStreamAsync().Result;
        using var outp = File.Create(path);
        var buffer = new byte[64 * 1024];
        int n;
        // Starts at -2 so the first report always goes out, even when it is -1; after that only
        // changes are reported, at most 101 times for a known size.
        int last = -2;
        while ((n = inp.Read(buffer, 0, buffer.Length)) > 0)
        {
            outp.Write(buffer, 0, n);
            got += n;
            // Example: 3 MB of 12 MB gives 25. The multiplication is done in long, so sizes over
            // 20 MB do not overflow.
            int pct = total > 0 ? (int)(got * 100 / total) : -1;
            if (pct != last) { last = pct; progress?.Invoke(pct); }
        }
    }

    /// <summary>Installs a .zip or a folder for this Windows user: unpacks into
    /// the versions folder under its version, makes it current, copies the launcher,
    /// sets up shortcuts and the Windows startup entries; returns the install report
    /// text.</summary>
    public static string Install(string source, IList<string> startups, bool replaceStartup = false)
    {
        Directory.CreateDirectory(UpdaterState.VersionsDir);
        // The .partial work folder sits in the versions folder so the move below stays on one
        // volume.
        string work = Path.Combine(UpdaterState.VersionsDir, "install-" + DateTime.Now.Ticks + ".partial");
        if (File.Exists(source) && source.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            ZipFile.ExtractToDirectory(source, work);
        }
        else if (Directory.Exists(source))
        {
            CopyDir(source, work);
        }
        else
        {
            throw new FileNotFoundException("not a zip or folder: " + source);
        }
        // Find the folder that really holds the executable (the zip may nest it).
        string? exeFile = Directory.GetFiles(work, UpdaterState.AppExe, SearchOption.AllDirectories)
            .OrderBy(p => p.Length).FirstOrDefault();
        if (exeFile == null)
        {
            try { Directory.Delete(work, recursive: true); } catch { /* installer leftovers are harmless */ }
            throw new FileNotFoundException(UpdaterState.AppExe + " is not in " + source);
        }
        string folder = Path.GetDirectoryName(exeFile)!;
        string? version = FileVersionInfo.GetVersionInfo(exeFile).FileVersion;
        if (string.IsNullOrWhiteSpace(version))
            version = DateTime.Now.ToString("yyyy.M.d.Hmm");
        string target = UpdaterState.FolderOf(version);
        // A leftover folder from a failed attempt (or a manual try) must not
        // block the move.
        if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
        // Only the folder holding the exe is moved; anything beside it in the zip is dropped with
        // the work folder.
        Directory.Move(folder, target);
        try { if (Directory.Exists(work)) Directory.Delete(work, recursive: true); } catch { /* installer leftovers are harmless */ }
        string old = UpdaterState.Current;
        // Previous is only moved when the old version is really installed and differs, so a
        // reinstall of the same version keeps the earlier Previous.
        if (UpdaterState.IsInstalled(old) && old != version) UpdaterState.Previous = old;
        UpdaterState.Current = version;
        UpdaterState.Pending = ""; // installed == nothing waiting
        // A reinstall may exactly follow a "remove this version": back in the list at
        // once.
        UpdaterState.Unblock(version);
        // the user's copy of the launcher and its shortcuts
        CopySelfToRoot();
        // The launcher copied from a download may carry the mark Windows sets on internet files;
        // it is cleared here.
        WindowsIntegration.ClearDownloadMark(UpdaterState.LauncherPath);
        string report = "MyHotelApp " + version + " installed in " + UpdaterState.Root + ".\r\n\r\n"
                        + WindowsIntegration.InstallAll(version);
        // The setup window replaces every startup entry with its ticks; the command line only adds
        // to the existing ones.
        if (replaceStartup)
            report += "\r\n" + WindowsIntegration.SetStartup(startups);
        else
            foreach (string startup in startups ?? new List<string>())
                report += "\r\n" + WindowsIntegration.StartWithWindows(startup);
        UpdaterState.Log("installed " + version + " from " + source);
        return report;
    }

    /// <summary>Setup saved (nothing downloaded): this package's launcher becomes the
    /// installed one, the current version keeps its shortcuts, and the Windows startup
    /// entries are replaced by the given ones. Returns the report.</summary>
    public static string ApplySetup(IList<string> startups)
    {
        // A failure here is reported, not treated as a failed save.
        string launcher;
        // The running exe may be in use or locked; that is reported in the text instead of failing
        // the whole save.
        try { launcher = CopySelfToRoot() ? "Launcher: updated to this one" : "Launcher: already this one"; }
        catch (Exception e) { launcher = "NOT DONE - launcher updated: " + e.Message; }
        WindowsIntegration.ClearDownloadMark(UpdaterState.LauncherPath);
        string version = UpdaterState.Current;
        string report = "MyHotelApp " + version + " (installed in " + UpdaterState.Root + ").\r\n\r\n"
                        + launcher + "\r\n"
                        + WindowsIntegration.InstallAll(version) + "\r\n"
                        + WindowsIntegration.SetStartup(startups);
        UpdaterState.Log("setup saved");
        return report;
    }

    /// <summary>Copies the running launcher (never the versions folder) to the
    /// install root; false when the running copy already is that file.</summary>
    public static bool CopySelfToRoot()
    {
        // ExecutablePath can be null; the launcher name next to the app base is then assumed.
        string? self = Application.ExecutablePath ?? Path.Combine(AppContext.BaseDirectory, UpdaterState.LauncherExe);
        // Running from the installed launcher itself: copying a file onto itself would fail.
        if (string.Equals(Path.GetFullPath(self), Path.GetFullPath(UpdaterState.LauncherPath), StringComparison.OrdinalIgnoreCase))
            return false;
        Directory.CreateDirectory(UpdaterState.Root);
        File.Copy(self, UpdaterState.LauncherPath, true);
        // the launcher may carry its own support files, next to the exe
        foreach (string f in Directory.GetFiles(Path.GetDirectoryName(self)!, "MyHotelLauncher.*"))
            if (!f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                File.Copy(f, Path.Combine(UpdaterState.Root, Path.GetFileName(f)), true);
        return true;
    }

    private static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Existing files are overwritten, so copying onto a leftover folder still works.
        foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (string d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }
}
