/*
 * Checks that ReadingState comes back unchanged after a save and load, that Load replaces damaged
 * or out-of-range content with defaults, and that the recent list keeps the newest 300 keys
 * without duplicates.
 */
using LANTANIA.Reader.Core;

namespace LANTANIA.Reader.Tests;

public class ReadingStateTests
{
    private readonly string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "state.json");

    [Fact]
    public void SavesAndLoadsTheReadingState()
    {
        var state = ReadingState.Load(path, "en");
        Assert.Equal("en", state.Language);
        state.Theme = "dark";
        state.Zoom = 1.2;
        state.OnlineEditions = false;
        state.Saved.Add("en:/blog/hello-world");
        state.Positions["en:/blog/hello-world"] = new ReadingPosition("intro", 12.5, 0.4);
        state.AddRecent("en:/blog/hello-world");
        state.AddRecent("en:/journal/spring-notes");
        state.AddRecent("en:/blog/hello-world");
        Assert.Equal(["en:/blog/hello-world", "en:/journal/spring-notes"], state.Recent);
        state.Save(path);

        // Loading with another system language keeps the saved "en", because it is a known locale.
        var loaded = ReadingState.Load(path, "zh");
        Assert.Equal(("en", "dark", 1.2, false), (loaded.Language, loaded.Theme, loaded.Zoom, loaded.OnlineEditions));
        Assert.Equal(state.Saved, loaded.Saved);
        Assert.Equal(state.Recent, loaded.Recent);
        Assert.Equal(state.Positions, loaded.Positions);
    }

    [Fact]
    public void LoadFallsBackFromDamagedOrOutOfRangeValues()
    {
        File.WriteAllText(path, "{\"language\":");
        // Truncated JSON gives defaults, with the system language that was passed in.
        Assert.Equal(("ko", 1.0), (ReadingState.Load(path, "ko").Language, ReadingState.Load(path, "ko").Zoom));

        File.WriteAllText(path, """{"language":"xx","zoom":3,"saved":null,"recent":null,"positions":null}""");
        var state = ReadingState.Load(path, "ja");
        // The unknown language gives way to the system one, zoom 3 is clamped to 1.65, and the
        // null lists come back empty.
        Assert.Equal(("ja", 1.65), (state.Language, state.Zoom));
        Assert.Empty(state.Saved);
        Assert.Empty(state.Recent);
        Assert.Empty(state.Positions);
        File.WriteAllText(path, """{"zoom":0.1}""");
        Assert.Equal(0.75, ReadingState.Load(path, "zh").Zoom);
    }

    [Fact]
    public void RecentKeepsTheNewest300()
    {
        var state = new ReadingState();
        for (var i = 0; i < 302; i++) state.AddRecent("en:/blog/" + i);
        Assert.Equal(300, state.Recent.Count);
        // Keys 0 to 301 are added in turn, newest at the front, so the two oldest, 0 and 1, have
        // fallen off.
        Assert.Equal(("en:/blog/301", "en:/blog/2"), (state.Recent[0], state.Recent[^1]));
    }
}
