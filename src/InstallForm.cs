/*
 * Builds the install and setup dialog, which runs in one of two modes chosen at construction: a
 * first installation, or a setup of an installed copy. When the window is shown, it asks the
 * update servers for the stable release and then for the pilot list; setup mode asks only for
 * pilots. Each result becomes a VersionChoice in the version box. Install or Save first checks the
 * site id and turns the ticks into startup argument strings. It then either calls
 * Installer.ApplySetup, for the keep entry, or works out a download link and SHA-256 and runs
 * Installer.InstallFrom on a worker thread. FindLatest fills the _latest fields, and DoInstall
 * reads them back.
 */
using System.Net.Http;
using System.Text.RegularExpressions;

namespace MyHotel.Updater;

/// <summary>The install / setup window. First installation: pick the version from
/// the update server (newest stable or a pilot), or paste an install link, say what
/// starts with Windows, Install. Setup of an installed copy: the same list with
/// "keep the installed version" first; Save replaces the Windows startup entries
/// with what is ticked now, or installs the newly chosen version.</summary>
public class InstallForm : Form
{
    /// <summary>
    /// Set once in the constructor and never changed: true means setup mode (Save button, a keep
    /// entry, pilots only), false means first installation.
    /// </summary>
    private readonly bool _installed;

    /// <summary>The Windows startup arguments from the ticks and the hotel site id.</summary>
    private List<string> StartupChoices()
    {
        // Each ticked box adds one argument string, and the front desk entry is the empty string.
        // Example: kiosk and sync ticked with site 17759 give "--mode kiosk --site 17759" and
        // "--mode sync --site 17759". The site is not checked here; DoInstall checks it before
        // calling this.
        var choices = new List<string>();
        string site = _site.Text.Trim();
        if (_startMain.Checked) choices.Add("");
        if (_startKiosk.Checked) choices.Add("--mode kiosk --site " + site);
        if (_startSync.Checked) choices.Add("--mode sync --site " + site);
        return choices;
    }

    /// <summary>The site box belongs to the kiosk and sync ticks: only enabled then.</summary>
    private void SyncStartChoices()
    {
        bool svc = _startKiosk.Checked || _startSync.Checked;
        // Label and box follow the kiosk and sync ticks, but they stay disabled whenever the kiosk
        // tick itself is disabled.
        _siteLabel.Enabled = _site.Enabled = svc && _startKiosk.Enabled;
    }

