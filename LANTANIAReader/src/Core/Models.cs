/*
 * Immutable records for locale-specific entries, articles with their heading outlines and details,
 * image resources, and published articles whose images are looked up by string key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANTANIA.Reader.Core;

public sealed record Entry(
    string Locale,
    string Id,
    string Section,
    string Title,
    string Summary,
    string Category,
    string Date,
    string Url,
    string Parent)
{
    /// <summary>
    /// Prefixing the locale keeps equal ids from different locales apart, e.g. "en:42".
    /// </summary>
    public string Key => $"{Locale}:{Id}";

    /// <summary>
    /// Empty parts are dropped before joining, so Category "News" with an empty Date gives just
    /// "News".
    /// </summary>
    public string Caption => string.Join("  ·  ", new[] { Category, Date }.Where(s => s.Length > 0));
}

public sealed record Heading(string Id, string Title, int Level, bool Public)
{
    /// <summary>
    /// Two spaces of indent per level above 2, capped at eight: level 3 gets two spaces, while
    /// level 1 and level 2 get none.
    /// </summary>
    public override string ToString() => new string(' ', Math.Clamp(Level - 2, 0, 4) * 2) + Title;
}

public sealed record Article(
    Entry Entry,
    string Body,
    IReadOnlyList<Heading> Headings,
    ArticleDetails Details);

public sealed record Resource(
    string Url,
    string Sha256,
    int Bytes,
    string MimeType,
    int? Width,
    int? Height);

public sealed record Permission(bool Download, bool Edit);

public sealed record PublishedArticle(Article Article, IReadOnlyDictionary<string, Resource> Images);
