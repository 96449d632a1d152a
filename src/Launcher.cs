/*
 * Starts a local web app from resources embedded in the executable and shows it in a browser
 * window. Main either checks every embedded asset (package check mode) or, under a session-local
 * named mutex, probes a health endpoint. When nothing answers, it extracts the assets into a
 * folder keyed by a hash of the executable, runs the PowerShell server script and polls until the
 * server answers. After the mutex is released, a Chromium-based browser opens the local URL in app
 * mode, or the default handler does if none is found. Errors become a message box and exit code 1,
 * but in check mode they only set the exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

internal static class Launcher
{
    private const string AppTitle = "Řemeslora pro Windows";
    private const string AppUrl = "http://127.0.0.1:47824/";
    /// <summary>
    /// IsReady compares the whole response body to this text, so another service listening on the
    /// same port counts as not ready.
    /// </summary>
    private const string HealthMarker = "remeslora-windows-api-v1";
    /// <summary>
    /// OpenAsset adds the "Remeslora/" prefix to these resource paths, and ExtractRuntime writes
    /// each one under the runtime folder with forward slashes turned into directory separators.
    /// </summary>
    private static readonly string[] Assets =
    {
        "Serve-Remeslora.ps1",
        "Remeslora.Cryptography.dll",
        "site/cenik.html",
        "site/estimate.js",
        "site/icon.svg",
        "site/index.html",
        "site/manifest.webmanifest",
        "site/price-data.js",
        "site/trades-data.js"
    };

    [STAThread]
    public static int Main(string[] args)
    {
        // Check mode needs exactly this one argument; any other arguments run the launcher
        // normally.
        bool packageCheck = args.Length == 1 && args[0] == "--check-package";
        try
        {
            Assembly current = typeof(Launcher).Assembly;
            if (packageCheck)
            {
                foreach (string relative in Assets)
                {
                    using (Stream stream = OpenAsset(current, relative))
                    {
                        // An empty resource counts as broken, just as a missing one does when
                        // OpenAsset throws.
                        if (stream.Length == 0) throw new InvalidDataException(relative);
                    }
                }
                return 0;
            }

            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string root = Path.Combine(local, "Remeslora-Windows");
            // Only one launch at a time checks, extracts and starts the server, so two starts
            // can't both extract files or both start a server. A second launch waits up to 25
            // seconds and then usually finds the server ready.
            using (var mutex = new Mutex(false, @"Local\Remeslora.Windows.Launch"))
            {
                bool acquired;
                try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(25)); }
                catch (AbandonedMutexException) { acquired = true; }
                if (!acquired) throw new IOException("Aplikace se právě spouští. Zkuste to znovu.");
                try
                {
                    if (!IsReady())
                    {
                        string runtime = ExtractRuntime(current, root);
                        StartLocalServer(runtime);
                    }
                }
                finally { mutex.ReleaseMutex(); }
            }
            // This runs after the mutex is released, so every launch opens its own window, even
            // when the server was already running.
            OpenAppWindow(root);
            return 0;
        }
        catch (Exception error)
        {
            if (!packageCheck)
                MessageBox.Show(error.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static Stream OpenAsset(Assembly assembly, string relativePath)
    {
        Stream stream = assembly.GetManifestResourceStream("Remeslora/" + relativePath);
        if (stream == null) throw new InvalidDataException("V aplikaci chybí soubor " + relativePath + ".");
        return stream;
    }

    private static string ExtractRuntime(Assembly assembly, string root)
    {
        string version;
        // The version is the first 24 hex characters of the SHA-256 of the executable file. Each
        // different build therefore gets its own runtime folder.
        using (var stream = File.OpenRead(assembly.Location))
        using (var sha = SHA256.Create())
            version = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").Substring(0, 24);
        string runtime = Path.Combine(root, "runtime", version);
        foreach (string relative in Assets)
        {
            string target = Path.Combine(runtime, relative.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            byte[] next;
            using (var source = OpenAsset(assembly, relative))
            using (var memory = new MemoryStream()) { source.CopyTo(memory); next = memory.ToArray(); }
            // A file is rewritten only when its bytes differ, so launching the same build again
            // writes nothing.
            if (!File.Exists(target) || !File.ReadAllBytes(target).SequenceEqual(next))
            {
                // The data goes to a uniquely named temporary file first, then replaces or becomes
                // the target, so no half-written file appears under the target name. The finally
                // block removes the temporary file if the replace or move failed.
                string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllBytes(temp, next);
                    if (File.Exists(target)) File.Replace(temp, target, null);
                    else File.Move(temp, target);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }
        return runtime;
    }

    private static void StartLocalServer(string runtime)
    {
        string script = Path.Combine(runtime, "Serve-Remeslora.ps1");
        // PowerShell is started by its full path in the system folder instead of being looked up
        // on PATH.
        string powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        var startInfo = new ProcessStartInfo(powerShell,
            "-NoLogo -NoProfile -NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass -File " + Quote(script)) {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = runtime
        };
        using (var process = Process.Start(startInfo))
        {
            if (process == null) throw new IOException("Místní server se nepodařilo spustit.");
            var watch = Stopwatch.StartNew();
            // Polls every 220 ms for up to 18 seconds. It stops early if the script process exits,
            // and either way ends in the exception that points at the port.
            while (watch.Elapsed < TimeSpan.FromSeconds(18))
            {
                if (IsReady()) return;
                if (process.HasExited) break;
                Thread.Sleep(220);
            }
            throw new IOException("Místní server se nepodařilo spustit. Zkontrolujte, zda port 47824 nepoužívá jiná aplikace.");
        }
    }

    private static bool IsReady()
    {
        try
        {
            var request = WebRequest.CreateHttp(AppUrl + "_remeslora_health");
            request.Proxy = null;
            // Short timeouts keep each probe cheap, since StartLocalServer calls this in a loop.
            // Refused connections and error statuses raise WebException, which yields false.
            request.Timeout = 400;
            request.ReadWriteTimeout = 400;
            request.AllowAutoRedirect = false;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return response.StatusCode == HttpStatusCode.OK && reader.ReadToEnd() == HealthMarker;
        }
        catch (WebException) { return false; }
        catch (IOException) { return false; }
    }

    private static void OpenAppWindow(string root)
    {
        var bases = new[] {
            Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        };
        var candidates = new[] {
            @"Microsoft\Edge\Application\msedge.exe",
            @"Google\Chrome\Application\chrome.exe",
            @"Chromium\Application\chrome.exe"
        };
        // Browser order comes before install location, so Edge in any base folder wins over
        // Chrome. The browser gets its own profile folder under root, apart from the user's normal
        // profile.
        foreach (string browserPath in candidates)
            foreach (string parent in bases)
            {
                if (string.IsNullOrWhiteSpace(parent)) continue;
                string executable = Path.Combine(parent, browserPath);
                if (File.Exists(executable))
                {
                    string profile = Path.Combine(root, "browser");
                    using (Process.Start(new ProcessStartInfo(executable,
                        "--user-data-dir=" + Quote(profile) + " --no-first-run --no-default-browser-check --app=" + AppUrl)))
                    {
                    }
                    return;
                }
            }
        // With no known browser, the shell opens the URL in the default browser.
        using (Process.Start(new ProcessStartInfo(AppUrl) { UseShellExecute = true }))
        {
        }
    }

    private static string Quote(string path)
    {
        // Double quotes keep a path with spaces as one command-line argument.
        return "\"" + path + "\"";
    }
}
