using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
namespace SyraTra.Launcher;

// Shared by the launcher and game updaters. A manifest is untrusted data like the news, and an
// artifact is kept only with the exact size and SHA-256 that its manifest published.
internal static class UpdateDownload
{
    private const int MaxManifestBytes = 64 * 1024;

    internal static HttpClient CreateClient() =>
        new(new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = LauncherNews.Site,
            // Long enough for the game package on a slow line; the caller's token ends it early.
            Timeout = TimeSpan.FromHours(2)
        };

    internal static async Task<JsonDocument> ReadManifestAsync(
        HttpClient http, string path, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path)
        {
            Headers = { CacheControl = new CacheControlHeaderValue { NoCache = true } }
        };
        using HttpResponseMessage response = await http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        using Stream stream = await response.Content.ReadAsStreamAsync(cancellation);
        // One byte over the limit proves an oversized manifest without reading the rest.
        var bytes = new byte[MaxManifestBytes + 1];
        int count = await stream.ReadAtLeastAsync(bytes, bytes.Length, false, cancellation);
        if (count > MaxManifestBytes)
            throw new InvalidDataException("O manifesto de atualização é grande demais.");
        return JsonDocument.Parse(bytes.AsMemory(0, count));
    }

    internal static UpdateArtifact ReadArtifact(JsonElement root, string path, long maximumSize)
    {
        long size = root.GetProperty("size").GetInt64();
        string? sha256 = root.GetProperty("sha256").GetString();
        if (size < 1 || size > maximumSize || sha256 is not { Length: 64 })
            throw new InvalidDataException("O manifesto de atualização é inválido.");
        return new UpdateArtifact(path, size, Convert.FromHexString(sha256));
    }

    internal static async Task SaveAsync(
        HttpClient http, UpdateArtifact artifact, string file, string message,
        IProgress<UpdateProgress> progress, CancellationToken cancellation)
    {
        try
        {
            using HttpResponseMessage response = await http.GetAsync(
                artifact.Path, HttpCompletionOption.ResponseHeadersRead, cancellation);
            response.EnsureSuccessStatusCode();
            using Stream source = await response.Content.ReadAsStreamAsync(cancellation);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using (var target = new FileStream(file, FileMode.Create, FileAccess.Write))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellation)) > 0)
                {
                    total += read;
                    // A body longer than published is refused before it fills the disk.
                    if (total > artifact.Size)
                        throw new InvalidDataException("O download é maior que o publicado.");
                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer, 0, read, cancellation);
                    progress.Report(new UpdateProgress(message, (int)(total * 100 / artifact.Size)));
                }
                if (total != artifact.Size ||
                    !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), artifact.Sha256))
                {
                    throw new InvalidDataException("O download não passou pela verificação.");
                }
            }
        }
        catch
        {
            // A partial or unverified file must never be taken for the artifact.
            File.Delete(file);
            throw;
        }
    }
}