    private readonly Label _status = new() { Location = new(16, 14), Size = new(520, 44) };
    private readonly Label _info = new()
    {
        Location = new(16, 62),
        Size = new(520, 56),
        Text = "MyHotelApp is installed for this Windows user: desktop and Start menu shortcuts, and an entry in Settings > Apps (uninstall from there). From then on it updates itself."
    };
    /// <summary>
    /// These are server-relative paths. Each host ends with a slash, so host + path gives the full
    /// URL.
    /// </summary>
    private const string LatestJson = "releases/frontdesk/latest.json";
    private const string LatestZip = "releases/frontdesk/latest.zip";
    private const string PilotsJson = "releases/frontdesk/pilots.json";
    private readonly Label _startLabel = new()
    { Text = "When Windows starts (only for computers that should run by themselves):", AutoSize = true, Location = new(16, 124) };
    private readonly CheckBox _startMain = new()
    { Text = "Open MyHotelApp (front desk)", AutoSize = true, Location = new(28, 146) };
    private readonly CheckBox _startKiosk = new()
    { Text = "Run the Self Service Station (kiosk)", AutoSize = true, Location = new(28, 168) };
    private readonly CheckBox _startSync = new()
    { Text = "Run the sync (PMS and database sync, tasks; no window)", AutoSize = true, Location = new(28, 190) };
    private readonly Label _siteLabel = new()
    { Text = "Hotel site id (for kiosk / sync):", AutoSize = true, Location = new(46, 216), Enabled = false };
    private readonly TextBox _site = new() { Location = new(240, 213), Width = 120, Enabled = false };
    private readonly Label _versionLabel = new() { Text = "Version:", AutoSize = true, Location = new(16, 250) };
    private readonly ComboBox _version = new() { Location = new(80, 246), Width = 456, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label _linkLabel = new()
    { Location = new(16, 282), Size = new(520, 20), ForeColor = Color.DimGray,
      Text = "Install link (optional): leave it blank, unless the admin app gave you one for another version." };
    private readonly TextBox _link = new() { Location = new(16, 304), Width = 520 };
    private readonly ProgressBar _bar = new() { Location = new(16, 340), Width = 520, Height = 18, Visible = false };
    private readonly Button _install = new() { Text = "Install", Location = new(380, 370), Width = 75 };
    private readonly Button _cancel = new() { Text = "Cancel", Location = new(461, 370), Width = 75, DialogResult = DialogResult.Cancel };
    /// <summary>
    /// Filled by FindLatest from the first server whose answer holds a version. An empty
    /// _latestVersion means no stable release is known, and DoInstall and FindLatest both test for
    /// that.
    /// </summary>
    private string _latestVersion = "";
    private string _latestSha = "";
    private string _latestHost = "";

    public InstallForm(string? why = null, bool installed = false)
    {
        _installed = installed;
        Text = installed ? "MyHotelApp setup" : "Install MyHotelApp";
        if (!string.IsNullOrWhiteSpace(why))
        {
            // In setup mode this text is overwritten just below, so the why text only shows for a
            // first installation.
            _info.Text = why!;
            _info.ForeColor = Color.DarkBlue; // an asked-for install wears another face
        }
        if (installed)
        {
            _info.Text =
                "Tick what starts with Windows on this computer, then Save. Save also updates the installed launcher to this one and puts back the desktop / Start menu shortcuts and the Settings > Apps entry.";
            _install.Text = "Save";
            _linkLabel.Text = "Install link (optional): only to install another version.";
            // Reads the existing startup entries, so the ticks open showing what is set now; a
            // site found there is filled in.
            WindowsIntegration.CurrentStartup(out bool mainS, out bool kioskS, out bool syncS, out string site);
            _startMain.Checked = mainS;
            _startKiosk.Checked = kioskS;
            _startSync.Checked = syncS;
            if (site.Length > 0) _site.Text = site;
        }
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // designed at small fonts: scale with the screen resolution
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        ClientSize = new(552, 408);
        Controls.Add(_status);
        Controls.Add(_info);
        // Falls back to the last used site only when the startup entries gave none, which is why
        // this comes after the setup block.
        if (_site.Text.Length == 0) _site.Text = UpdaterState.LastSite;
        // Runs once before the handlers are attached, so the site box's enabled state already
        // matches ticks that were filled in.
        SyncStartChoices();
        foreach (var cb in new[] { _startMain, _startKiosk, _startSync })
            cb.CheckedChanged += (_, _) => SyncStartChoices();
        Controls.AddRange(new Control[] { _startLabel, _startMain, _startKiosk, _startSync, _siteLabel, _site });
        Controls.Add(_versionLabel);
        Controls.Add(_version);
        if (installed)
            _version.Items.Add(new VersionChoice { Text = "Keep the installed version (" + UpdaterState.Current + ")", Keep = true });
        // For a first installation the list is still empty here, and nothing is selected until
        // FindLatest or FindPilots adds entries.
        if (_version.Items.Count > 0) _version.SelectedIndex = 0;
        _version.SelectedIndexChanged += (_, _) => ShowChoice();
        Controls.Add(_linkLabel);
        Controls.Add(_link);
        Controls.Add(_bar);
        Controls.Add(_install);
        Controls.Add(_cancel);
        AcceptButton = _install;
        CancelButton = _cancel;
        _install.Click += async (_, _) => await DoInstall();
        // The network lookups start only once the window is visible, so the headline is on screen
        // while they wait.
        Shown += async (_, _) =>
        {
            if (_installed)
            {
                Headline("MyHotelApp " + UpdaterState.Current + " is installed for this Windows user.");
                _install.Focus();
                await FindPilots();
            }
            else
                await FindLatest();
        };
    }

    private void Headline(string text)
    {
        // Builds a new bold font from the info label's family at 1.25 times its size.
        _status.Font = new Font(_info.Font.FontFamily, _info.Font.Size * 1.25f, FontStyle.Bold);
        _status.ForeColor = SystemColors.ControlText;
        _status.Text = text;
    }

    private void Problem(string text)
    {
        // Goes back to the info font, so a problem shown after a headline is not bold.
        _status.Font = _info.Font;
        _status.ForeColor = Color.DarkRed;
        _status.Text = text;
    }

    /// <summary>The update servers, tried in order: the next one when a server
    /// does not answer. MYHOTEL_UPDATE_SERVER, when set, names the one to use instead.</summary>
    private static readonly string[] Hosts = Environment.GetEnvironmentVariable("MYHOTEL_UPDATE_SERVER") is { Length: > 0 } server
        ? new[] { server } : new[] { "https://cdn.updates.example/", "https://www.updates.example/" };

    private async Task FindLatest()
    {
        Headline("Looking for the newest MyHotelApp...");
        foreach (string host in Hosts)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                // The ticks in the query string make each request URL different, so a cache in
                // between does not hand back an older latest.json.
                HttpResponseMessage r = await http.GetAsync(host + LatestJson + "?t=" + DateTime.UtcNow.Ticks);
                // A failing status moves on to the next host, and so does an exception, which the
                // catch swallows.
                if (!r.IsSuccessStatusCode) continue;
                string json = await r.Content.ReadAsStringAsync();
                _latestVersion = Value(json, "version");
                _latestSha = Value(json, "sha256");
                // If this answer has no version, the loop goes on and the next host overwrites all
                // three fields.
                _latestHost = host; // the zip comes from the same server as the answer
                if (_latestVersion.Length > 0) break;
            }
            catch
            {
                /* unreachable: the newest version is not known here */
            }
        }
        if (_latestVersion.Length > 0)
        {
            // Inserted at index 0 so the stable release comes before any pilot that FindPilots
            // adds afterwards.
            _version.Items.Insert(0, new VersionChoice
            {
                Text = "MyHotelApp " + _latestVersion + " (newest stable version, recommended)",
                Version = _latestVersion,
                Url = _latestHost + LatestZip,
                Sha = _latestSha
            });
            _version.SelectedIndex = 0;
        }
        await FindPilots();
        // There are three outcomes: a stable release means ready to install; only pilots means a
        // warning; an empty list points the user to an install link.
        if (_latestVersion.Length > 0)
        {
            _status.Text = "Ready to install MyHotelApp " + _latestVersion + ". Click Install.";
            _install.Focus();
        }
        else if (_version.Items.Count > 0)
            Problem("No stable version yet: only pilot (test) versions, which need a pilot code to run.");
        else
            Problem("Couldn't find the newest version (no internet, or no stable release yet). Try again later, or paste an install link below.");
    }

    /// <summary>Pilot versions: each with its own download link and the first line
    /// of its notes.</summary>
    private async Task FindPilots()
    {
        foreach (string host in Hosts)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                HttpResponseMessage r = await http.GetAsync(host + PilotsJson + "?t=" + DateTime.UtcNow.Ticks);
                if (!r.IsSuccessStatusCode) continue;
                string json = await r.Content.ReadAsStringAsync();
                // Each match is one brace-delimited object with no nested braces that contains
                // "version". For example, {"version":"2.1","key":"releases/p.zip"} yields one
                // entry.
                foreach (Match m in Regex.Matches(json, "\\{[^{}]*\"version\"[^{}]*\\}"))
                {
                    string ver = Value(m.Value, "version");
                    // key is a server-relative path, joined to the host that served the list.
                    string zip = Value(m.Value, "key");
                    string notes = Value(m.Value, "notes");
                    if (ver.Length == 0 || zip.Length == 0) continue;
                    // Value leaves \n escapes as written, so they are turned into real newlines
                    // before the first line is taken. Notes of 80 characters become the first 57
                    // characters plus "...", which is 60 in all.
                    string first = notes.Replace("\\n", "\n").Split('\n')[0].Trim();
                    if (first.Length > 60) first = first.Substring(0, 57) + "...";
                    _version.Items.Add(new VersionChoice
                    {
                        Text = "Pilot " + ver + " (test version, needs a pilot code)" + (first.Length > 0 ? ": " + first : ""),
                        Version = ver,
                        Url = host + zip,
                        Sha = Value(m.Value, "sha256"),
                        Pilot = true
                    });
                }
                // Selects the first entry only when nothing is selected yet, so a stable or keep
                // entry already chosen stays chosen.
                if (_version.SelectedIndex < 0 && _version.Items.Count > 0) _version.SelectedIndex = 0;
                // Stops after the first host that answers, even with no pilots in its list, so the
                // pilots are never listed twice.
                break;
            }
            catch
            {
                /* no pilot list: the stable version is what there is */
            }
        }
    }

    private void ShowChoice()
    {
        // A pilot choice shows the pilot-code warning, and a stable choice shows the ready text.
        // The keep entry leaves the status as it is.
        var c = _version.SelectedItem as VersionChoice;
        if (c != null && c.Pilot)
            _status.Text = "Pilot " + c.Version + " is a test version: the first time it starts, it asks for a pilot code from BLUEPINE SYSTEMS.";
        else if (c is { Keep: false, Version.Length: > 0 })
            _status.Text = "Ready to install MyHotelApp " + c.Version + ". Click Install.";
    }

    private static string Value(string json, string name)
    {
        if (string.IsNullOrEmpty(json)) return "";
        // Captures the first string value under that name, with escaped characters allowed inside
        // the quotes. For example, "version": "3.2.1" gives 3.2.1. A value that is not a string,
        // or a missing name, gives "".
        Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        // Only \" and \\ are unescaped; other escapes such as \n stay as written.
        return m.Success ? m.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\") : "";
    }

    private async Task DoInstall()
    {
        string link = _link.Text.Trim();
        string? sha = null;
        string site = _site.Text.Trim();
        if (_startKiosk.Checked || _startSync.Checked)
        {
            // The site is pasted into a startup argument string, so an empty one or one with a
            // space or a quote is refused before anything runs.
            if (site.Length == 0 || site.IndexOfAny(new[] { ' ', '"', '\'' }) >= 0)
            {
                MessageBox.Show(this, "Enter the hotel's site id (e.g. 17759) for the kiosk / sync.", Text);
                _site.Focus();
                return;
            }
        }
        var startups = StartupChoices();
        var choice = _version.SelectedItem as VersionChoice;
        // The confirmation only appears for a pilot picked from the list; a pasted link skips it.
        if (choice != null && choice.Pilot && link.Length == 0)
        {
            if (MessageBox.Show(this,
                    "Pilot " + choice.Version + " is a test version. The first time it starts on this computer it asks for a pilot code; ask BLUEPINE SYSTEMS for one. Without a code, install the stable version instead.\r\n\r\nInstall pilot " + choice.Version + "?",
                    Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
                return;
        }
        if (_installed && link.Length == 0)
        {
            // With no link pasted, the keep entry or no selection at all takes this path; a new
            // version chosen in the list falls through to the install below.
            if (choice is not { Keep: false })
            {
                // Buttons are locked while the save runs and unlocked only on failure, because
                // success closes the form.
                _install.Enabled = _cancel.Enabled = false;
                try
                {
                    // ApplySetup runs off the UI thread. The code after the await runs back on the
                    // form's thread.
                    string report = await Task.Run(() => Installer.ApplySetup(startups));
                    string oldMoved = WindowsIntegration.OfferRemoveOldClickOnce(quietWhenNone: true);
                    if (oldMoved.Length > 0) report += "\r\n" + oldMoved;
                    MessageBox.Show(this, report, "MyHotelApp setup saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (Exception e)
                {
                    UpdaterState.Log("setup failed: " + e.GetBaseException().Message);
                    Problem("Not saved: " + e.GetBaseException().Message);
                    _install.Enabled = _cancel.Enabled = true;
                }
                return;
            }
        }
        // A pasted link wins over the list and keeps sha null, so InstallFrom then accepts only an
        // https link.
        if (link.Length == 0 && choice is { Keep: false } && choice.Url.Length > 0)
        {
            link = choice.Url;
            // An empty fingerprint becomes null, which means no check at all.
            sha = choice.Sha.Length > 0 ? choice.Sha : null;
        }
        // Reached when nothing usable is chosen. The stable lookup is tried again, and if it still
        // finds nothing, FindLatest's problem message stays and nothing is installed.
        if (link.Length == 0)
        {
            if (_latestVersion.Length == 0)
            {
                await FindLatest();
                if (_latestVersion.Length == 0) return;
            }
            link = _latestHost + LatestZip;
            sha = _latestSha;
        }
        _install.Enabled = _cancel.Enabled = _link.Enabled = _version.Enabled = false;
        foreach (var control in new Control[] { _startMain, _startKiosk, _startSync, _site })
            control.Enabled = false;
        _bar.Visible = true;
        _bar.Style = ProgressBarStyle.Marquee;
        Headline("Downloading MyHotelApp...");
        try
        {
            // The progress callback runs on the worker thread, so BeginInvoke posts each update to
            // the form without holding up the download. -1 shows a marquee, 42 shows "Downloading
            // MyHotelApp... 42%", and 100 shows "Installing...". With replaceStartup set, the
            // startup entries become exactly the ticked ones.
            string report = await Task.Run(() => Installer.InstallFrom(link, startups, sha,
                pct => BeginInvoke(new Action(() =>
                {
                    if (pct < 0) { _bar.Style = ProgressBarStyle.Marquee; return; }
                    _bar.Style = ProgressBarStyle.Continuous;
                    // Clamped to 0 through 100, the range of the progress bar.
                    _bar.Value = Math.Max(0, Math.Min(100, pct));
                    _status.Text = pct < 100 ? "Downloading MyHotelApp... " + pct + "%" : "Installing...";
                })), replaceStartup: true));
            Headline("Installed. Checking for the old MyHotelApp...");
            string oldMoved = WindowsIntegration.OfferRemoveOldClickOnce(quietWhenNone: true);
            if (oldMoved.Length > 0) report += "\r\n" + oldMoved;
            MessageBox.Show(this, report, "MyHotelApp installed", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception e)
        {
            UpdaterState.Log("install failed: " + e.GetBaseException().Message);
            Problem("Not installed: " + e.GetBaseException().Message);
            _bar.Visible = false;
            _install.Enabled = _cancel.Enabled = _link.Enabled = _version.Enabled = true;
            foreach (var cb in new[] { _startMain, _startKiosk, _startSync })
                cb.Enabled = true;
            // The ticks are re-enabled above, but the site box is not; SyncStartChoices works out
            // its state from the ticks instead of enabling it outright.
            SyncStartChoices();
        }
    }

    /// <summary>
    /// The combo box shows ToString, so Text is what the user sees. Keep marks the setup-mode
    /// entry, Pilot marks a test version, and DoInstall reads Url and Sha.
    /// </summary>
    private sealed class VersionChoice
    {
        public override string ToString() => Text;
        public string Text = "";
        public bool Keep, Pilot;
        public string Version = "", Url = "", Sha = "";
    }
}
