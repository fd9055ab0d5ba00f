namespace LANTANIA.Reader.Core;

/// <summary>
/// Fetches from the publisher; nothing it returns is used before its digest matches the one that
/// named it.
/// </summary>
public sealed class ReaderClient(HttpClient http)
{
    /// <summary>
    /// The section and the last segment of the id, so "blog" with "/blog/hello-world" gives
    /// "blog:hello-world", the id a published edition carries.
    /// </summary>
    public static string ContentId(Entry entry) => entry.Section + ":" + entry.Id[(entry.Id.LastIndexOf('/') + 1)..];

    public async Task<PublishedArticle> Edition(Article article)
    {
        if (article.Details is not { } details) throw new InvalidDataException("The article names no published edition.");
        // The revision is the edition's digest, so the path and the check name the same bytes.
        var bytes = await http.GetByteArrayAsync(Wire.ReaderPath("/reader/v1/editions/" + details.Revision));
        if (Wire.Hash(bytes) != details.Revision) throw new InvalidDataException("The published edition does not match its revision.");
        return EditionRenderer.Parse(article.Entry, bytes, details.Revision, details.Version);
    }

    public async Task<byte[]> Download(Resource resource)
    {
        if (!Wire.Official(resource.Url, out var url)) throw new InvalidDataException("The resource is not on the publisher's host.");
        var bytes = await http.GetByteArrayAsync(url);
        if (bytes.Length != resource.Bytes || Wire.Hash(bytes) != resource.Sha256) throw new InvalidDataException("The download does not match its size or digest.");
        return bytes;
    }
}
