using System.Net;
using System.Threading.Channels;

namespace LANTANIA.Reader.Tests;

/// <summary>
/// Stands in-process for the publisher and the analytics relay: a GET answers with the bytes held
/// under its path, else 404; a POST is kept in Posts and answered 204.
/// </summary>
internal sealed class Server(Dictionary<string, byte[]>? files = null) : HttpMessageHandler
{
    public Channel<(string Path, byte[] Body)> Posts { get; } = Channel.CreateUnbounded<(string, byte[])>();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri!.AbsolutePath;
        if (request.Method == HttpMethod.Post)
        {
            Posts.Writer.TryWrite((path, await request.Content!.ReadAsByteArrayAsync(cancellationToken)));
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        }
        return files?.GetValueOrDefault(path) is { } bytes ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) } : new HttpResponseMessage(HttpStatusCode.NotFound);
    }
}
