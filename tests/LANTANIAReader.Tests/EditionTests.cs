/*
 * Checks ReaderClient and EditionRenderer against the edition stored in edition.json, served by an
 * in-memory Server at a given path. Published edits the JSON, hashes the new bytes and sets that
 * hash as the article's revision, so each edited edition passes the digest check and reaches the
 * parser. The tests then show which editions are used as given, rebuilt from blocks, or refused.
 * Further tests cover attachment downloads, the HTML page built for the pane, and share links.
 */
using System.Text;
using System.Text.Json.Nodes;
using LANTANIA.Reader.Core;

namespace LANTANIA.Reader.Tests;

public class EditionTests
{
    private static readonly Library Library = new("library.db");
    private static readonly byte[] Edition = File.ReadAllBytes("edition.json");
    private static Article HelloWorld => Library.Read(Library.Find("en:/blog/hello-world")!);

    private static ReaderClient Publisher(string path, byte[] bytes) => new(new HttpClient(new Server(new() { [path] = bytes })));

    /// <summary>
    /// Publishes a changed edition under its own revision and fetches it for the article.
    /// </summary>
    private static Task<PublishedArticle> Published(Action<JsonNode> change)
    {
        var json = JsonNode.Parse(Edition)!;
        change(json);
        // Serialising again changes the bytes, so the revision must be the hash of these bytes and
        // not of edition.json.
        var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
        var article = HelloWorld;
        var revision = Wire.Hash(bytes);
        // The record copy keeps every other detail of the library article, so only the revision
        // differs.
        return Publisher("/reader/v1/editions/" + revision, bytes).Edition(article with { Details = article.Details! with { Revision = revision } });
    }

    [Fact]
    public async Task FetchesTheEditionThatTheDetailsName()
    {
        var article = HelloWorld;
        var published = await Publisher("/reader/v1/editions/" + article.Details!.Revision, Edition).Edition(article);
        Assert.Contains("<p>A first edition, <strong>rich</strong></p>", published.Article.Body);
        // Image sources point at the reader.wy.local assets host under a digest instead of the
        // remote URL, and figures link to their viewer page.
        Assert.Contains("<figure id=\"figure-dot\"><a href=\"https://publisher.example/en/blog/hello-world/figure-dot\"><img src=\"https://reader.wy.local/assets/5d41402abc4b2a76b9719d911017c592ae0e6d4b4a4fbe4bd5f5c1c6c18f8e9b\"", published.Article.Body);
        Assert.Equal(["intro", "details"], published.Article.Headings.Select(h => h.Id));
        Assert.Equal("https://publisher.example/reader/v1/images/dot.jpg", published.Images.Single().Value.Url);
    }

    [Fact]
    public async Task UsesTheBlocksWhenTheRichTextLeavesOutAFigureOrSection()
    {
        // Removing the third rich-text node, or the anchor of the fourth, leaves the rich text
        // incomplete; either way the body is built from the blocks, so the strong markup is gone.
        foreach (var change in new Action<JsonNode>[] { json => json["richText"]!["nodes"]!.AsArray().RemoveAt(2), json => json["richText"]!["nodes"]![3]!.AsObject().Remove("anchor") })
        {
            var published = await Published(change);
            Assert.DoesNotContain("<strong>", published.Article.Body);
            Assert.Contains("<h2 id=\"intro\">Introduction</h2><p>A first edition, from the blocks.</p><figure id=\"figure-dot\">", published.Article.Body);
            Assert.Single(published.Images);
        }
    }

    [Fact]
    public async Task RefusesAnEditionThatIsNotTheArticles()
    {
        // Each edit keeps the digest valid, so these refusals come from the content: another id,
        // another article URL, a version that differs from the library's, and a figure viewer on
        // another host.
        await Assert.ThrowsAsync<InvalidDataException>(() => Published(json => json["id"] = "blog:other"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Published(json => json["url"] = "https://publisher.example/en/blog/other"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Published(json => json["publication"]!["version"] = "1.3"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Published(json => json["publication"]!["figures"]![0]!["viewerUrl"] = "https://elsewhere.example/figure"));
        // Bytes served under the revision that are not the edition it names.
        var article = HelloWorld;
        await Assert.ThrowsAsync<InvalidDataException>(() => Publisher("/reader/v1/editions/" + article.Details!.Revision, [.. Edition, (byte)' ']).Edition(article));
    }

    [Fact]
    public async Task DownloadChecksSizeAndDigest()
    {
        var attachment = HelloWorld.Details!.Attachments.Single().Resource;
        // The served bytes match the library's record of the attachment, so each variant below
        // fails on a single changed field.
        var client = Publisher("/reader/v1/attachments/hello-world.pdf", "foo"u8.ToArray());
        Assert.Equal("foo"u8.ToArray(), await client.Download(attachment));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.Download(attachment with { Bytes = 4 }));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.Download(attachment with { Sha256 = Wire.Hash([1]) }));
        // The same path on another port does not pass Wire.Official.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.Download(attachment with { Url = "https://publisher.example:8443/reader/v1/attachments/hello-world.pdf" }));
    }

    [Fact]
    public void DocumentEscapesTextAndServesImagesLocally()
    {
        var article = HelloWorld;
        // The title is given markup to show that it is escaped in the heading.
        var page = EditionRenderer.Document(article with { Entry = article.Entry with { Title = "<b>Hi</b>" } }, ".deck{}", "dark");
        Assert.Contains("<html lang=\"en\" data-theme=\"dark\">", page);
        Assert.Contains("<style>.deck{}", page);
        Assert.Contains("<h1>&lt;b&gt;Hi&lt;/b&gt;</h1>", page);
        Assert.Contains("<time>2026-03-02 · 1.2</time>", page);
        Assert.Contains("<img src=\"https://reader.wy.local/assets/ea2c888381c06e363fad24c7c1d6c5e3a9222683e55cae414927824319c0adee\"", page);
        Assert.DoesNotContain("ytf://", page);
        // A theme that would break out of the attribute becomes an empty value instead.
        Assert.Contains("data-theme=\"\"", EditionRenderer.Document(article, "", "\"><script>"));
    }

    [Fact]
    public void ShareUrlKeepsOnlyAPublicAnchor()
    {
        var article = HelloWorld;
        Assert.Equal("https://publisher.example/en/blog/hello-world#intro", EditionRenderer.ShareUrl(article, "intro"));
        // Only intro is kept; details and an unknown anchor both give the bare article URL.
        Assert.Equal("https://publisher.example/en/blog/hello-world", EditionRenderer.ShareUrl(article, "details"));
        Assert.Equal("https://publisher.example/en/blog/hello-world", EditionRenderer.ShareUrl(article, "missing"));
        // An entry URL that is not https is refused outright.
        Assert.Throws<InvalidDataException>(() => EditionRenderer.ShareUrl(article with { Entry = article.Entry with { Url = "http://publisher.example/en/blog/hello-world" } }, "intro"));
    }
}
