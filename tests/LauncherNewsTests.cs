/*
 * Tests LauncherNews.ReadOfficialAsync against the news file the loopback site serves at Path.
 * Items come newest first with their links resolved against LauncherNews.Site, items that break a
 * rule are dropped one by one, and a whole file with an unknown schema or over the size limit
 * yields null.
 */
namespace SyraTra.Launcher.Tests;

public class LauncherNewsTests
{
    private const string Path = "/novidades/launcher.json";

    /// <summary>
    /// The $$ raw string keeps single braces literal, so only the {{ }} parts are interpolated into
    /// one item's JSON.
    /// </summary>
    private static string Item(string category, string date, string title, string path) =>
        $$"""{"category":"{{category}}","date":"{{date}}","title":"{{title}}","summary":"Resumo.","path":"{{path}}"}""";

    [Fact]
    public async Task OfficialNewsComeNewestFirst()
    {
        TestSite.Reset();
        TestSite.Put(Path, $$"""{"schema":1,"items":[{{Item("news", "2026-11-01", "Antiga", "/a/")}},{{Item("update", "2026-12-01", "Nova", "/b/")}}]}""");

        IReadOnlyList<NewsItem> news = (await LauncherNews.ReadOfficialAsync(CancellationToken.None))!;

        // Sorted by date descending: 2026-12-01 comes before 2026-11-01 although the file lists it
        // second.
        Assert.Equal(["Nova", "Antiga"], news.Select(item => item.Title));
        // The relative path "/b/" becomes an absolute link on the site.
        Assert.Equal(new Uri(LauncherNews.Site, "/b/"), news[0].Link);
    }

    [Fact]
    public async Task ItemsAndListsOutsideTheRulesAreRefused()
    {
        TestSite.Reset();
        // Only "Fica" must survive; the others have a protocol-relative path leading off the site,
        // a date not in yyyy-MM-dd form, a 71-character title, and an unknown category.
        TestSite.Put(Path, $$"""
            {"schema":1,"items":[{{Item("news", "2026-12-01", "Fica", "/fica/")}},
            {{Item("news", "2026-12-01", "Fora do site", "//outro.example/")}},
            {{Item("news", "1 dez 2026", "Data errada", "/data/")}},
            {{Item("news", "2026-12-01", new string('a', 71), "/longo/")}},
            {{Item("promo", "2026-12-01", "Outra categoria", "/promo/")}}]}
            """);
        Assert.Equal(["Fica"], (await LauncherNews.ReadOfficialAsync(CancellationToken.None))!.Select(item => item.Title));

        // Null keeps the bundled news in the window.
        TestSite.Put(Path, $$"""{"schema":2,"items":[{{Item("news", "2026-12-01", "Fica", "/fica/")}}]}""");
        Assert.Null(await LauncherNews.ReadOfficialAsync(CancellationToken.None));
        // 64 KiB of trailing spaces push an otherwise valid file over the size limit.
        TestSite.Put(Path, $$"""{"schema":1,"items":[{{Item("news", "2026-12-01", "Fica", "/fica/")}}]}""" + new string(' ', 64 * 1024));
        Assert.Null(await LauncherNews.ReadOfficialAsync(CancellationToken.None));
    }
}
