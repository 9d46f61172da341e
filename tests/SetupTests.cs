using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// One class, so that xunit runs these one at a time: they share the process's environment.
public class SetupTests : IDisposable
{
    /// <summary>
    /// Resolves the Setup class from the AHPrice assembly by name and throws at load if it is
    /// missing, so every test reaches its private static methods through this one type.
    /// </summary>
    static readonly Type Setup = Type.GetType("Setup, AHPrice", true);
    /// <summary>
    /// Each test instance gets its own temporary root, and xunit builds a new instance per test, so
    /// fake game folders never leak between tests.
    /// </summary>
    readonly string root = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "ahprice-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        // Site.Manifest sets this variable for the whole process, so it is cleared here before the
        // next test can see a URL whose listener is already closed.
        Environment.SetEnvironmentVariable("AHPRICE_MANIFEST_URL", null);
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Calls a non-public static method by name only, so an overloaded name would be ambiguous; the
    /// inner exception is rethrown so Assert.Throws sees the real exception type, not the
    /// reflection wrapper.
    /// </summary>
    static object Call(string name, params object[] args)
    {
        try
        {
            return Setup.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }
        catch (TargetInvocationException ex)
        {
            throw ex.InnerException;
        }
    }

    string Game(string relative)
    {
        // A fake game folder is only its Interface/AddOns tree; the AHPrice addon folder itself is
        // not created, so tests start with no installed addon.
        var game = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.Combine(game, "Interface", "AddOns"));
        return game;
    }

    static string Addon(string game)
    {
        return Path.Combine(game, "Interface", "AddOns", "AHPrice");
    }

    static string Write(string path, string text)
    {
        // Parent folders are created first, so callers can write straight into nested paths such
        // as server/ahprice_server.py.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Arguments come in name, text pairs, so Zip("a.txt", "x") gives one entry; an odd count would
    /// index past the end.
    /// </summary>
    static byte[] Zip(params string[] namesAndTexts)
    {
        var data = new MemoryStream();
        // The archive leaves the stream open and is disposed before ToArray, because the zip's
        // central directory is only written on dispose.
        using (var zip = new ZipArchive(data, ZipArchiveMode.Create, true))
            for (int i = 0; i < namesAndTexts.Length; i += 2)
                using (var writer = new StreamWriter(zip.CreateEntry(namesAndTexts[i]).Open()))
                    writer.Write(namesAndTexts[i + 1]);
        return data.ToArray();
    }

    static int FreePort()
    {
        // Binding to port 0 makes the system pick an unused port, which is read back and released
        // for a later listener or, with nothing listening, an unreachable URL.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // A website on 127.0.0.1 that serves the given paths.
    sealed class Site : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Keys are request paths with a leading slash, such as "/update.json", and any other path
        /// gets a 404.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Asked = new List<string>();
        /// <summary>
        /// Built at field initialisation, so the port is chosen before the constructor registers
        /// the prefix.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";

        public Site()
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            // A background thread, so an undisposed site cannot keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, which is how this loop ends.
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                byte[] body;
                // Every request is recorded before lookup, so 404s are counted too; the lock is
                // needed because tests read Asked from another thread.
                lock (Asked) Asked.Add(context.Request.Url.AbsolutePath);
                if (Files.TryGetValue(context.Request.Url.AbsolutePath, out body))
                    context.Response.OutputStream.Write(body, 0, body.Length);
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        public void Manifest(string json)
        {
            Files["/update.json"] = Encoding.UTF8.GetBytes(json);
            // The manifest URL goes into the process environment, so in-process calls such as
            // FetchLatest and OfferUpdate fetch from this site.
            Environment.SetEnvironmentVariable("AHPRICE_MANIFEST_URL", Url + "update.json");
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    [Fact]
    public void FindsGameFoldersFromRegistryAndSiblings()
    {
        var retail = Game(Path.Combine("World of Warcraft", "_retail_"));
        var classic = Game(Path.Combine("World of Warcraft", "_classic_"));
        // Data is a sibling with no Interface/AddOns, so it must not count as a game folder.
        var data = Directory.CreateDirectory(Path.Combine(root, "World of Warcraft", "Data")).FullName;
        Write(Path.Combine(Addon(classic), "AHPrice.toc"), "## Version: 1.0.0");
        const string key = @"SOFTWARE\Blizzard Entertainment\World of Warcraft";
        // This writes to the real current-user registry with a trailing backslash, and the finally
        // block removes the value even when an assertion fails.
        Registry.SetValue(@"HKEY_CURRENT_USER\" + key, "InstallPath", retail + "\\");
        try
        {
            var found = (List<string>)Call("FindGames");
            Assert.Contains(retail, found);
            Assert.Contains(classic, found);
            Assert.DoesNotContain(data, found);
        }
        finally
        {
            using (var open = Registry.CurrentUser.OpenSubKey(key, true))
                open.DeleteValue("InstallPath");
        }
        var item = Setup.GetNestedType("GameItem", BindingFlags.NonPublic);
        // GameItem shows a folder with "    (installed)" appended only when its addon folder holds
        // AHPrice.toc, as in classic here but not retail.
        Assert.Equal(classic + "    (installed)", Activator.CreateInstance(item, classic).ToString());
        Assert.Equal(retail, Activator.CreateInstance(item, retail).ToString());
    }

    [Fact]
    public void BrowseWalksUpToTheGameFolderAndRefusesOthers()
    {
        var game = Game("_classic_beta_");
        // GameRoot walks up from AddOns or Interface to the game folder, and gives null for a
        // folder outside any game.
        Assert.Equal(game, Call("GameRoot", Path.Combine(game, "Interface", "AddOns")));
        Assert.Equal(game, Call("GameRoot", Path.Combine(game, "Interface")));
        Assert.Null(Call("GameRoot", Directory.CreateDirectory(Path.Combine(root, "Downloads")).FullName));
    }

    [Fact]
    public void ComparesVersionsAndReadsTheInstalledOne()
    {
        // Parts compare as numbers: 10 > 9 makes v1.10.0 newer, and the missing third part of
        // "1.2" equals the 0 in v1.2.0.
        Assert.Equal(1, Call("CompareVersions", "v1.10.0", "v1.9.3"));
        Assert.Equal(0, Call("CompareVersions", "1.2", "v1.2.0"));
        Assert.Equal(-1, Call("CompareVersions", "v1.2.0-beta", "v1.2.1"));

        var addon = Addon(Game("_retail_"));
        // With neither file present the version is v0.0.0; version.txt is trimmed and given a v
        // prefix, and a toc Version line wins over it.
        Assert.Equal("v0.0.0", Call("ReadVersion", addon));
        Write(Path.Combine(addon, "version.txt"), "1.4.0\n");
        Assert.Equal("v1.4.0", Call("ReadVersion", addon));
        Write(Path.Combine(addon, "AHPrice.toc"), "## Title: AH Price\n## Version: 2.0.1\n");
        Assert.Equal("v2.0.1", Call("ReadVersion", addon));
    }

    [Fact]
    public void UnpackingSkipsEscapesAndKeepsSavedPrices()
    {
        var addon = Addon(Game("_retail_"));
        Write(Path.Combine(addon, "Expected.lua"), "saved expected");
        Write(Path.Combine(addon, "History.lua"), "saved history");
        Write(Path.Combine(addon, "AHPrice.toc"), "## Version: 1.0.0");
        var zip = Path.Combine(root, "release.zip");
        // The zip carries a "../escaped.txt" entry aimed at the AddOns folder, plus new copies of
        // the two saved price files.
        File.WriteAllBytes(zip, Zip("AHPrice.toc", "## Version: 1.1.0", "Expected.lua", "new expected",
            "History.lua", "new history", "server/sync.json", "{}", "../escaped.txt", "no"));

        Call("ApplyZip", zip, addon);

        Assert.Equal("## Version: 1.1.0", File.ReadAllText(Path.Combine(addon, "AHPrice.toc")));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(addon, "server", "sync.json")));
        Assert.Equal("saved expected", File.ReadAllText(Path.Combine(addon, "Expected.lua")));
        Assert.Equal("saved history", File.ReadAllText(Path.Combine(addon, "History.lua")));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(addon), "escaped.txt")));
    }

    [Fact]
    public void DevelopmentCopiesAreRecognised()
    {
        var addon = Addon(Game("_retail_"));
        Directory.CreateDirectory(addon);
        Assert.False((bool)Call("IsDevCheckout", addon));
        // Either an .ahprice-dev marker file or a .git folder marks the addon as a development
        // copy.
        Write(Path.Combine(addon, ".ahprice-dev"), "");
        Assert.True((bool)Call("IsDevCheckout", addon));
        File.Delete(Path.Combine(addon, ".ahprice-dev"));
        Directory.CreateDirectory(Path.Combine(addon, ".git"));
        Assert.True((bool)Call("IsDevCheckout", addon));
    }

    [Fact]
    public void TheRememberedInstallIsForgottenOnlyWhenItIsRemoved()
    {
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The config location is redirected into the temporary root so the remembered install is
        // written there, and the old value is restored afterwards.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        try
        {
            var kept = Game("_retail_");
            var other = Game("_classic_");
            Write(Path.Combine(Addon(kept), "AHPrice.toc"), "## Version: 1.0.0");
            Call("Remember", Addon(kept));
            // Remember takes an addon folder, but RememberedGame gives back its game folder.
            Assert.Equal(kept, Call("RememberedGame"));
            // Forgetting a different addon leaves the remembered game in place.
            Call("Forget", Addon(other));
            Assert.Equal(kept, Call("RememberedGame"));
            Call("Forget", Addon(kept));
            Assert.Null(Call("RememberedGame"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        }
    }

    [Fact]
    public void InstallsFromTheManifestAndThenFindsItCurrent()
    {
        var game = Game("_classic_");
        using (var site = new Site())
        {
            site.Manifest("{\"tag\": \"v1.2.0\", \"zip_url\": \"" + site.Url + "AHPrice.zip\"}");
            site.Files["/AHPrice.zip"] = Zip("AHPrice.toc", "## Version: 1.2.0\n", "server/sync.json", "{\"version\": 1}");

            // The first call installs the zip and returns 2; it writes the manifest tag to
            // version.txt and copies server/sync.json into the game's WTF/AHPrice folder. The
            // repeat call returns 1 once the installed version matches.
            Assert.Equal(2, Call("OfferUpdate", Addon(game), true));
            Assert.Equal("v1.2.0", File.ReadAllText(Path.Combine(Addon(game), "version.txt")));
            Assert.Equal("{\"version\": 1}", File.ReadAllText(Path.Combine(game, "WTF", "AHPrice", "sync.json")));
            Assert.Equal(1, Call("OfferUpdate", Addon(game), true));
        }
    }

    [Fact]
    public void ReadsReleaseStyleManifestsAndRefusesOthers()
    {
        using (var site = new Site())
        {
            // In a release-style manifest the tag comes from tag_name, and of the assets the one
            // ending in AHPrice.zip is chosen over AHPrice-src.zip.
            site.Manifest("{\"tag_name\": \"v3.0.0\", \"assets\": ["
                + "{\"browser_download_url\": \"http://127.0.0.1/AHPrice-src.zip\"},"
                + "{\"browser_download_url\": \"http://127.0.0.1/AHPrice.zip\"}]}");
            var latest = Call("FetchLatest");
            Assert.Equal("v3.0.0", latest.GetType().GetField("Tag").GetValue(latest));
            Assert.Equal("http://127.0.0.1/AHPrice.zip", latest.GetType().GetField("ZipUrl").GetValue(latest));

            // A manifest with neither shape makes FetchLatest throw InvalidOperationException.
            site.Manifest("{\"version\": \"v3.0.0\", \"url\": \"http://127.0.0.1/AHPrice.zip\"}");
            Assert.Throws<InvalidOperationException>(() => Call("FetchLatest"));
        }
    }

    // The built exe placed as server/AHPrice.exe of an installed addon, as the release carries it.
    string InstallHelper(string service)
    {
        var addon = Addon(Game("_classic_"));
        Write(Path.Combine(addon, "AHPrice.toc"), "## Version: 1.0.0\n");
        Write(Path.Combine(addon, "server", "ahprice_server.py"), service);
        var exe = Path.Combine(addon, "server", "AHPrice.exe");
        // The assembly under test is copied into the addon's server folder next to a Python script
        // that stands for the service.
        File.Copy(Setup.Assembly.Location, exe);
        return exe;
    }

    static int RunHelper(string exe, string manifestUrl, out string output)
    {
        var start = new ProcessStartInfo(exe);
        // The helper runs with the server folder as its working directory, which the first helper
        // test checks through the script's output.
        start.WorkingDirectory = Path.GetDirectoryName(exe);
        start.UseShellExecute = false;
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        // The manifest URL is set only in the child's environment, leaving this process untouched.
        start.EnvironmentVariables["AHPRICE_MANIFEST_URL"] = manifestUrl;
        using (var process = Process.Start(start))
        {
            // Standard input is closed at once, so any prompt in the helper reads end of input
            // instead of waiting.
            process.StandardInput.Close();
            // Output is read to the end before waiting, so a full pipe buffer cannot stall the
            // child; the wait is capped at 60 seconds.
            output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }
    }

    [Fact]
    public void HelperStartsTheServiceWhenTheUpdateCheckFails()
    {
        var exe = InstallHelper("import os\nprint('service in ' + os.path.basename(os.getcwd()))\n");
        // No listener is on this port, so the update check fails, yet the helper still runs the
        // service and exits with 0.
        var nowhere = "http://127.0.0.1:" + FreePort() + "/update.json";
        string output;
        Assert.Equal(0, RunHelper(exe, nowhere, out output));
        Assert.Contains("Update check skipped:", output);
        Assert.Contains("service in server", output);

        // With the script exiting with code 3, the helper exits with 1 and prints its pause
        // message.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(exe), "ahprice_server.py"), "raise SystemExit(3)\n");
        Assert.Equal(1, RunHelper(exe, nowhere, out output));
        Assert.Contains("Press Enter to close.", output);
    }

    [Fact]
    public void HelperAtTheLatestVersionStartsTheServiceWithoutAsking()
    {
        var exe = InstallHelper("print('service ran')\n");
        using (var site = new Site())
        {
            site.Manifest("{\"tag\": \"v1.0.0\", \"zip_url\": \"" + site.Url + "AHPrice.zip\"}");
            string output;
            Assert.Equal(0, RunHelper(exe, site.Url + "update.json", out output));
            Assert.DoesNotContain("Update check skipped", output);
            Assert.DoesNotContain("Updated to", output);
            Assert.Contains("service ran", output);
            // Only the manifest was requested, so no zip was downloaded when the installed version
            // already matched.
            Assert.Equal(new[] { "/update.json" }, site.Asked);
        }
    }
}
