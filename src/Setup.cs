/*
 * Installs or updates the addon from a downloadable release and launches its local Python service,
 * running as one of two modes chosen at start-up. Run from anywhere else, it is an installer: a
 * dialog picks a game folder, OfferUpdate downloads and unpacks the release zip into that folder's
 * addon directory, and setup writes stub data files, copies sync.json, adds a desktop shortcut and
 * records the install path. Copied into the addon's server folder beside ahprice_server.py, it is
 * a console helper: it checks for an update, swaps in a staged copy of itself if one was unpacked,
 * then finds or downloads Python and runs the server until it exits. The install path recorded in
 * the roaming application data folder links the two modes and the uninstall action.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// Downloads the latest AH Price from the update manifest, installs it into the World of Warcraft AddOns
/// folder, keeps saved prices in the game's WTF folder, and starts the local service.
/// </summary>
internal static class Setup
{
    /// <summary>
    /// The AHPRICE_MANIFEST_URL environment variable, when set, replaces the built-in manifest
    /// address for every update check.
    /// </summary>
    static string ManifestUrl { get { return Environment.GetEnvironmentVariable("AHPRICE_MANIFEST_URL")
        ?? "https://updates.example/download/update.json"; } }
    /// <summary>
    /// Name of the release asset; FetchLatest matches a browser_download_url only when the URL ends
    /// with this name.
    /// </summary>
    const string ZipName = "AHPrice.zip";
    /// <summary>
    /// Version segment placed into the python.org download URL that DownloadPython builds.
    /// </summary>
    const string PythonVersion = "3.15.0";
    /// <summary>
    /// Result codes of OfferUpdate: Failed stops the installer, Current means nothing newer exists,
    /// Ready means the files on disk are the ones to use.
    /// </summary>
    const int UpdateFailed = 0;
    const int UpdateCurrent = 1;
    const int UpdateReady = 2;

    /// <summary>
    /// Holds the two values FetchLatest pulls out of the manifest: the release tag and the zip
    /// download URL.
    /// </summary>
    sealed class ReleaseInfo
    {
        public string Tag;
        public string ZipUrl;
    }

    /// <summary>
    /// List box item for a game folder; Folder is the full path that ChooseGame returns.
    /// </summary>
    sealed class GameItem
    {
        public string Folder;
        public GameItem(string folder) { Folder = folder; }
        public override string ToString()
        {
            // The label is rebuilt from disk on each call, so it shows "(installed)" only while
            // the addon's .toc file exists.
            var installed = Path.Combine(Folder, "Interface", "AddOns", "AHPrice", "AHPrice.toc");
            return File.Exists(installed) ? Folder + "    (installed)" : Folder;
        }
    }

    /// <summary>
    /// Windows Forms dialogs such as FolderBrowserDialog need a single-threaded apartment on the
    /// main thread.
    /// </summary>
    [STAThread]
    static int Main()
    {
        // Enables TLS 1.1 and 1.2 for every WebClient request the program makes, the manifest,
        // release and Python downloads included.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11
            | SecurityProtocolType.Tls12;
        try
        {
            // Mode is chosen by the presence of ahprice_server.py beside the executable, which is
            // only true for the copy inside the addon's server folder.
            if (IsHelper()) return RunHelper();
            return RunInstaller();
        }
        catch (Exception ex)
        {
            // Any exception that no inner handler catches, such as a failed Python download in
            // helper mode, ends up here as an error box and exit code 1.
            MessageBox.Show(ex.Message, "AH Price", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    static bool IsHelper()
    {
        return File.Exists(Path.Combine(AppDir(), "ahprice_server.py"));
    }

    static string AppDir()
    {
        return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }

    static int RunHelper()
    {
        // Helper mode: the executable lives in the addon's server folder, so the parent of AppDir
        // is the addon folder itself.
        Console.Title = "AH Price";
        // The update result is ignored here; a declined or failed check still lets the installed
        // copy start.
        OfferUpdate(Path.GetDirectoryName(AppDir()), false);
        // Must run after OfferUpdate, because ApplyZip writes a newer copy of the running
        // executable beside it as .new instead of overwriting it.
        RelaunchIfStaged();
        var dir = AppDir();
        // StartServer blocks until the server process exits; on failure the console stays open so
        // its messages can be read.
        if (!StartServer(dir))
        {
            Console.WriteLine("Press Enter to close.");
            Console.ReadLine();
            return 1;
        }
        return 0;
    }

    static int RunInstaller()
    {
        // Each continue returns to the folder chooser; only a cancel, a failure or a finished
        // install leaves the loop.
        while (true)
        {
            var game = ChooseGame();
            if (game == null) return 1;

            // The addon always goes to Interface\AddOns\AHPrice under the chosen game folder.
            var addon = Path.Combine(game, "Interface", "AddOns", "AHPrice");
            // A development copy is never overwritten; the player is sent back to pick another
            // folder.
            if (IsDevCheckout(addon))
            {
                MessageBox.Show(
                    "That folder is the AH Price development copy. Choose a different World of Warcraft folder.",
                    "AH Price", MessageBoxButtons.OK, MessageBoxIcon.Information);
                continue;
            }

            // With installer set to true, fetch errors are shown in message boxes instead of the
            // console.
            var result = OfferUpdate(addon, true);
            if (result == UpdateFailed) return 1;
            // Nothing newer to install: the player either picks another folder or the installer
            // ends with success.
            if (result == UpdateCurrent)
            {
                var again = MessageBox.Show(
                    "AH Price " + ReadVersion(addon) + " is already installed in\n" + game
                    + "\n\nChoose a different World of Warcraft folder?",
                    "AH Price", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (again != DialogResult.Yes) return 0;
                continue;
            }

            // Runs on every ready result, including a declined update, so a fresh or repaired
            // install always has its two data files and sync copy.
            EnsureStubs(addon);
            CopySync(addon);
            CreateShortcut(addon);
            Remember(addon);

            // Passing true shows a wait window during a Python download; null means no usable
            // Python, which also happens on 32-bit x86 Windows, where no download is tried.
            if (EnsurePython(true) == null)
            {
                MessageBox.Show(
                    "AH Price is in the AddOns folder. Python could not be downloaded. Install Python 3.9 or "
                    + "newer, check Add python.exe to PATH, then start AH Price from the desktop shortcut.",
                    "AH Price", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Process.Start("https://www.python.org/downloads/windows/");
                return 0;
            }

            var run = MessageBox.Show(
                "AH Price is installed. In the game, type /reload after you open the auction house."
                + "\n\nStart the price window now? Leave it open so this PC shares scans.",
                "AH Price", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (run == DialogResult.Yes)
            {
                // The shortcut and this launch both start the helper copy inside the server
                // folder, which then runs the update check and the server.
                var exe = Path.Combine(addon, "server", "AHPrice.exe");
                Process.Start(new ProcessStartInfo(exe)
                {
                    WorkingDirectory = Path.GetDirectoryName(exe)
                });
            }
            return 0;
        }
    }

    /// Compares the installed version with the latest release and offers an update.
    /// Returns UpdateFailed, UpdateCurrent, or UpdateReady (files on disk are current).
    static int OfferUpdate(string addonDir, bool installer)
    {
        // The .toc file decides whether the addon counts as installed; ReadVersion falls back to
        // "v0.0.0" when nothing is found, so any real release compares as newer.
        bool installed = File.Exists(Path.Combine(addonDir, "AHPrice.toc"));
        var localVersion = ReadVersion(addonDir);

        // If the manifest cannot be fetched, a missing addon fails outright, while an existing one
        // is kept and reported as ready.
        ReleaseInfo latest = null;
        try
        {
            latest = FetchLatest();
        }
        catch (Exception ex)
        {
            if (!installed)
            {
                MessageBox.Show(
                    "Could not download ahprice.\n\n" + ex.Message,
                    "AH Price", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return UpdateFailed;
            }
            // The installer warns in a message box; helper mode only prints a line so start-up
            // goes on without a dialog.
            if (installer)
                MessageBox.Show(
                    "Could not check for a newer release. The installed copy was left as it is.\n\n" + ex.Message,
                    "AH Price", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
                Console.WriteLine("Update check skipped: " + ex.Message);
            return UpdateReady;
        }

        // CompareVersions ignores a leading "v" and compares numerically, so release "v1.10" beats
        // local "v1.9" and "1.2" equals "v1.2.0".
        bool newer = CompareVersions(latest.Tag, localVersion) > 0;

        // Up to date: no download and no further prompt.
        if (installed && !newer)
        {
            return UpdateCurrent;
        }

        // An existing install asks before updating; a fresh install downloads without asking.
        if (installed && newer)
        {
            var ask = MessageBox.Show(
                "AH Price " + latest.Tag + " is available. You have " + localVersion
                + ".\n\nInstall this update?",
                "AH Price", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Declining keeps the current files, which are still usable, so this is reported as
            // ready rather than failed.
            if (ask != DialogResult.Yes) return UpdateReady;
        }

        // A unique temporary name keeps concurrent runs from sharing one zip; the finally block
        // removes it on every path.
        var zipPath = Path.Combine(Path.GetTempPath(),
            "AHPrice-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            Download(latest.ZipUrl, zipPath);
            // Extraction overwrites release files in place, except the saved data files and the
            // running executable.
            ApplyZip(zipPath, addonDir);
            // Written after extraction so a failed unpack never records the new tag; ReadVersion
            // still prefers a Version line in the .toc.
            File.WriteAllText(Path.Combine(addonDir, "version.txt"), latest.Tag);
            // Refreshes the WTF copy of sync.json from the newly unpacked server folder.
            CopySync(addonDir);
            if (!installer) Console.WriteLine("Updated to " + latest.Tag + ".");
            return UpdateReady;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "The download did not finish, so the installed files were left as they were.\n\n" + ex.Message,
                "AH Price", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Only a first-time install counts as failed; an existing install keeps its old files
            // and stays usable.
            return installer && !installed ? UpdateFailed : UpdateReady;
        }
        finally
        {
            if (File.Exists(zipPath)) File.Delete(zipPath);
        }
    }

    /// <summary>
    /// Unpacks the release zip into the addon folder while guarding each entry, so nothing lands
    /// outside the folder and saved data survives updates.
    /// </summary>
    static void ApplyZip(string zipPath, string addonDir)
    {
        // Creates the target folder on a fresh install, so extraction and the prefix check below
        // have a real directory to resolve against.
        Directory.CreateDirectory(addonDir);
        // The trailing separator makes the prefix check exact: a sibling such as AHPriceOld does
        // not start with "...\AHPrice\".
        var full = Path.GetFullPath(addonDir) + Path.DirectorySeparatorChar;
        // Full path of the running executable, compared against each destination to detect the
        // entry that would overwrite it.
        var self = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
        using (var zip = ZipFile.OpenRead(zipPath))
        {
            foreach (var entry in zip.Entries)
            {
                // Directory entries have an empty Name and are skipped; folders are created from
                // file paths below.
                if (string.IsNullOrEmpty(entry.Name)) continue;
                var rel = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                // Any entry whose path contains ".." is dropped before it is resolved.
                if (rel.IndexOf("..", StringComparison.Ordinal) >= 0) continue;
                var leaf = Path.GetFileName(rel);
                var dest = Path.GetFullPath(Path.Combine(addonDir, rel));
                // After resolving the full path, entries that still fall outside the addon folder
                // are dropped.
                if (!dest.StartsWith(full, StringComparison.OrdinalIgnoreCase)) continue;
                // Expected.lua and History.lua carry saved prices, so the zip supplies them only
                // when no copy exists yet.
                if ((leaf == "Expected.lua" || leaf == "History.lua") && File.Exists(dest))
                    continue;
                // A running executable file cannot be overwritten on Windows, so its new version
                // is written beside it as .new for RelaunchIfStaged to swap in.
                if (string.Equals(dest, self, StringComparison.OrdinalIgnoreCase))
                {
                    entry.ExtractToFile(dest + ".new", true);
                    continue;
                }
                // Creates nested folders from the entry path, since directory entries were skipped
                // above.
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                entry.ExtractToFile(dest, true);
            }
        }
    }

    /// <summary>
    /// Gives the addon empty data tables the first time, so the game loads valid files before the
    /// local program writes real scan results.
    /// </summary>
    static void EnsureStubs(string addonDir)
    {
        // Neither file is overwritten, so existing saved prices stay.
        WriteIfMissing(Path.Combine(addonDir, "Expected.lua"),
            "-- Written by AH Price setup. The local program replaces this after a scan.\r\n"
            + "AHPriceExpected = {\r\n    version = 1,\r\n    realms = {}\r\n}\r\n");
        WriteIfMissing(Path.Combine(addonDir, "History.lua"),
            "-- Written by AH Price setup. The local program replaces this after a scan.\r\n"
            + "AHPriceHistory = {\r\n    version = 1,\r\n    realms = {}\r\n}\r\n");
    }

    /// <summary>
    /// Writes only when the file is absent; an existing file is left untouched, even an empty one.
    /// </summary>
    static void WriteIfMissing(string path, string body)
    {
        if (!File.Exists(path)) File.WriteAllText(path, body);
    }

    /// <summary>
    /// Copies the release's sync settings into the game's WTF\AHPrice folder, beside the saved
    /// prices.
    /// </summary>
    static void CopySync(string addonDir)
    {
        // Returns quietly when the release has no server\sync.json.
        var sync = Path.Combine(addonDir, "server", "sync.json");
        if (!File.Exists(sync)) return;
        // AddOns -> Interface -> game folder
        var gameRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(addonDir)));
        // Example: C:\Games\_classic_\Interface\AddOns\AHPrice gives
        // C:\Games\_classic_\WTF\AHPrice.
        var data = Path.Combine(gameRoot, "WTF", "AHPrice");
        Directory.CreateDirectory(data);
        // Overwrites any earlier copy with the release version.
        File.Copy(sync, Path.Combine(data, "sync.json"), true);
    }

    /// <summary>
    /// Creates or replaces "AH Price.lnk" on the desktop, pointing at the helper copy of this
    /// program in the addon's server folder.
    /// </summary>
    static void CreateShortcut(string addonDir)
    {
        var exe = Path.Combine(addonDir, "server", "AHPrice.exe");
        // Without the helper executable in the release there is nothing to link to, so no shortcut
        // is made.
        if (!File.Exists(exe)) return;
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var lnk = Path.Combine(desktop, "AH Price.lnk");

        // The Windows Script Host shell object is reached through late-bound COM calls, so no
        // interop assembly is referenced.
        var type = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(type);
        // CreateShortcut returns a shortcut object for the path, whether or not the file exists;
        // nothing is written until Save.
        object shortcut = type.InvokeMember("CreateShortcut",
            BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
        Type t = shortcut.GetType();
        // The working directory is the server folder, the same one StartServer later uses for the
        // script.
        t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { exe });
        t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut,
            new object[] { Path.GetDirectoryName(exe) });
        t.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut,
            new object[] { "AH Price" });
        // Save writes the .lnk file, replacing an existing shortcut of the same name.
        t.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
    }

    /// <summary>
    /// Records the addon path in the roaming application data folder; RememberedGame uses it to
    /// preselect a folder and Forget clears it on uninstall.
    /// </summary>
    static void Remember(string addonDir)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AHPrice");
        Directory.CreateDirectory(dir);
        // Only the last install is kept; each call overwrites the file.
        File.WriteAllText(Path.Combine(dir, "install.txt"), addonDir);
    }

    static string ReadVersion(string addonDir)
    {
        // The version comes from the .toc's "## Version:" line first, then from version.txt, then
        // the "v0.0.0" default.
        var toc = Path.Combine(addonDir, "AHPrice.toc");
        if (File.Exists(toc))
        {
            foreach (var line in File.ReadAllLines(toc))
            {
                // The match is case-sensitive and must start the line, so an indented or
                // lower-case tag is not read.
                if (!line.StartsWith("## Version:", StringComparison.Ordinal)) continue;
                var value = line.Substring("## Version:".Length).Trim();
                // A leading "v" is added when missing: "## Version: 1.4.2" gives "v1.4.2", and
                // "V2.0" stays as it is.
                if (value.Length > 0)
                    return value.StartsWith("v", StringComparison.OrdinalIgnoreCase)
                        ? value : "v" + value;
            }
        }
        // version.txt is the file OfferUpdate writes after each successful unpack.
        var marker = Path.Combine(addonDir, "version.txt");
        if (File.Exists(marker))
        {
            var value = File.ReadAllText(marker).Trim();
            if (value.Length > 0)
                return value.StartsWith("v", StringComparison.OrdinalIgnoreCase)
                    ? value : "v" + value;
        }
        // Lower than any real release, so OfferUpdate always treats the latest release as newer.
        return "v0.0.0";
    }

    /// <summary>
    /// After self-update, the new exe is staged via .new. Copy it and relaunch.
    /// </summary>
    static void RelaunchIfStaged()
    {
        // Compares the staged .new file against this executable's own full path, matching how
        // ApplyZip named it.
        var exe = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
        var staged = exe + ".new";
        // No staged copy means no self-update happened, and start-up goes on normally.
        if (!File.Exists(staged)) return;

        // A batch file does the swap, since the running executable cannot replace itself while
        // this process is alive.
        var helper = Path.Combine(Path.GetTempPath(), "ahprice-update.bat");
        var dir = Path.GetDirectoryName(exe);
        // The ping to the local host pauses the script so this process can exit before move
        // replaces the file and start launches the new copy from the server folder.
        var script = "@echo off\r\n"
            + "ping 127.0.0.1 -n 3 >nul\r\n"
            + "move /y \"" + staged + "\" \"" + exe + "\"\r\n"
            + "start \"AH Price\" /D \"" + dir + "\" \"" + exe + "\"\r\n";
        File.WriteAllText(helper, script);
        // The script runs hidden without the shell; Environment.Exit follows at once so the
        // executable file is released for the move.
        Process.Start(new ProcessStartInfo
        {
            FileName = helper,
            WorkingDirectory = dir,
            UseShellExecute = false,
            CreateNoWindow = true,
        });
        // The process ends here, so RunHelper never reaches StartServer in this run; the
        // relaunched copy does.
        Environment.Exit(0);
    }

    /// <summary>
    /// Development checkouts use git or a marker file; installer and updates do not.
    /// </summary>
    static bool IsDevCheckout(string addonDir)
    {
        // Either a .git folder or a .ahprice-dev marker file is enough to protect the folder from
        // install and uninstall.
        return Directory.Exists(Path.Combine(addonDir, ".git"))
            || File.Exists(Path.Combine(addonDir, ".ahprice-dev"));
    }

    /// <summary>
    /// Static manifest from the website; GitHub-style release fields are accepted as well.
    /// </summary>
    static ReleaseInfo FetchLatest()
    {
        // The manifest is searched with regular expressions rather than parsed as JSON, so only
        // these four field names matter.
        var json = DownloadString(ManifestUrl);
        // "tag" is tried first and "tag_name" only as a fallback; each capture stops at the next
        // double quote.
        var tag = Regex.Match(json, "\"tag\"\\s*:\\s*\"([^\"]+)\"");
        if (!tag.Success)
            tag = Regex.Match(json, "\"tag_name\"\\s*:\\s*\"([^\"]+)\"");
        // A "zip_url" field wins; otherwise the first browser_download_url ending in the asset
        // name is used.
        var zip = Regex.Match(json, "\"zip_url\"\\s*:\\s*\"([^\"]+)\"");
        if (!zip.Success)
            zip = Regex.Match(json,
                "\"browser_download_url\"\\s*:\\s*\"([^\"]*" + Regex.Escape(ZipName) + ")\"");
        // Missing either value throws; OfferUpdate catches it like a network error.
        if (!tag.Success || !zip.Success)
            throw new InvalidOperationException("update.json has no tag or zip_url for " + ZipName + ".");
        return new ReleaseInfo { Tag = tag.Groups[1].Value, ZipUrl = zip.Groups[1].Value };
    }

    /// <summary>
    /// Each call makes and disposes its own WebClient, so no headers or state carry over between
    /// requests.
    /// </summary>
    static string DownloadString(string url)
    {
        using (var client = Client())
            return client.DownloadString(url);
    }

    static void Download(string url, string dest)
    {
        using (var client = Client())
            client.DownloadFile(url, dest);
    }

    static WebClient Client()
    {
        var http = new WebClient();
        // The same User-Agent and Accept headers go on manifest, release zip and Python downloads
        // alike.
        http.Headers[HttpRequestHeader.UserAgent] = "AHPrice";
        http.Headers[HttpRequestHeader.Accept] = "application/json";
        return http;
    }

    /// <returns>-1 if left is older, 0 if equal, 1 if left is newer.</returns>
    static int CompareVersions(string left, string right)
    {
        // Tags are split into numeric fields and compared field by field from the left.
        int[] a = Parts(left), b = Parts(right);
        // The shorter list is padded with zeros, so "1.2" and "1.2.0" compare equal.
        var len = Math.Max(a.Length, b.Length);
        for (int i = 0; i < len; i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            // The first differing field decides: "1.10" vs "1.9" stops at 10 vs 9 and returns 1.
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    static int[] Parts(string tag)
    {
        // A null tag yields an empty array, which compares like all zeros.
        if (tag == null) return new int[0];
        var text = tag.Trim();
        // Only one leading "v" or "V" is removed before splitting on dots.
        if (text.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            text = text.Substring(1);
        var fields = text.Split('.');
        var values = new int[fields.Length];
        for (int i = 0; i < fields.Length; i++)
        {
            var field = fields[i];
            // Only the leading digits of each field count: "3-beta" gives 3, "rc1" gives 0.
            int d = 0;
            while (d < field.Length && char.IsDigit(field[d])) d++;
            int value;
            // Empty fields, or digit runs too large for an int, become 0 instead of throwing.
            values[i] = d > 0 && int.TryParse(field.Substring(0, d), out value) ? value : 0;
        }
        return values;
    }

    // ------------------------------------------------------------------ choosing the game

    static string ChooseGame()
    {
        // Offers detected game folders in a fixed-size dialog, preselects the last install, and
        // lets the player browse, uninstall, cancel or install.
        var found = FindGames();
        // Null when nothing is remembered or the remembered addon's .toc is gone; otherwise the
        // game folder three levels above the addon.
        var remembered = RememberedGame();

        var form = new Form();
        form.Text = "AH Price";
        form.Width = 640;
        form.Height = 340;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = false;
        form.MinimizeBox = false;

        var label = new Label();
        label.Text = "Select the game folder, such as _classic_beta_, _classic_, or _retail_."
            + "\nNot the Interface or AddOns folder inside it."
            + "\nAH Price is only tested and usable on WoW Forever.";
        label.Left = 12;
        label.Top = 12;
        label.Width = 600;
        label.Height = 48;

        var box = new ListBox();
        box.Left = 12;
        box.Top = 64;
        box.Width = 600;
        box.Height = 140;
        // Items are added in discovery order; the first is selected unless the remembered folder
        // is found below.
        foreach (var game in found) box.Items.Add(new GameItem(game));
        if (box.Items.Count > 0) box.SelectedIndex = 0;
        // The remembered game overrides the default selection only when it is also among the
        // detected folders.
        if (remembered != null)
        {
            for (int i = 0; i < box.Items.Count; i++)
                if (string.Equals(((GameItem)box.Items[i]).Folder, remembered, StringComparison.OrdinalIgnoreCase))
                    box.SelectedIndex = i;
        }

        var browse = new Button();
        browse.Text = "Browse...";
        browse.Left = 12;
        browse.Top = 216;
        browse.Width = 90;
        // A browsed folder is normalised to the game folder before it is matched against or added
        // to the list.
        browse.Click += delegate
        {
            var dialog = new FolderBrowserDialog();
            dialog.Description = "Select _classic_beta_ or the other game folder. Not Interface or AddOns.";
            if (dialog.ShowDialog(form) != DialogResult.OK) return;
            // GameRoot accepts a pick of Interface, AddOns or a folder a little deeper, and
            // returns null when no game folder lies within four levels.
            var chosen = GameRoot(dialog.SelectedPath);
            if (chosen == null)
            {
                MessageBox.Show(
                    "Select the game folder, such as _classic_beta_. Not the Interface or AddOns folder inside it.",
                    "AH Price", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A folder already in the list is selected again instead of being added twice.
            int index = -1;
            for (int i = 0; i < box.Items.Count; i++)
                if (string.Equals(((GameItem)box.Items[i]).Folder, chosen, StringComparison.OrdinalIgnoreCase))
                    index = i;
            // ListBox.Items.Add returns the new item's index, which is then selected.
            if (index < 0) index = box.Items.Add(new GameItem(chosen));
            box.SelectedIndex = index;
        };

        var remove = new Button();
        remove.Text = "Uninstall";
        remove.Left = 110;
        remove.Top = 216;
        remove.Width = 90;
        // Uninstall works on the selected game folder without closing the dialog, so the player
        // can then install elsewhere.
        remove.Click += delegate
        {
            if (box.SelectedItem == null)
            {
                MessageBox.Show("Choose a World of Warcraft folder.", "AH Price",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // UninstallFrom does its own checks and prompts, and returns without changes if the
            // player declines.
            UninstallFrom(((GameItem)box.SelectedItem).Folder);
            // Putting the item back into its own slot makes the list re-read ToString, so the
            // "(installed)" mark follows the deletion.
            box.Items[box.SelectedIndex] = box.SelectedItem;
        };

        var cancel = new Button();
        cancel.Text = "Cancel";
        cancel.Left = 436;
        cancel.Top = 216;
        cancel.Width = 80;
        // Setting DialogResult on the button closes the modal form with Cancel, making ChooseGame
        // return null.
        cancel.DialogResult = DialogResult.Cancel;

        var ok = new Button();
        ok.Text = "Install";
        ok.Left = 524;
        ok.Top = 216;
        ok.Width = 88;
        // The Install button has no DialogResult of its own, so the form stays open until a folder
        // is selected.
        ok.Click += delegate
        {
            if (box.SelectedItem == null)
            {
                MessageBox.Show("Choose a World of Warcraft folder.", "AH Price",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Setting the form's DialogResult ends ShowDialog with OK.
            form.DialogResult = DialogResult.OK;
        };

        // A double-click on a row installs to it, just like Install.
        box.DoubleClick += delegate
        {
            if (box.SelectedItem != null) form.DialogResult = DialogResult.OK;
        };

        form.Controls.Add(label);
        form.Controls.Add(box);
        form.Controls.Add(browse);
        form.Controls.Add(remove);
        form.Controls.Add(cancel);
        form.Controls.Add(ok);
        // Enter triggers Install and Escape triggers Cancel.
        form.AcceptButton = ok;
        form.CancelButton = cancel;

        // An OK result is only set while an item is selected, so the cast below always has a
        // GameItem.
        if (form.ShowDialog() != DialogResult.OK) return null;
        return ((GameItem)box.SelectedItem).Folder;
    }

    // ------------------------------------------------------------------ uninstall

    static void UninstallFrom(string game)
    {
        // Deletes the addon folder of one game after confirmation, leaving the game's WTF data in
        // place.
        var addon = Path.Combine(game, "Interface", "AddOns", "AHPrice");
        if (!Directory.Exists(addon))
        {
            MessageBox.Show("AH Price is not installed in that folder.", "AH Price",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // A development copy is refused here as it is in the installer.
        if (IsDevCheckout(addon))
        {
            MessageBox.Show("That folder is the AH Price development copy. It was left as it is.", "AH Price",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var answer = MessageBox.Show(
            "Remove AH Price from\n" + game + "?\n\n"
            + "The addon is deleted. Saved prices in that game's WTF folder stay, so a later install can use them.",
            "AH Price", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (answer != DialogResult.Yes) return;

        // The shortcut and the remembered path are cleared before any files are deleted, so they
        // are gone even if the deletion below fails.
        RemoveShortcut(addon);
        Forget(addon);

        // Any failure, such as a file in use by the running helper, is reported and nothing more
        // is attempted.
        try
        {
            // Clearing attributes first keeps read-only files from blocking the recursive delete.
            foreach (var file in Directory.GetFiles(addon, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(addon, true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "AH Price could not be removed. Close its window if it is open, then try again.\n\n" + ex.Message,
                "AH Price", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        MessageBox.Show("AH Price was removed from\n" + game, "AH Price",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Deletes the desktop shortcut only when its target is this install's helper executable, so a
    /// shortcut to another game's copy survives.
    /// </summary>
    static void RemoveShortcut(string addonDir)
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var lnk = Path.Combine(desktop, "AH Price.lnk");
        if (!File.Exists(lnk)) return;

        // Only remove it if it still points into this install.
        var exe = Path.GetFullPath(Path.Combine(addonDir, "server", "AHPrice.exe"));
        // Shortcut read errors from the file system or from COM are ignored and the shortcut is
        // left in place.
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(type);
            var shortcut = type.InvokeMember("CreateShortcut",
                BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            // Opening an existing .lnk through CreateShortcut loads its stored target, which is
            // read back here.
            var target = shortcut.GetType().InvokeMember("TargetPath",
                BindingFlags.GetProperty, null, shortcut, null);
            if (target == null) return;
            // Both paths are made absolute and compared without case, since Windows paths are
            // case-insensitive.
            if (!string.Equals(Path.GetFullPath(target.ToString()), exe, StringComparison.OrdinalIgnoreCase))
                return;
            File.Delete(lnk);
        }
        catch (IOException)
        {
        }
        catch (System.Runtime.InteropServices.COMException)
        {
        }
    }

    /// <summary>
    /// Deletes the remembered install marker only when it names this addon folder, so uninstalling
    /// another copy keeps the pointer to the last install.
    /// </summary>
    static void Forget(string addonDir)
    {
        var marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AHPrice", "install.txt");
        if (!File.Exists(marker)) return;
        var remembered = File.ReadAllText(marker).Trim();
        // An empty marker is left in place and ignored.
        if (remembered.Length == 0) return;
        // Both paths are made absolute before the case-insensitive comparison so that differing
        // forms of the same folder still match.
        if (!string.Equals(Path.GetFullPath(remembered), Path.GetFullPath(addonDir),
            StringComparison.OrdinalIgnoreCase)) return;
        File.Delete(marker);
    }

    /// <summary>
    /// Turns the remembered addon path into its game folder, for preselection in ChooseGame.
    /// </summary>
    static string RememberedGame()
    {
        var marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AHPrice", "install.txt");
        if (!File.Exists(marker)) return null;
        var remembered = File.ReadAllText(marker).Trim();
        // A remembered install that no longer has its .toc is ignored, so a removed addon does not
        // stay preselected.
        if (!File.Exists(Path.Combine(remembered, "AHPrice.toc"))) return null;
        // Three steps up: AHPrice to AddOns, AddOns to Interface, Interface to the game folder.
        var addons = Path.GetDirectoryName(remembered);
        var interfaceDir = Path.GetDirectoryName(addons);
        return Path.GetDirectoryName(interfaceDir);
    }

    // ------------------------------------------------------------------ World of Warcraft folders

    static List<string> FindGames()
    {
        // Collects candidate game folders, each one full, de-duplicated and holding
        // Interface\AddOns.
        var found = new List<string>();

        // The game installs here; where the addon is placed depends on player choice.
        var keys = new[] {
            @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Blizzard Entertainment\World of Warcraft",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Blizzard Entertainment\World of Warcraft",
            @"HKEY_CURRENT_USER\SOFTWARE\Blizzard Entertainment\World of Warcraft"
        };
        // Registry.GetValue returns null when the key is missing, so absent entries are skipped
        // without an exception.
        foreach (var key in keys)
        {
            var path = Microsoft.Win32.Registry.GetValue(key, "InstallPath", null);
            if (path != null)
                AddInstallTree(found, path.ToString());
        }

        // Fixed default install locations are checked as well, since the registry may hold no
        // entry.
        var guesses = new[] {
            @"C:\Program Files (x86)\World of Warcraft",
            @"C:\Program Files\World of Warcraft",
            @"G:\Program Files\World of Warcraft"
        };
        foreach (var guess in guesses)
            AddInstallTree(found, guess);

        return found;
    }

    // Classic games are siblings under the install root; players may pick _classic_ instead of _classic_beta_.
    static void AddInstallTree(List<string> found, string path)
    {
        // Checks an install path, its parent and every folder beside it, since each game flavour
        // is a separate folder next to the others.
        if (string.IsNullOrEmpty(path)) return;
        // The trailing backslash is trimmed so GetDirectoryName yields the real parent instead of
        // the same folder.
        var root = path.Trim().TrimEnd('\\');
        AddGame(found, root);
        var parent = Path.GetDirectoryName(root);
        // Without an existing parent folder only the path itself is checked.
        if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent)) return;
        AddGame(found, parent);
        // A parent that cannot be listed is skipped silently; folders already found stay in the
        // list.
        try
        {
            foreach (var sibling in Directory.GetDirectories(parent))
                AddGame(found, sibling);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Adds a folder only when IsGame accepts it and its full path is not yet in the list.
    /// </summary>
    static void AddGame(List<string> found, string path)
    {
        // The game check runs before the path is made absolute, against the path as given.
        if (string.IsNullOrEmpty(path) || !IsGame(path)) return;
        var full = Path.GetFullPath(path);
        // Duplicates are judged without case, so two spellings of one folder give one entry.
        foreach (var existing in found)
            if (string.Equals(existing, full, StringComparison.OrdinalIgnoreCase)) return;
        found.Add(full);
    }

    /// <summary>
    /// A folder counts as a game folder whenever it contains Interface\AddOns; no other file is
    /// checked.
    /// </summary>
    static bool IsGame(string path)
    {
        return Directory.Exists(Path.Combine(path, "Interface", "AddOns"));
    }

    // Walk up from the chosen folder until it is the game folder itself, so a player who picks
    // Interface or AddOns still lands on the right place.
    static string GameRoot(string path)
    {
        // Example: choosing C:\Games\_classic_\Interface\AddOns\AHPrice fails at AHPrice, AddOns
        // and Interface, then returns C:\Games\_classic_ at the fourth step.
        var dir = path;
        // At most four levels are checked; the loop also ends once GetDirectoryName returns null
        // at a drive root.
        for (int i = 0; i < 4 && !string.IsNullOrEmpty(dir); i++)
        {
            // Made absolute each time so the value returned is the full path ChooseGame compares
            // against list entries.
            dir = Path.GetFullPath(dir);
            if (IsGame(dir)) return dir;
            dir = Path.GetDirectoryName(dir);
        }
        return null;
    }

    // ------------------------------------------------------------------ Python and the local service

    static bool StartServer(string serverDir)
    {
        // The console form of EnsurePython prints progress instead of showing a wait window.
        var python = EnsurePython(false);
        if (python == null)
        {
            Console.WriteLine("Python 3.9 or newer, with sqlite3, was not found, and the private copy could not be downloaded.");
            return false;
        }

        // The script is expected in the same server folder that serves as the working directory.
        var script = Path.Combine(serverDir, "ahprice_server.py");
        Console.WriteLine("Starting AH Price.");
        var start = new ProcessStartInfo();
        start.FileName = python;
        // The py launcher is called with -3 to pick a Python 3 install; a direct interpreter gets
        // only the quoted script path.
        start.Arguments = python == "py" ? "-3 \"" + script + "\"" : "\"" + script + "\"";
        start.WorkingDirectory = serverDir;
        start.UseShellExecute = false;
        var process = Process.Start(start);
        // Waits for the server to end, so the helper console stays open while the service runs.
        process.WaitForExit();
        // A zero exit code counts as success; any other code keeps the console open in RunHelper.
        return process.ExitCode == 0;
    }

    /// <summary>
    /// Returns the first interpreter that passes Probe: the py launcher, then python on the PATH,
    /// then the private copy.
    /// </summary>
    static string FindPython()
    {
        // "py" and "python" are started by name and found through the PATH.
        if (Probe("py", "-3")) return "py";
        if (Probe("python", "")) return "python";
        var priv = PrivatePythonExe();
        // The private copy is probed only when its file exists, since an earlier download may not
        // have finished.
        if (File.Exists(priv) && Probe(priv, "")) return priv;
        return null;
    }

    /// <summary>
    /// Returns a usable interpreter, downloading the private copy when none is found; null means
    /// none is available.
    /// </summary>
    static string EnsurePython(bool gui)
    {
        var found = FindPython();
        if (found != null) return found;

        // On 32-bit x86 Windows no download is tried and null is returned.
        var arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "";
        if (string.Equals(arch, "x86", StringComparison.OrdinalIgnoreCase))
            return null;

        // Console mode downloads on the calling thread; any exception from DownloadPython goes
        // straight to the caller.
        if (!gui)
        {
            Console.WriteLine("Downloading Python for AH Price. This happens once.");
            return DownloadPython();
        }

        // GUI mode shows a modal wait window while a worker thread downloads, keeping the message
        // loop running.
        var waitForm = new Form();
        waitForm.Text = "AH Price";
        waitForm.Width = 440;
        waitForm.Height = 140;
        waitForm.FormBorderStyle = FormBorderStyle.FixedDialog;
        waitForm.StartPosition = FormStartPosition.CenterScreen;
        waitForm.MaximizeBox = false;
        waitForm.MinimizeBox = false;
        // Without a control box the window cannot be closed by the player; only the worker's
        // callback closes it.
        waitForm.ControlBox = false;
        var waitLabel = new Label();
        waitLabel.Text = "Downloading Python for AH Price. This happens once.";
        waitLabel.Left = 16;
        waitLabel.Top = 28;
        waitLabel.Width = 400;
        waitForm.Controls.Add(waitLabel);

        // Written by the worker thread and read only after ShowDialog returns, which happens after
        // the worker has asked the form to close.
        string result = null;
        Exception error = null;
        // Starting the download on Shown makes sure the window exists before the worker can call
        // BeginInvoke on it.
        waitForm.Shown += delegate
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try { result = DownloadPython(); }
                catch (Exception ex) { error = ex; }
                // BeginInvoke runs Close on the UI thread, since the form must not be touched from
                // the worker thread.
                waitForm.BeginInvoke(new MethodInvoker(delegate { waitForm.Close(); }));
            });
        };
        // Blocks until the worker closes the window, whether the download succeeded or failed.
        waitForm.ShowDialog();

        // A download error becomes a message box and a null result, so the installer shows its
        // install-Python-yourself message.
        if (error != null)
        {
            MessageBox.Show(error.Message, "AH Price", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return null;
        }
        return result;
    }

    /// <summary>
    /// The private interpreter lives under the local application data folder, outside the addon, so
    /// it survives addon updates and uninstalls.
    /// </summary>
    static string PrivatePythonExe()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AHPrice", "python", "python.exe");
    }

    /// <summary>
    /// Fetches the embeddable Python zip from python.org and unpacks it into the private folder,
    /// returning its path only if Probe accepts it.
    /// </summary>
    static string DownloadPython()
    {
        var arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "";
        // ARM64 gets the arm64 build; every other architecture gets amd64.
        var tag = string.Equals(arch, "ARM64", StringComparison.OrdinalIgnoreCase) ? "arm64" : "amd64";
        var url = "https://www.python.org/ftp/python/" + PythonVersion + "/python-"
            + PythonVersion + "-embeddable-" + tag + ".zip";
        var dir = Path.GetDirectoryName(PrivatePythonExe());
        Directory.CreateDirectory(dir);
        // A unique temporary zip name, removed in the finally block even when download or
        // extraction throws.
        var zipPath = Path.Combine(Path.GetTempPath(), "ahprice-python-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            Download(url, zipPath);
            // The same entry guards as ApplyZip: directories, ".." paths and anything resolving
            // outside the target folder are skipped.
            var full = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in zip.Entries)
                {
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    var rel = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    if (rel.IndexOf("..", StringComparison.Ordinal) >= 0) continue;
                    var dest = Path.GetFullPath(Path.Combine(dir, rel));
                    if (!dest.StartsWith(full, StringComparison.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    entry.ExtractToFile(dest, true);
                }
            }
        }
        finally
        {
            if (File.Exists(zipPath)) File.Delete(zipPath);
        }
        // A download that unpacked but fails the version or sqlite3 check yields null rather than
        // an exception.
        var exe = PrivatePythonExe();
        return Probe(exe, "") ? exe : null;
    }

    /// <summary>
    /// Runs a program with a one-line check and returns true only if it exits with code 0 within 15
    /// seconds.
    /// </summary>
    static bool Probe(string program, string prefix)
    {
        // The check passes only when sqlite3 imports and the version is at least 3.9; a failed
        // import also ends with a non-zero code.
        var code = "import sqlite3,sys; raise SystemExit(0 if sys.version_info>=(3,9) else 1)";
        // Example for the launcher: prefix "-3" gives the arguments -3 -c "import sqlite3,...".
        var args = (prefix.Length == 0 ? "" : prefix + " ") + "-c \"" + code + "\"";
        try
        {
            var start = new ProcessStartInfo();
            start.FileName = program;
            start.Arguments = args;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            var process = Process.Start(start);
            // A probe still running after 15000 ms is killed and counts as a failure.
            if (!process.WaitForExit(15000))
            {
                process.Kill();
                return false;
            }
            // Output is redirected and never read; only the exit code matters.
            return process.ExitCode == 0;
        }
        catch
        {
            // Any start failure, such as a program not found on the PATH, counts as no usable
            // Python.
            return false;
        }
    }
}
