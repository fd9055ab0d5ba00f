/*
 * Turns a fetched, wire-encoded article edition into an HTML reader page. Parse decodes the bytes,
 * rejects an edition whose identity, version or section and figure metadata disagree with the
 * requested entry, and passes the checked edition to a Renderer. The Renderer first tries the
 * rich-text node tree and falls back to flat blocks, collecting each image it references keyed by
 * SHA-256 hash. Document later wraps an Article's body in a full HTML page, and ShareUrl builds a
 * public link, optionally to one heading.
 */
using System.Text;

namespace LANTANIA.Reader.Core;

public static class EditionRenderer
{
    public static PublishedArticle Parse(Entry entry, byte[] bytes, string revision, string version)
    {
        Edition body = Wire.Decode<Edition>(bytes);
        // Any mismatch with the entry, a publication version other than the requested one, a
        // revision that fails Wire.IsDigest or an edition with no blocks stops parsing here,
        // before anything is rendered.
        if (body.SchemaVersion != 1 || body.Id != ReaderClient.ContentId(entry) ||
            body.Locale != entry.Locale || body.ReadingLocale != entry.Locale ||
            body.Url != entry.Url || body.Publication?.Version != version ||
            !Wire.IsDigest(revision) || body.Blocks.Length == 0)
            throw new InvalidDataException("The published edition does not match the requested article.");

        Section[] sections = body.Publication.Sections;
        var figures = body.Publication.Figures;
        // Block ids must be unique, because ToDictionary throws on a repeated key; the map lets
        // each section and figure be checked against the kind of block it points at.
        var blocks = body.Blocks.ToDictionary(b => b.Id, b => b.Kind);
        // Section and figure ids share one namespace: the distinct count over both lists must
        // equal their combined length, so one id used twice, even once as a section and once as a
        // figure, fails. Sections need levels 2 to 6 and a heading block; figures need an image
        // block, a JPEG preview that passes ValidImage and a viewer URL accepted by Wire.Official.
        if (sections.Select(s => s.Id).Concat(figures.Select(f => f.Id)).Distinct().Count() != sections.Length + figures.Length ||
            sections.Any(s => !Wire.IsAnchor(s.Id) || s.Level < 2 || s.Level > 6 ||
                blocks.GetValueOrDefault(s.BlockId) != "heading") ||
            figures.Any(f => !Wire.IsAnchor(f.Id) || blocks.GetValueOrDefault(f.BlockId) != "image" ||
                f.Preview.MimeType != "image/jpeg" || !ValidImage(f.Preview) ||
                !Wire.Official(f.ViewerUrl, out _)))
            throw new InvalidDataException("Published section or figure metadata is invalid.");

        var renderer = new Renderer(sections, figures);
        string content = renderer.Content(body);
        // Every section becomes a heading marked public, which is what lets ShareUrl accept its id
        // as a fragment.
        Heading[] headings = sections.Select(s => new Heading(s.Id, s.Title, s.Level, true)).ToArray();
        var details = new ArticleDetails(body.Id, version, revision, body.Url, figures,
            body.Publication.Attachments ?? []);
        return new PublishedArticle(new Article(entry, content, headings, details), renderer.Images);
    }

    public static string ShareUrl(Article article, string anchor)
    {
        if (!Wire.Official(article.Entry.Url, out Uri url)) throw new InvalidDataException("Invalid public reading URL.");
        // The fragment is set only when the anchor passes Wire.IsAnchor and names a public
        // heading; any other anchor yields the bare reading URL.
        return Wire.IsAnchor(anchor) && article.Headings.Any(h => h.Public && h.Id == anchor) ?
            new UriBuilder(url) { Fragment = anchor }.Uri.AbsoluteUri : url.AbsoluteUri;
    }

    public static string Document(Article article, string style, string theme)
    {
        Entry entry = article.Entry;
        // Only "light" or "dark" reach the data-theme attribute; any other value leaves it empty.
        string attr = theme is "light" or "dark" ? theme : "";
        string body = article.Body.Replace("ytf://asset/", Wire.ViewOrigin + "/assets/", StringComparison.Ordinal);
        string version = article.Details?.Version is { } value ? " · " + Wire.Escape(value) : "";
        return $$"""
            <!doctype html><html lang="{{Wire.Escape(entry.Locale)}}" data-theme="{{attr}}">
            <head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
            <style>{{style}}
            body{font-family:"Segoe UI","Microsoft YaHei UI","Yu Gothic UI","Malgun Gothic",sans-serif}
            .prose img{display:block;max-width:100%;height:auto}.prose pre{white-space:pre-wrap}
            a:focus-visible{outline:2px solid var(--accent);outline-offset:4px}
            </style></head><body><main>
            <header class="masthead"><div class="eyebrow">{{Wire.Escape(entry.Category)}} <time>{{Wire.Escape(entry.Date)}}{{version}}</time></div>
            <h1>{{Wire.Escape(entry.Title)}}</h1><p class="deck">{{Wire.Escape(entry.Summary)}}</p></header>
            <article class="prose">{{body}}</article></main></body></html>
            """;
    }

