/*
 * Holds the MIME type and raw bytes of a stored asset.
 */
namespace LANTANIA.Reader.Core;

public sealed record Asset(string Mime, byte[] Bytes);
