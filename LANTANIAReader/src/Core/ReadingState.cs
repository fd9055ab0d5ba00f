/*
 * Holds the reader's settings, the saved and recent article keys, and a reading position per
 * article key, kept as JSON in one file. Load repairs what it reads: an unknown language becomes
 * the system one, zoom is clamped to 0.75–1.65, and null lists become empty. A missing file, or
 * one whose read or decode throws an I/O, JSON or access error, gives defaults with the system
 * language.
 */
using System.Text.Json;

namespace LANTANIA.Reader.Core;

public sealed record ReadingPosition(string Anchor, double Offset, double Fraction);

public sealed class ReadingState
{
    public string Language { get; set; } = "zh";
    public string Theme { get; set; } = "system";
    public double Zoom { get; set; } = 1.0;
    public bool OnlineEditions { get; set; } = true;
    public List<string> Saved { get; set; } = [];
    public List<string> Recent { get; set; } = [];
    public Dictionary<string, ReadingPosition> Positions { get; set; } = [];
    public static ReadingState Load(string path, string systemLanguage)
    {
        if (!File.Exists(path)) return new ReadingState { Language = systemLanguage };
        try
        {
            var state = Wire.Decode<ReadingState>(File.ReadAllBytes(path));
            if (!Library.Locales.Contains(state.Language)) state.Language = systemLanguage;
            state.Zoom = Math.Clamp(state.Zoom, 0.75, 1.65);
            state.Saved ??= [];
            state.Recent ??= [];
            state.Positions ??= [];
            return state;
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { return new ReadingState { Language = systemLanguage }; }
    }
    /// <summary>
    /// Moves the key to the front and drops any earlier copy, so no key appears twice; once the
    /// list passes 300, the entry at index 300, the oldest, is removed.
    /// </summary>
    public void AddRecent(string key) { Recent.Remove(key); Recent.Insert(0, key); if (Recent.Count > 300) Recent.RemoveAt(300); }
    public void Save(string path) => Wire.WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(this, Wire.Json));
}
