/*
 * Loads launcher news from a JSON resource embedded in the assembly or from a manifest fetched
 * from Site, and passes both through the same ReadItems checks. ReadOfficialAsync limits time and
 * size and turns each expected network, parsing or shape failure into null, so the caller can fall
 * back to the built-in list. An item that fails a check is dropped without failing the rest.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
namespace SyraTra.Launcher;

// The official manifest is untrusted data; it is accepted only with a fixed
// schema, content length, and same-site HTTPS path.
internal static class LauncherNews
{
    // SYRATRA_SITE points the launcher at another copy of the site, such as the stand-in in stubs/.
    internal static readonly Uri Site = new(
        Environment.GetEnvironmentVariable("SYRATRA_SITE") ?? "https://syratra.com");
    /// <summary>
    /// Redirects are off, so the body always comes from the exact URI built from Site.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(12)
    };
    /// <summary>
    /// 65,536 bytes. The read buffer is one byte larger so that an oversize body can be detected.
    /// </summary>
    private const int MaxBytes = 64 * 1024;

    /// <summary>
    /// Unlike the official path, JSON or shape errors in the embedded resource are not caught here
    /// and reach the caller.
    /// </summary>
    internal static IReadOnlyList<NewsItem> ReadBuiltIn()
    {
        using System.IO.Stream? stream = System.Reflection.Assembly
            .GetExecutingAssembly()
            .GetManifestResourceStream("SyraTra.News.json");
        using var json = JsonDocument.Parse(stream!);
        return ReadItems(json.RootElement);
    }

    internal static async Task<IReadOnlyList<NewsItem>?> ReadOfficialAsync(
        CancellationToken cancellation)
    {
        // The linked source keeps caller cancellation and adds a 12-second limit that also covers
        // reading the body.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Get, new Uri(Site, "/novidades/launcher.json"))
            {
                Headers = { CacheControl = new CacheControlHeaderValue { NoCache = true } }
            };
            using HttpResponseMessage response = await Http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            response.EnsureSuccessStatusCode();
            using Stream stream = await response.Content.ReadAsStreamAsync(deadline.Token);
            var bytes = new byte[MaxBytes + 1];
            // With throwOnEndOfStream false, this reads until the buffer holds 65,537 bytes or the
            // stream ends. A 65,536-byte body is parsed; one more byte gives count 65,537 and
            // null.
            int count = await stream.ReadAtLeastAsync(bytes, bytes.Length, false, deadline.Token);
            if (count > MaxBytes)
                return null;
            using var json = JsonDocument.Parse(bytes.AsMemory(0, count));
            IReadOnlyList<NewsItem> news = ReadItems(json.RootElement);
            // A wrong schema or an all-rejected list is reported as null, the same as a failure.
            return news.Count > 0 ? news : null;
        }
        catch (Exception error) when (error is
                   HttpRequestException or OperationCanceledException or IOException or
                       JsonException or KeyNotFoundException or InvalidOperationException or
                       FormatException)
        {
            Trace.TraceWarning(error.ToString());
            return null;
        }
    }

    /// <summary>
    /// Take(24) limits the entries examined before filtering, so rejected entries still count
    /// toward the 24. A missing required property throws KeyNotFoundException.
    /// </summary>
    private static IReadOnlyList<NewsItem> ReadItems(JsonElement root)
    {
        if (root.GetProperty("schema").GetInt32() != 1)
            return Array.Empty<NewsItem>();
        var result = new List<NewsItem>();
        foreach (JsonElement value in root.GetProperty("items").EnumerateArray().Take(24))
        {
            string kind = value.GetProperty("category").GetString()!;
            string title = value.GetProperty("title").GetString()!;
            string summary = value.GetProperty("summary").GetString()!;
            string path = value.GetProperty("path").GetString()!;
            // The path must start with a slash and resolve to Site's scheme and authority with no
            // user info. For example, "/novidades/a" passes, while "//other.host/a" also starts
            // with a slash but resolves to another authority and is skipped.
            if (kind is not ("news" or "update") || string.IsNullOrWhiteSpace(title) ||
                title.Length > 70 || string.IsNullOrWhiteSpace(summary) || summary.Length > 140 ||
                path is null || !path.StartsWith('/') ||
                !Uri.TryCreate(Site, path, out Uri? target) ||
                target.Scheme != Site.Scheme || target.Authority != Site.Authority ||
                target.UserInfo.Length != 0)
            {
                continue;
            }
            if (DateOnly.TryParseExact(
                    value.GetProperty("date").GetString(), "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateOnly published))
            {
                result.Add(new NewsItem(kind, published, title, summary, target));
            }
        }
        return [.. result.OrderByDescending(item => item.Date)];
    }
}
