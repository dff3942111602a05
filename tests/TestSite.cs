using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// The tests share one site and one window system, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyraTra.Launcher.Tests;

// The official site on loopback. It starts before any launcher class reads SYRATRA_SITE, so no
// test reaches the real site; each test puts up the files it needs.
internal static class TestSite
{
    internal static readonly Dictionary<string, byte[]> Files = [];
    internal static readonly List<string> Requests = [];
    // A path whose request is never answered, for an update that is still running.
    internal static string? Stalled;

    [ModuleInitializer]
    internal static void Start()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        Environment.SetEnvironmentVariable("SYRATRA_SITE", $"http://127.0.0.1:{port}");
        _ = Task.Run(async () =>
        {
            while (true)
                Serve(await listener.GetContextAsync());
        });
    }

    private static void Serve(HttpListenerContext context)
    {
        string path = context.Request.Url.AbsolutePath;
        byte[]? body;
        lock (Files)
        {
            Requests.Add(path);
            Files.TryGetValue(path, out body);
        }
        if (path == Stalled)
            return;
        context.Response.StatusCode = body is null ? 404 : 200;
        context.Response.OutputStream.Write(body ?? [], 0, body?.Length ?? 0);
        context.Response.Close();
    }

    internal static void Reset()
    {
        lock (Files)
        {
            Files.Clear();
            Requests.Clear();
        }
        Stalled = null;
    }

    internal static void Put(string path, string text) => Put(path, Encoding.UTF8.GetBytes(text));

    internal static void Put(string path, byte[] body)
    {
        lock (Files)
            Files[path] = body;
    }

    internal static bool WasRequested(string path)
    {
        lock (Files)
            return Requests.Contains(path);
    }

    // Puts up an artifact and its channel's manifest; a test may change the published hash.
    internal static void Publish(
        string channel, string file, string version, byte[] artifact, string? sha256 = null)
    {
        string folder = $"/updates/{channel}/windows-x64";
        Put($"{folder}/{file}", artifact);
        Put($"{folder}/manifest.json", JsonSerializer.Serialize(new
        {
            schema = 1, channel = $"{channel}-windows-x64", version, size = artifact.Length,
            sha256 = sha256 ?? BitConverter.ToString(SHA256.Create().ComputeHash(artifact)).Replace("-", "")
        }));
    }

    // The game package as the stand-in site packs it: stubs/Game.cs built by mcs as SyraTra.exe.
    // mcs takes about a second, so all the tests share one package.
    private static readonly Lazy<byte[]> Game = new(BuildGamePackage);

    internal static byte[] GamePackage() => Game.Value;

    private static byte[] BuildGamePackage()
    {
        string stubs = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(stubs, "stubs", "Game.cs")))
            stubs = Path.GetDirectoryName(stubs)!;
        string work = NewFolder();
        string game = Path.Combine(work, "SyraTra.exe");
        using (var mcs = System.Diagnostics.Process.Start(
                   "mcs", $"-out:\"{game}\" \"{Path.Combine(stubs, "stubs", "Game.cs")}\""))
            mcs.WaitForExit();
        using (ZipArchive zip = ZipFile.Open(Path.Combine(work, "game.zip"), ZipArchiveMode.Create))
            zip.CreateEntryFromFile(game, "SyraTra.exe");
        return File.ReadAllBytes(Path.Combine(work, "game.zip"));
    }

    internal static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    // Runs the window's messages until the condition holds.
    internal static void Pump(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(done());
    }
}
