using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
namespace SyraTra.Launcher;

// Keeps the game in the per-user folder at the version the official site publishes. The new
// version is unpacked beside the old one and swapped in only once it is complete, and the version
// file is written last, so a failed update leaves the installed game as it was.
internal sealed class ClientUpdater(string root) : IDisposable
{
    private const string Channel = "/updates/client/windows-x64";
    private const string GameFile = "SyraTra.exe";
    private const long MaximumSize = 16L * 1024 * 1024 * 1024;
    private readonly HttpClient http = UpdateDownload.CreateClient();

    private string Folder => Path.Combine(root, "Client");
    private string VersionFile => Path.Combine(root, "client-version.txt");

    internal bool IsReady { get; private set; }

    internal async Task<string> UpdateAsync(
        IProgress<UpdateProgress> progress, CancellationToken cancellation)
    {
        IsReady = false;
        string package = Path.Combine(root, "client-download.zip");
        string stage = Path.Combine(root, "Client.new");
        try
        {
            using JsonDocument manifest = await UpdateDownload.ReadManifestAsync(
                http, $"{Channel}/manifest.json", cancellation);
            JsonElement json = manifest.RootElement;
            if (json.GetProperty("schema").GetInt32() != 1 ||
                json.GetProperty("channel").GetString() != "client-windows-x64")
            {
                return "O site oficial publicou uma versão do jogo que este launcher não reconhece.";
            }
            string version = json.GetProperty("version").GetString()!;
            if (File.Exists(Path.Combine(Folder, GameFile)) &&
                File.Exists(VersionFile) && File.ReadAllText(VersionFile) == version)
            {
                IsReady = true;
                return $"SyraTra {version} está atualizado.";
            }
            UpdateArtifact artifact = UpdateDownload.ReadArtifact(
                json, $"{Channel}/SyraTra-{version}.zip", MaximumSize);
            await UpdateDownload.SaveAsync(
                http, artifact, package, "Baixando o jogo…", progress, cancellation);
            progress.Report(new UpdateProgress("Instalando o jogo…", 100));
            if (Directory.Exists(stage))
                Directory.Delete(stage, true);
            ZipFile.ExtractToDirectory(package, stage);
            if (!File.Exists(Path.Combine(stage, GameFile)))
                throw new InvalidDataException("O pacote do jogo não tem SyraTra.exe.");
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
            Directory.Move(stage, Folder);
            File.WriteAllText(VersionFile, version);
            IsReady = true;
            return $"SyraTra {version} foi instalado.";
        }
        catch (Exception error) when (
            error is JsonException or KeyNotFoundException or FormatException or InvalidDataException)
        {
            // The form's handler is async void and catches only its own list, so a bad manifest or
            // package reaches it as one of those types instead of crashing the window.
            throw new InvalidOperationException(error.Message, error);
        }
        finally
        {
            File.Delete(package);
            if (Directory.Exists(stage))
                Directory.Delete(stage, true);
        }
    }

    internal void Play()
    {
        string folder = Folder;
        using Process? _ = Process.Start(new ProcessStartInfo(Path.Combine(folder, GameFile))
        {
            WorkingDirectory = folder,
            // .NET Framework defaults to the shell; the game is started directly, as on .NET.
            UseShellExecute = false
        });
    }

    public void Dispose() => http.Dispose();
}
