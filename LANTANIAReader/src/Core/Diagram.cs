/*
 * Describes one figure: caption, alt text, block position, viewer link, original and preview
 * resources.
 */
namespace LANTANIA.Reader.Core;

public sealed record Diagram(
    string Id,
    string Caption,
    string Alt,
    int BlockId,
    string ViewerUrl,
    Resource Original,
    Resource Preview,
    string CachedPreview);
