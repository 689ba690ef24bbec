using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MyHotel.Updater;

/// <summary>
/// Start this instead of MyHotelFrontdesk.exe. It picks the version in service, makes
/// sure the app's shortcuts point at it, and starts it.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // A null args array is treated as no arguments, so every check below can index argList
        // safely.
        var argList = (args ?? Array.Empty<string>()).ToList();

        // --- installing and uninstalling do their own windows, then stop ---
        if (argList.Count > 0 && (argList[0].Equals("install", StringComparison.OrdinalIgnoreCase)
                               || argList[0].Equals("--install", StringComparison.OrdinalIgnoreCase)))
        {
            Application.EnableVisualStyles();
            // The leading "install" word is dropped; only what follows it reaches the installer.
            return Installer.Run(argList.Skip(1).ToList(), null);
        }

        if (argList.Count > 0 && (argList[0].Equals("uninstall", StringComparison.OrdinalIgnoreCase)
                               || argList[0].Equals("--uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            Application.EnableVisualStyles();
            return WindowsIntegration.Uninstall();
        }

        // Counts as installed here when the current version is on disk or any version folder holds
        // the app.
        bool installedHereAlready = UpdaterState.IsInstalled(UpdaterState.Current)
                                 || UpdaterState.Installed().Any();   // something else is installed
        // "setup" asks for the setup window to run.
        var setupMode            = argList.Count > 0 && (argList[0].Equals("setup", StringComparison.OrdinalIgnoreCase)
                                                      || argList[0].Equals("--setup", StringComparison.OrdinalIgnoreCase));
        // When started from somewhere other than the fixed launcher path with no arguments,
        // also run setup.
        bool startedElsewhere = argList.Count == 0 && !string.Equals(
            Path.GetFullPath(Application.ExecutablePath ?? ""), Path.GetFullPath(UpdaterState.LauncherPath),
            StringComparison.OrdinalIgnoreCase);
        if (installedHereAlready && (setupMode || startedElsewhere))
        {
            Application.EnableVisualStyles();
            var ok = Installer.Setup();
            // In setup mode, or when setup failed, the launcher stops here; a successful setup
            // started from elsewhere continues and launches the version in service.
            if (setupMode || !ok) return ok ? 0 : 1;
            // started from a different install: fall through and start THIS one as usual
        }
        else if (setupMode)
        {
            Application.EnableVisualStyles();
            return Installer.Run(new List<string>(), null);   // no arguments: let the normal setup screen ask
        }

        // Both launcher flags are removed from the list, so they are never passed on to the app.
        var rollbackRequested    = argList.RemoveAll(a => a.Equals("--rollback",     StringComparison.OrdinalIgnoreCase)) > 0;
        var updateNowRequested   = argList.RemoveAll(a => a.Equals(UpdaterState.UpdateNowArg, StringComparison.OrdinalIgnoreCase)) > 0;
        // "--mode" belongs to the app, not us: when it is present the app did not start us
        // with no arguments, which is the only situation where asking is wanted.
        var openedFromIcon       = !argList.Any(a => a.Equals("--mode", StringComparison.OrdinalIgnoreCase));

        try
        {
            // Order matters: an asked-for rollback wins over a crash-count rollback, and either
            // one skips applying the pending version in the same start.
            if (rollbackRequested)
                UpdaterState.RollBack("the app asked for it (crashing)");
            else if (UpdaterState.ShouldRollBack(out var reason))
                UpdaterState.RollBack(reason);
            else if (updateNowRequested || !openedFromIcon || AskToUseNewVersion())
                UpdaterState.ApplyPending();
        }
        catch (Exception ex) { UpdaterState.Log("switch failed: " + ex.Message); }

        // Read again after the switch, since rollback or ApplyPending may have changed it.
        var version = UpdaterState.Current;
        if (!UpdaterState.IsInstalled(version))
        {
            // If this machine has something at all, adopt the newest.
            version = UpdaterState.Installed().FirstOrDefault();
            if (version == null)
            {
                // Nothing here at all: hand the installer straight to the full setup window
                // with a plain-words reason on it.
                Application.EnableVisualStyles();
                // Returns 1 when the installer fails, or when it reports success but no app exe is
                // found at the version it recorded.
                var outcome = Installer.Run(new List<string>(),
                                            WindowsIntegration.WhyNotInstalledHere());
                if (outcome != 0) return 1;
                version = UpdaterState.Current;   // the installer set this to where it put it
                if (!UpdaterState.IsInstalled(version)) return 1;
            }
            // Stores the adopted version so the next start finds it directly.
            UpdaterState.Current = version;
        }

        try
        {
            // Arguments are joined with Quote so values with spaces or quotes reach the app as
            // single arguments.
            var psi = new ProcessStartInfo
            {
                FileName = UpdaterState.ExeOf(version),
                Arguments = string.Join(" ", argList.Select(Quote)),
                WorkingDirectory = UpdaterState.FolderOf(version),
                UseShellExecute = false,
            };
            Process.Start(psi);
            UpdaterState.Log("started " + version + (argList.Count > 0 ? " " + psi.Arguments : ""));
        }
        catch (Exception ex)
        {
            UpdaterState.Log("start failed: " + ex.Message);
            MessageBox.Show("MyHotelApp " + version + " could not start: " + ex.Message,
                            "MyHotelApp", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Cleanup and shortcut repair are skipped when the app did not start.
            return 1;
        }

        // Old versions cleared away, and the shortcuts kept pointing at us.
        UpdaterState.Cleanup();
        WindowsIntegration.ClearDownloadMark(UpdaterState.LauncherPath);
        WindowsIntegration.Repair(version);
        // The offer to remove the old install only appears when the launcher was opened without
        // "--mode".
        if (openedFromIcon)
            WindowsIntegration.OfferRemoveOldClickOnce(false);
        return 0;
    }

    /// <summary>
    /// Asks when a newer version has arrived and the shortcut was the thing that opened us.
    /// Answering no keeps the question for the next start.
    /// </summary>
    private static bool AskToUseNewVersion()
    {
        var pending = UpdaterState.Pending;
        var current = UpdaterState.Current;
        // Returning true lets ApplyPending run, which clears a pending value that is empty, equal
        // to current or not installed.
        if (string.IsNullOrEmpty(pending) || pending == current || !UpdaterState.IsInstalled(pending))
            return true;                      // nothing new: just open, and clear the question
        if (!UpdaterState.IsInstalled(current))
            return true;                      // nothing to go back to, so just open what there is
        // Older than what is running, and nobody asked for the step back: forget the question,
        // open as is.
        if (UpdaterState.CompareVersions(pending, current) < 0
            && UpdaterState.GoingBackTo != pending)
        {
            // Matches ApplyPending's rule, so an older version never causes a question unless
            // GoingBackTo names it.
            UpdaterState.Pending = "";
            UpdaterState.Log("older " + pending + " not offered (running " + current + ")");
            return true;
        }

        Application.EnableVisualStyles();
        var ok = MessageBox.Show(
            "A new version of MyHotelApp is ready: " + pending + " (you have " + current + ")." +
            "\r\n\r\nUse the new version now?" +
            "\r\n\r\n(No: MyHotelApp opens as it is, and you're asked again next time.)",
            "MyHotelApp update", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes;
        UpdaterState.Log(ok ? "asked: new version " + pending + " accepted"
                            : "asked: new version " + pending + " not now");
        // No leaves Pending in place, so the same question comes back on the next start.
        return ok;
    }

    internal static string Quote(string arg)
    {
        // An empty argument becomes "" so it is not lost when the arguments are joined.
        if (string.IsNullOrEmpty(arg)) return "\"\"";
        if (arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;
        // Embedded quotes are escaped, and backslashes just before a quote or the closing one are
        // doubled so they stay backslashes; others are left as they are.
        return "\"" + Regex.Replace(arg, @"(\\*)(""|\z)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Length > 0 ? "\\\"" : "")) + "\"";
    }
}
