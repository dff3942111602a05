namespace SyraTra.Launcher;

/// <param name="Category">Category: "news" or "update".</param>
/// <param name="Date">Official publication date.</param>
/// <param name="Title">Post title.</param>
/// <param name="Summary">Official announcement excerpt.</param>
/// <param name="Link">Official website post.</param>
internal sealed record NewsItem(string Category, DateOnly Date, string Title, string Summary, Uri Link);
