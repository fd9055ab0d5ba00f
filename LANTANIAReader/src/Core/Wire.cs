/*
 * Shared helpers for the publisher origin: checks for digests, anchors and links, SHA-256 hashing,
 * HTML escaping, Reader URL building, JSON decoding with web defaults and atomic file writes.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LANTANIA.Reader.Core;

public static partial class Wire
{
    public static readonly Uri Origin = new("https://publisher.example");
    public const string ViewOrigin = "https://reader.wy.local";
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Exactly 64 lowercase hex digits, the shape Hash returns, so any digest from Hash passes
    /// IsDigest.
    /// </summary>
    [GeneratedRegex("^[a-f0-9]{64}$", RegexOptions.CultureInvariant)] private static partial Regex DigestPattern();
    [GeneratedRegex("^[\\p{L}\\p{N}_.:+-]{1,180}$", RegexOptions.CultureInvariant)] private static partial Regex AnchorPattern();
    public static bool IsDigest(string? value) => value is not null && DigestPattern().IsMatch(value);
    public static bool IsAnchor(string? value) => value is not null && AnchorPattern().IsMatch(value);
    public static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    public static string Escape(string? value) => WebUtility.HtmlEncode(value ?? "");
    public static bool WebLink(string? value, out Uri uri) => Uri.TryCreate(value, UriKind.Absolute, out uri!) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) && uri.UserInfo.Length == 0;
    public static bool Official(string? value, out Uri uri) => WebLink(value, out uri) && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.Host == Origin.Host;
    public static Uri ReaderPath(string path)
    {
        // Rejecting dot segments, percent escapes, query, fragment and backslashes keeps the
        // resolved URI inside /reader/v1/, so for example /reader/v1/../x throws.
        if (!path.StartsWith("/reader/v1/", StringComparison.Ordinal) || path.Contains("..") || path.Contains('%') || path.Contains('?') || path.Contains('#') || path.Contains('\\')) throw new InvalidDataException("Invalid Reader path.");
        return new(Origin, path);
    }
    /// <summary>
    /// A JSON literal null deserializes to null and is turned into an error.
    /// </summary>
    public static T Decode<T>(byte[] bytes) => JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException("Empty JSON payload.");
    public static void WriteAtomic(string destination, byte[] bytes)
    {
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The temporary name sits beside the destination and the overwriting move replaces it
        // whole, while finally removes the leftover temporary if the write or the move fails.
        try { File.WriteAllBytes(temporary, bytes); File.Move(temporary, destination, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