    /// <summary>
    /// Size must be 1 to 33,554,432 bytes (32 MiB); zero or negative sizes fail, as do a hash
    /// failing Wire.IsDigest or a URL failing Wire.Official.
    /// </summary>
    private static bool ValidImage(Resource r) => r.Bytes is > 0 and <= 33_554_432 &&
        Wire.IsDigest(r.Sha256) && Wire.Official(r.Url, out _);

    /// <summary>
    /// One instance renders one edition; its state is filled as a side effect of Content, so Images
    /// is read only after Content returns.
    /// </summary>
    private sealed class Renderer(Section[] sections, Diagram[] figures)
    {
        /// <summary>
        /// Ids of figures already emitted, so a figure is matched to at most one rich-text node and
        /// completeness can be checked afterwards.
        /// </summary>
        private readonly HashSet<string> used = [];
        public Dictionary<string, Resource> Images { get; } = [];

        private static string IdAttribute(string? value) => $" id=\"{Wire.Escape(value)}\"";
        private static string Tag(string tag, string text, string attrs = "") => $"<{tag}{attrs}>{text}</{tag}>";
        /// <summary>
        /// An href is written only for URLs accepted by Wire.WebLink or for in-page anchors such as
        /// "#intro" whose unescaped name passes Wire.IsAnchor; otherwise the text is returned
        /// without a link.
        /// </summary>
        private static string Link(string? url, string text) =>
            Wire.WebLink(url, out _) || (url?.StartsWith('#') == true && Wire.IsAnchor(Uri.UnescapeDataString(url[1..]))) ?
            Tag("a", text, $" href=\"{Wire.Escape(url)}\"") : text;
        private string Image(Resource image, string alt)
        {
            // Keyed by hash, so an image used twice is registered once and the later entry wins.
            Images[image.Sha256] = image;
            return $"<img src=\"{Wire.ViewOrigin}/assets/{image.Sha256}\" alt=\"{Wire.Escape(alt)}\">";
        }
        private string Figure(Diagram figure)
        {
            used.Add(figure.Id);
            return Tag("figure", Link(figure.ViewerUrl, Image(figure.Preview, figure.Alt)) +
                Tag("figcaption", Wire.Escape(figure.Caption)), IdAttribute(figure.Id));
        }

        public string Content(Edition body)
        {
            if (body.RichText is { SchemaVersion: 1, Nodes: { Length: > 0 } nodes })
            {
                string rich = string.Concat(nodes.Select(Render));
                // The rich output is kept only if every figure was emitted (ids are distinct, so
                // the set count equals the figure count) and every section id appears as an id
                // attribute; otherwise images and used ids gathered by the failed pass are cleared
                // before the block fallback runs.
                if (used.Count == figures.Length && sections.All(s => rich.Contains(IdAttribute(s.Id), StringComparison.Ordinal)))
                    return rich;
                Images.Clear(); used.Clear();
            }
            var sectionsByBlock = sections.ToDictionary(s => s.BlockId);
            var figsByBlock = figures.ToDictionary(f => f.BlockId);
            var output = new StringBuilder();
            foreach (Block b in body.Blocks)
            {
                // A block claimed by a figure takes priority over a section on the same block, and
                // unclaimed blocks render by their own kind.
                if (figsByBlock.TryGetValue(b.Id, out Diagram figure))
                    output.Append(Figure(figure));
                else if (sectionsByBlock.TryGetValue(b.Id, out Section section))
                {
                    output.Append(Tag("h" + section.Level, Wire.Escape(section.Title), IdAttribute(section.Id)));
                }
                else
                {
                    string text = Wire.Escape(b.Text);
                    output.Append(b.Kind switch
                    {
                        "quote" => Tag("blockquote", text),
                        "image" => Tag("p", Link(b.Url, text)),
                        "table" => Tag("div", Tag("table",
                            string.Concat(b.Text.Split('\n').Select((row, i) => Tag("tr",
                                string.Concat(row.Split('\t').Select(cell => Tag(i == 0 ? "th" : "td", Wire.Escape(cell)))))))), " class=\"table-scroll\""),
                        "code" => Tag("pre", Tag("code", text)),
                        "link" => Tag("p", Link(b.Url, text)),
                        "heading" => Tag("h3", text),
                        "bullet" => Tag("ul", Tag("li", text)),
                        _ => Tag("p", text)
                    });
                }
            }
            return output.ToString();
        }

