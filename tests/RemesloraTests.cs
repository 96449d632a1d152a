/*
 * Integration tests that run the Remeslora launcher under Mono with a shell script in place of
 * Edge, then check the local HTTP server, the browser arguments and the site scripts. Each test
 * instance gets its own temporary folder from the constructor. Run starts every outside program
 * with the same environment pointed at that folder. Dispose kills any server whose command line
 * points into the folder, then deletes it. Site scripts are evaluated in Node, and the JSON they
 * print is checked.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

// One class, so the tests run one after another on the server's fixed port.
public class RemesloraTests : IDisposable
{
    /// <summary>
    /// Four levels up from the test output folder is the repository root, which holds stubs/ and
    /// src/.
    /// </summary>
    static readonly string Root = Path.GetFullPath(AppContext.BaseDirectory + "../../../../"), Site = Root + "src/site/";
    /// <summary>
    /// Exe is relative to the stubs working directory that Run uses; TakenPort occupies the same
    /// port as Url.
    /// </summary>
    const string Exe = "../src/bin/Debug/net48/Remeslora.exe", Url = "http://127.0.0.1:47824/";
    readonly string temp = Directory.CreateTempSubdirectory().FullName;
    readonly HttpClient http = new();

    public RemesloraTests()
    {
        // A browser that records its arguments, where the launcher looks under ProgramFiles(x86).
        string edge = Directory.CreateDirectory(temp + "/Microsoft/Edge/Application").FullName + "/msedge.exe";
        // Each launch appends its arguments as one line to msedge.exe.args beside the script, so
        // the line count equals the number of windows opened.
        File.WriteAllText(edge, "#!/bin/sh\necho \"$@\" >> $0.args\n");
        File.SetUnixFileMode(edge, UnixFileMode.UserRead | UnixFileMode.UserExecute);
    }

    // The process ids of the servers started from this test's runtime folder.
    string Servers() => Run("pgrep", "-f", temp + "/Remeslora-Windows/runtime").Output;

    public void Dispose()
    {
        // pgrep prints one id per line, and the trailing newline is dropped. ArgumentException
        // covers a server that exits between pgrep and GetProcessById.
        foreach (string id in Servers().Split('\n', StringSplitOptions.RemoveEmptyEntries))
            try { using var server = Process.GetProcessById(int.Parse(id)); server.Kill(); server.WaitForExit(); } catch (ArgumentException) { }
        Directory.Delete(temp, true);
    }

    // Runs a program from stubs/ as the start command does, with this test's folders.
    (int Code, string Output) Run(string file, params string[] args)
    {
        // Output is redirected only for programs whose output a test parses.
        var start = new ProcessStartInfo(file, args) { WorkingDirectory = Root + "stubs", RedirectStandardOutput = file is "node" or "pgrep" };
        start.Environment["PATH"] = Environment.GetEnvironmentVariable("HOME") + "/.dotnet/tools:" + Environment.GetEnvironmentVariable("PATH");
        start.Environment["MONO_IOMAP"] = "all";
        // Both variables point at the test folder, so the launcher's data and its Edge lookup stay
        // inside it.
        start.Environment["XDG_DATA_HOME"] = start.Environment["ProgramFiles(x86)"] = temp;
        using var process = Process.Start(start);
        // Reading to the end before waiting keeps a full output pipe from blocking the child.
        string output = start.RedirectStandardOutput ? process.StandardOutput.ReadToEnd() : "";
        Assert.True(process.WaitForExit(60000));
        return (process.ExitCode, output);
    }

    [Fact]
    public void PackageCheck() => Assert.Equal(0, Run("mono", Exe, "--check-package").Code);

    [Fact]
    public void LaunchThenLaunchAgain()
    {
        string record = temp + "/Microsoft/Edge/Application/msedge.exe.args";
        Assert.Equal(0, Run("mono", Exe).Code);
        Assert.Equal("remeslora-windows-api-v1", http.GetStringAsync(Url + "_remeslora_health").Result);
        Assert.Contains("estimate.js", http.GetStringAsync(Url).Result);
        Assert.True(SpinWait.SpinUntil(() => File.Exists(record), 5000));
        // These are the arguments the launcher must pass: a profile in its own data folder, and
        // the server URL opened as an app window.
        Assert.Contains($"--user-data-dir={temp}/Remeslora-Windows/browser --no-first-run --no-default-browser-check --app={Url}", File.ReadAllText(record));

        // Again while the server runs: the same server, the runtime folder untouched, a new window.
        string servers = Servers(), script = Directory.GetFiles(temp, "*.ps1", SearchOption.AllDirectories)[0];
        // Deleting the script shows whether the second launch rewrites the runtime folder; it must
        // not.
        File.Delete(script);
        Assert.Equal(0, Run("mono", Exe).Code);
        Assert.False(File.Exists(script));
        Assert.Equal(servers, Servers());
        // A second recorded line means the second launch still opened a window.
        Assert.True(SpinWait.SpinUntil(() => File.ReadAllLines(record).Length == 2, 5000));
    }

    [Fact]
    public void ServerTagsFilesByHash()
    {
        Assert.Equal(0, Run("mono", Exe).Code);
        string tag = http.GetAsync(Url + "icon.svg").Result.Headers.ETag.Tag;
        // The ETag must be the quoted hex SHA-256 of the file's bytes, so sending it back yields
        // 304.
        Assert.Equal($"\"{Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Site + "icon.svg")))}\"", tag);
        var again = new HttpRequestMessage(HttpMethod.Get, Url + "icon.svg");
        again.Headers.Add("If-None-Match", tag);
        Assert.Equal(HttpStatusCode.NotModified, http.Send(again).StatusCode);
        // The server script sits in the runtime folder but must not be served.
        Assert.Equal(HttpStatusCode.NotFound, http.GetAsync(Url + "Serve-Remeslora.ps1").Result.StatusCode);
    }

    [Fact]
    public void TakenPort()
    {
        var other = new TcpListener(IPAddress.Loopback, 47824);
        other.Start();
        // Enter closes the launcher's dialog, found by its title; the launcher then returns 1.
        Assert.Equal(1, Run("xvfb-run", "-a", "sh", "-c", $"timeout 40 mono {Exe} & for i in $(seq 60); do " +
            "xdotool search --name 'pro Windows' && xdotool key Return && break; sleep 0.5; done; wait $!").Code);
        // Run directly, the server script must fail while the port is held.
        Assert.NotEqual(0, Run("pwsh", "-File", Directory.GetFiles(temp, "*.ps1", SearchOption.AllDirectories)[0]).Code);
        other.Stop();
    }

    // Runs the data files, estimate.js and the given script in Node and reads what it prints.
    JsonElement Node(string script) => JsonDocument.Parse(Run("node", "-e", "for (const f of ['trades-data', 'price-data', 'estimate'])" +
        $"require('vm').runInThisContext(require('fs').readFileSync('{Site}' + f + '.js', 'utf8'));" + script).Output).RootElement;

    [Fact]
    public void Estimate()
    {
        // The expected total is w[0].price × 20 + w[1].price × 2.5, so '2,5' must be read with a
        // decimal comma. Blank and space-only quantities give the empty-input message, and 'x'
        // must give an error that names w[1].
        var result = Node("const w = worksOf(TRADES[0].id); console.log(JSON.stringify([w[0].price * 20 + w[1].price * 2.5, w[1].name," +
            "estimate(w, ['20', '2,5']).total, estimate(w, ['', ' ']).error, estimate(w, ['1', 'x']).error]))");
        Assert.Equal(result[0].GetDouble(), result[2].GetDouble());
        Assert.Equal("Zadejte množství alespoň u jedné práce.", result[3].GetString());
        Assert.Contains(result[1].GetString(), result[4].GetString());
    }

    [Fact]
    public void PriceList()
    {
        // The page's own script fills a stand-in document that keeps every text it is given.
        string page = File.ReadAllText(Site + "cenik.html").Split("<script>")[1].Split("</script>")[0];
        // Reading any property returns a function that returns el, so chained DOM calls all
        // succeed. Each assignment records its value. The check passes only if every price row's
        // name, unit and "price Kč" were written.
        Assert.True(Node("const texts = [], el = new Proxy({}, { get: () => () => el, set: (_, key, text) => texts.push(text) }); document = el;" + page +
            "console.log(PRICES.every(w => [w.name, w.unit, w.price + ' Kč'].every(t => texts.includes(t))))").GetBoolean());
    }

    [Fact]
    public void Manifest()
    {
        var manifest = JsonDocument.Parse(File.ReadAllText(Site + "manifest.webmanifest")).RootElement;
        Assert.Equal("/", manifest.GetProperty("start_url").GetString());
        Assert.True(File.Exists(Site + manifest.GetProperty("icons")[0].GetProperty("src")));
        // Both pages must link the manifest, whose start URL and first icon were checked above.
        Assert.All(new[] { "index.html", "cenik.html" }, page => Assert.Contains("<link rel=\"manifest\" href=\"manifest.webmanifest\">", File.ReadAllText(Site + page)));
    }
}
