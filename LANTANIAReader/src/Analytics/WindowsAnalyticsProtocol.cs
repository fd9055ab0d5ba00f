/*
 * Checks analytics batches from a Windows client: a batch needs a non-empty id, a client id of two
 * dot-joined positive numbers and one to ten events, and it fails if any event fails. Every event
 * needs session_id between 7*24*3600 below and 300 above now, and engagement_time_msec from 1 to
 * 1800000, plus fields set by its name. The shared Json options use snake_case names and reject
 * unknown properties.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LANTANIA.Reader.Analytics;

public static partial class WindowsAnalyticsProtocol
{
    public const string Path="/api/analytics/windows";
    public const int BodyLimit=8192;
    public const int BatchLimit=10;

    /// <summary>
    /// For example "123.456" matches, but "0123.456" does not because each part must start with a
    /// nonzero digit.
    /// </summary>
    [GeneratedRegex(@"\A[1-9][0-9]{0,9}\.[1-9][0-9]{0,9}\z",RegexOptions.CultureInvariant)]
    private static partial Regex ClientId();
    [GeneratedRegex(@"\A(?:blog|journal):[a-z0-9][a-z0-9-]{0,87}\z",RegexOptions.CultureInvariant)]
    private static partial Regex ContentId();
    [GeneratedRegex(@"\A[0-9]{1,6}(?:\.[0-9]{1,6}){1,3}\z",RegexOptions.CultureInvariant)]
    private static partial Regex Version();

    public static bool IsClientId(string? value)=>value is not null && ClientId().IsMatch(value);
    public static bool IsContentId(string? value)=>value is not null && ContentId().IsMatch(value);

    public static bool ValidBatch(WindowsAnalyticsBatch? batch,long now)
    {
        if(batch is null||batch.BatchId==Guid.Empty||!IsClientId(batch.ClientId)||batch.Events is not{Length:>0} events||events.Length>BatchLimit)return false;
        foreach(var item in events)if(!ValidEvent(item,now))return false;
        return true;
    }

    static bool ValidEvent(WindowsAnalyticsEvent item,long now)
    {
        var args=item?.Params;
        if(args is null||!Number(args,"session_id",now-7*24*3600,now+300)||!Number(args,"engagement_time_msec",1,1800000))return false;
        // Each Count is the two shared parameters plus that name's own fields, so any extra key
        // fails; unknown names fail.
        return item!.Name switch
        {
            "desktop_app_open"=>args.Count==3&&Version().IsMatch(Text(args,"app_version")),
            "desktop_screen_view"=>args.Count==3&&Text(args,"screen_name") is "discover" or "research" or "settings" or "books" or "saved" or "blog" or "meditation" or "recent" or "article",
            "article_open"=>args.Count==4&&IsContentId(Text(args,"content_id"))&&Text(args,"content_language") is "zh" or "en" or "ja" or "ko" or "th" or "vi" or "id",
            _=>false
        };
    }

    /// <summary>
    /// A missing or non-string value becomes "", so the pattern and list checks fail instead of
    /// throwing.
    /// </summary>
    static string Text(Dictionary<string,JsonElement> args,string name)=>args.TryGetValue(name,out var value)&&value.ValueKind==JsonValueKind.String?value.GetString()??"":"";
    /// <summary>
    /// TryGetInt64 fails for fractions such as 1.5, so they are rejected.
    /// </summary>
    static bool Number(Dictionary<string,JsonElement> args,string name,long min,long max)=>args.TryGetValue(name,out var value)&&value.ValueKind==JsonValueKind.Number&&value.TryGetInt64(out var number)&&number>=min&&number<=max;

    public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){PropertyNamingPolicy=JsonNamingPolicy.SnakeCaseLower,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
}
