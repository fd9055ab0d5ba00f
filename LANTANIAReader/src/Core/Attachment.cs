/*
 * Describes an attachment file; Resource exposes its URL, hash, size and type, leaving the two
 * final fields null.
 */
namespace LANTANIA.Reader.Core;

public sealed record Attachment(string Id, string Kind, string Locale, string Version, string Url, string Sha256, int Bytes, string MimeType, Permission Permissions) {
    public Resource Resource => new(Url, Sha256, Bytes, MimeType, null, null);
}