        /// <summary>
        /// The figure match uses a list pattern, so it succeeds only when exactly one unused figure
        /// has that original URL; zero or several matches fall through to the generic figure case
        /// below.
        /// </summary>
        private string Render(Node node)
        {
            // Associate only an otherwise unused figure with exactly matching media.
            if (node.Type == "figure" &&
                node.Children?.FirstOrDefault(n => n.Type == "image")?.Url is { } mediaUrl &&
                figures.Where(f => f.Original.Url == mediaUrl && !used.Contains(f.Id)).ToArray() is [{ } figure])
                return Figure(figure);
            // Only the first non-null child array is rendered, checked in the order Children,
            // Items, Rows, Cells.
            string kids = string.Concat((node.Children ?? node.Items ?? node.Rows ?? node.Cells ?? []).Select(Render));
            string anchor = Wire.IsAnchor(node.Anchor) ? IdAttribute(node.Anchor) : "";
            // A missing level becomes h2 and out-of-range levels are clamped, so level 1 renders
            // as h2 and level 9 as h6.
            string heading = "h" + Math.Clamp(node.Level ?? 2, 2, 6);
            return node.Type switch
            {
                "text" => Wire.Escape(node.Text),
                "paragraph" => Tag("p", kids),
                "heading" => Tag(heading, kids, anchor),
                "strong" or "sub" or "sup" => Tag(node.Type, kids),
                "emphasis" => Tag("em", kids),
                "strike" => Tag("del", kids),
                "code" => Tag("pre", Tag("code", Wire.Escape(node.Text))),
                "inlineCode" => Tag("code", Wire.Escape(node.Text)),
                "link" => Link(node.Url, kids),
                "image" => RenderImage(node),
                "media" => Link(node.Url, Wire.Escape(node.Title ?? node.Alt ?? node.Url)),
                "list" => node.Ordered == true ? Tag("ol", kids, Number("start", node.Start, 1_000_000)) : Tag("ul", kids),
                "listItem" => Tag("li", kids, Number("value", node.Value, 1_000_000)),
                "table" => Tag("div", Tag("table", kids), " class=\"table-scroll\""),
                "tableRow" => Tag("tr", kids),
                "tableCell" => Tag(node.Header == true ? "th" : "td", kids, Number("rowspan", node.RowSpan, 65534) + Number("colspan", node.ColSpan, 1000)),
                "quote" => Tag("blockquote", kids),
                "figure" => Tag("figure", kids + Tag("figcaption", string.Concat((node.Caption ?? []).Select(Render))), ""),
                "rule" => "<hr>",
                "break" => "<br>",
                "anchor" or "span" => Tag("span", kids, anchor),
                _ => kids
            };
        }

        private string RenderImage(Node node)
        {
            ImageInfo? info = node.Asset;
            // Only JPEG, PNG or WebP assets with a URL and a valid size, hash and URL are
            // embedded; anything else degrades to a link labelled with the alt text.
            if (info is { MimeType: "image/jpeg" or "image/png" or "image/webp" } &&
                node.Url is { } url)
            {
                var resource = new Resource(url, info.Sha256, info.Bytes, info.MimeType, null, null);
                if (ValidImage(resource)) return Image(resource, node.Alt);
            }
            return Link(node.Url, Wire.Escape(node.Alt));
        }

        /// <summary>
        /// A null value omits the attribute; others are clamped, so a list start of 0 becomes
        /// start="1" and a colspan of 5000 becomes colspan="1000".
        /// </summary>
        private static string Number(string name, int? value, int max) =>
            value is not { } number ? "" : $" {name}=\"{Math.Clamp(number, 1, max)}\"";
    }

    private sealed record Edition(int SchemaVersion, string Id, string Locale, string ReadingLocale, string Url, Block[] Blocks, Publication? Publication, RichText? RichText);
    private sealed record Publication(string Version, Section[] Sections, Diagram[] Figures, Attachment[] Attachments);
    private sealed record Section(string Id, int Level, string Title, int BlockId);
    private sealed record Block(int Id, string Kind, string Text, string? Url);
    private sealed record RichText(int SchemaVersion, Node[] Nodes);
    private sealed record ImageInfo(string Sha256, int Bytes, string MimeType);
    /// <summary>
    /// Child content may arrive under Children, Items, Rows or Cells; Caption is rendered
    /// separately for figures and Asset supplies the image metadata RenderImage checks.
    /// </summary>
    private sealed record Node(
        string Type, string? Text, string? Anchor, int? Level, string? Url, string? Alt, string? Title,
        bool? Ordered, bool? Header, int? RowSpan, int? ColSpan, int? Start, int? Value,
        Node[]? Children, Node[]? Items, Node[]? Rows, Node[]? Cells, Node[]? Caption, ImageInfo? Asset);
}
