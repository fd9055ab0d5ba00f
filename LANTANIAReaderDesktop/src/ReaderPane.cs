/*
 * Shows one article as a locally served HTML page in a WebView2, or as plain text in a TextBox
 * when the WebView2 cannot be created or the page does not load within 12 seconds. Show renders
 * the HTML, awaits the shared Configure task and navigates to a route unique to that request.
 * Respond serves that route and /assets/ images, and Navigate cancels every other navigation,
 * passing user-initiated links to the system browser. A generation counter, bumped by
 * CancelDisplay in Empty, Show and Release, lets work that has been awaiting notice it was
 * superseded. Position, Restore, Jump and Find run small scripts in the page.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using LANTANIA.Reader.Core;

namespace LANTANIA.Reader.Desktop;

/// <summary>
/// One reading surface: article HTML inside a CSP-restricted WebView2.
/// A plain TextBox is the fallback when the WebView2 cannot show it.
/// </summary>
internal sealed class ReaderPane : Grid
{
    private readonly Library library;
    private readonly ReaderClient client;
    private readonly string style;
    private readonly string webData;
    private readonly TextBox fallback;
    private WebView2? web;
    private Task? setup;
    private string? route;
    private string? html;
    private Article? article;
    /// <summary>
    /// Media keyed by digest, checked before the library's own assets and replaced on each Show.
    /// </summary>
    private IReadOnlyDictionary<string, Resource> images = new Dictionary<string, Resource>();
    /// <summary>
    /// Position to apply after the next successful navigation. Position returns it while it is
    /// still pending, so a save made before the scroll happens does not lose it.
    /// </summary>
    private ReadingPosition? restore;
    /// <summary>
    /// Incremented by every CancelDisplay; async steps capture it and give up if it has changed.
    /// </summary>
    private int generation;
    private bool released;
    /// <summary>
    /// Id of the navigation Navigate accepted for the current route; load events with any other id
    /// are ignored.
    /// </summary>
    private ulong? navigationId;
    /// <summary>
    /// Resolved true on DOMContentLoaded, with the navigation's success on NavigationCompleted, or
    /// false when cancelled.
    /// </summary>
    private TaskCompletionSource<bool>? displayed;
    /// <summary>
    /// Header sent with the page: inline styles and images from the view origin only, with no
    /// scripts, frames, forms or base changes.
    /// </summary>
    private const string Policy = $"default-src 'none'; img-src {Wire.ViewOrigin}; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'";

    public ReaderPane(Library library, ReaderClient client, string style, string webData)
    {
        this.library = library;
        this.client = client;
        this.style = style;
        this.webData = webData;
        fallback = new TextBox
        {
            Margin = new Thickness(28),
            Padding = new Thickness(18),
            FontSize = 17,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Children.Add(fallback);
    }
    public void Empty(string text)
    {
        CancelDisplay();
        article = null;
        route = null;
        if (web is not null) web.Visibility = Visibility.Collapsed;
        fallback.Visibility = Visibility.Visible;
        fallback.Text = text;
    }

    public void Zoom(double factor)
    {
        if (web?.CoreWebView2 is not null) web.ZoomFactor = factor;
    }

    public async Task<bool> Show(Article article, IReadOnlyDictionary<string, Resource>? media, string theme, double zoom, ReadingPosition? position)
    {
        CancelDisplay();
        var request = generation;
        this.article = article;
        this.images = media ?? new Dictionary<string, Resource>();
        restore = position;
        html = EditionRenderer.Document(article, style, theme);
        route = $"/articles/{request}";
        try
        {
            // All Show calls share one Configure task. It is reset to null on failure below so the
            // next Show tries again.
            await (setup ??= Configure());
            // Empty, Release or a newer Show ran during the await, so this request is dropped.
            if (request != generation || web?.CoreWebView2 is not { } view) return false;
            // Continuations run asynchronously so that TrySetResult inside a WebView2 event
            // handler does not run the rest of Show inline.
            var completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            displayed = completed;
            web.ZoomFactor = zoom;
            web.Visibility = Visibility.Visible;
            fallback.Visibility = Visibility.Collapsed;
            view.Navigate(Wire.ViewOrigin + route);
            // After 12 s WaitAsync throws TimeoutException, which the catch below turns into plain
            // text and a rebuilt WebView2 on the next Show.
            var finished = await completed.Task.WaitAsync(TimeSpan.FromSeconds(12));
            if (request != generation) return false;
            if (finished) return true;
            StartupLog.Write("WebView2 navigation failed; using plain-text reading.");
        }
        catch (Exception error)
        {
            if (request != generation) return false;
            StartupLog.Write("WebView2 could not open; using plain-text reading.", error);
            setup = null;
            RemoveWebView();
        }
        // Fallback: the title, a blank line and the body with its tags stripped.
        route = null;
        if (web is not null) web.Visibility = Visibility.Collapsed;
        fallback.Text = article.Entry.Title + "\r\n\r\n" + PlainText(article.Body);
        fallback.Visibility = Visibility.Visible;
        return true;
    }

    /// <summary>
    /// Resolving the pending task with false wakes the awaiting Show, which then sees the new
    /// generation and returns false.
    /// </summary>
    private void CancelDisplay()
    {
        generation++;
        displayed?.TrySetResult(false);
        displayed = null;
        navigationId = null;
    }

    private async Task Configure()
    {
        // webData is the user data folder. The released check covers a Release that ran while the
        // environment was being created.
        var environment = await CoreWebView2Environment.CreateAsync(null, webData);
        if (released) throw new OperationCanceledException();
        var control = new WebView2 { Visibility = Visibility.Collapsed };
        web = control;
        // Inserted at index 0, beneath the fallback TextBox; the two are switched by visibility.
        Children.Insert(0, control);
        await control.EnsureCoreWebView2Async(environment);
        var view = control.CoreWebView2;
        StartupLog.Write("WebView2 ready.");
        view.Settings.AreDevToolsEnabled = false;
        view.Settings.AreHostObjectsAllowed = false;
        view.Settings.IsWebMessageEnabled = false;
        view.Settings.IsGeneralAutofillEnabled = false;
        view.Settings.IsPasswordAutosaveEnabled = false;
        view.Settings.AreBrowserAcceleratorKeysEnabled = false;
        view.Settings.AreDefaultScriptDialogsEnabled = false;
        // The "*" filter sends every request, network ones included, through Respond.
        view.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        view.WebResourceRequested += Respond;
        view.NavigationStarting += Navigate;
        view.FrameNavigationStarting += (_, e) => e.Cancel = true;
        view.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        view.DownloadStarting += (_, e) => e.Cancel = true;
        // No window opens inside the app; user-initiated ones go through OpenExternal's link
        // check.
        view.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            if (e.IsUserInitiated) OpenExternal(e.Uri);
        };
        // DOMContentLoaded ends the wait before images finish loading.
        view.DOMContentLoaded += (_, e) => CompleteDisplay(e.NavigationId, true);
        view.NavigationCompleted += Restore;
    }

    /// <summary>
    /// Only the current route on the local host may load, and its navigation id is recorded. Any
    /// other user click on a local path outside /assets/ is moved onto Wire.Origin with its path,
    /// query and fragment kept, then opened externally if the host is no longer local. For example,
    /// /articles/x#a becomes Wire.Origin + "/articles/x#a".
    /// </summary>
    private void Navigate(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) { e.Cancel = true; return; }
        if (uri.Scheme == "https" && uri.Host == "reader.wy.local" && uri.AbsolutePath == route)
        {
            navigationId = e.NavigationId;
            return;
        }
        e.Cancel = true;
        if (!e.IsUserInitiated) return;
        if (uri.Scheme == "https" && uri.Host == "reader.wy.local" && !uri.AbsolutePath.StartsWith("/assets/", StringComparison.Ordinal))
            uri = new Uri(Wire.Origin, uri.PathAndQuery + uri.Fragment);
        if (uri.Host != "reader.wy.local") OpenExternal(uri.AbsoluteUri);
    }

    /// <summary>
    /// async void because it is an event handler. A stale route gets 404, since each Show builds a
    /// new one, such as "/articles/4".
    /// </summary>
    private async void Respond(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (web?.CoreWebView2?.Environment is not { } environment) return;
        // The deferral keeps the request open while an image is read or downloaded.
        var deferral = e.GetDeferral();
        try
        {
            byte[]? content = null;
            string headers = "";
            // Only the local host is served: the current route gets the page under Policy and
            // /assets/ its images; everything else, the network included, gets 404.
            if (Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.Host == "reader.wy.local")
            {
                if (uri.AbsolutePath == route && html is { } page)
                    (content, headers) = (System.Text.Encoding.UTF8.GetBytes(page), "Content-Type: text/html; charset=utf-8\r\nContent-Security-Policy: " + Policy);
                else if (uri.AbsolutePath.StartsWith("/assets/", StringComparison.Ordinal))
                {
                    // The digest is the rest of the path: "/assets/abc" gives "abc".
                    var digest = uri.AbsolutePath["/assets/".Length..];
                    // An online edition's images come from the publisher, checked by the client;
                    // the library's own come from its file.
                    if (images.TryGetValue(digest, out var image))
                        (content, headers) = (await client.Download(image), "Content-Type: " + image.MimeType);
                    else if (library.ReadAsset(digest) is { } asset)
                        (content, headers) = (asset.Bytes, "Content-Type: " + asset.Mime);
                }
            }
            e.Response = content is null
                ? environment.CreateWebResourceResponse(null, 404, "Not Found", "")
                : environment.CreateWebResourceResponse(new MemoryStream(content), 200, "OK", headers);
        }
        catch (Exception error) when (error is HttpRequestException or InvalidDataException or OperationCanceledException)
        {
            // A missing image leaves a gap in the page instead of failing it.
            StartupLog.Write("Could not serve " + e.Request.Uri, error);
            e.Response = environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        }
        finally { deferral.Complete(); }
    }

    /// <summary>
    /// TrySetResult means the first of DOMContentLoaded and NavigationCompleted decides the result.
    /// </summary>
    private void CompleteDisplay(ulong id, bool success)
    {
        if (id != navigationId) return;
        displayed?.TrySetResult(success);
        displayed = null;
    }

    /// <summary>
    /// Also completes the display, which covers failed loads where DOMContentLoaded never fires.
    /// The saved position is applied once, and only if the view is still on the route. With no
    /// matching anchor it scrolls by fraction: 0.5 with scrollHeight 3000 and innerHeight 800 gives
    /// scrollTo 1100.
    /// </summary>
    private async void Restore(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.NavigationId != navigationId) return;
        CompleteDisplay(e.NavigationId, e.IsSuccess);
        if (!e.IsSuccess || restore is not { } target || web?.Source?.AbsolutePath != route) return;
        restore = null;
        var data = JsonSerializer.Serialize(target, Wire.Json);
        await Script("(()=>{const p=" + data + ";const elem=p.anchor && document.getElementById(p.anchor);\nif(p.anchor && elem) scrollTo(0,elem.getBoundingClientRect().top+scrollY+p.offset);\nelse scrollTo(0,(document.documentElement.scrollHeight-innerHeight)*p.fraction);\n})()");
    }

    /// <summary>
    /// Returns null when there is no article or the text fallback is showing. The script picks the
    /// last heading, in Headings order, whose top is at or above 90 px, and stores -top as the
    /// offset, so a heading at -40 gives offset 40, which Restore adds back. fraction is clamped to
    /// 0..1, and the divisor is at least 1.
    /// </summary>
    public async Task<ReadingPosition?> Position()
    {
        if (article is null || web?.Visibility != Visibility.Visible)
            return null;
        if (restore is not null)
            return restore;
        var data = JsonSerializer.Serialize(article.Headings.Select(h => h.Id));
        var raw = await Script("(()=>{const ids=" + data + ";let anchor=null,offset=0;\nfor(const id of ids){const node=document.getElementById(id);if(!node)continue;\nconst top=node.getBoundingClientRect().top;if(top<=90){anchor=id;offset=-top;}}\nreturn {anchor,offset,fraction:Math.max(0,Math.min(1,scrollY/Math.max(1,document.documentElement.scrollHeight-innerHeight)))};\n})()");
        // ExecuteScriptAsync returns the object as JSON; Script returns null when the call failed.
        return raw is null ? null : JsonSerializer.Deserialize<ReadingPosition>(raw, Wire.Json);
    }

    /// <summary>
    /// The anchor is JSON-serialized so it becomes a quoted JavaScript string literal.
    /// </summary>
    public Task Jump(string anchor) => Script("document.getElementById(" + JsonSerializer.Serialize(anchor) + ")?.scrollIntoView()");

    /// <summary>
    /// window.find arguments: case-insensitive, backwards when reverse is set, wrapping around. The
    /// JSON result is compared to "true".
    /// </summary>
    public async Task<bool> Find(string term, bool reverse)
        => await Script("window.find(" + JsonSerializer.Serialize(term) + ",false," + (reverse ? "true" : "false") + ",true)") == "true";

    public async Task<bool> ExportPdf(string path)
        => web?.CoreWebView2 is { } view && await view.PrintToPdfAsync(path);

    /// <summary>
    /// released stops a Configure that is still running from going on to add a control.
    /// </summary>
    public void Release()
    {
        released = true;
        CancelDisplay();
        RemoveWebView();
    }

    /// <summary>
    /// web is cleared first, so Script, Zoom and Respond find no view while disposal runs; disposal
    /// errors are only logged.
    /// </summary>
    private void RemoveWebView()
    {
        if (web is not { } control) return;
        web = null;
        Children.Remove(control);
        try { control.Dispose(); }
        catch (Exception error) when (error is InvalidOperationException or COMException)
        {
            StartupLog.Write("Could not dispose WebView2.", error);
        }
    }

    private async Task<string?> Script(string code)
    {
        try { return web?.CoreWebView2 is { } view ? await view.ExecuteScriptAsync(code) : null; }
        catch (Exception error) when (error is InvalidOperationException or COMException) { return null; }
    }

    /// <summary>
    /// Wire.WebLink must accept the URL first; a shell launch failure returns false.
    /// </summary>
    public static bool OpenExternal(string url)
    {
        if (!Wire.WebLink(url, out var uri)) return false;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); return true; }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    /// <summary>
    /// Closing block tags and &lt;br&gt; become line breaks, all other tags are removed, then
    /// entities are decoded: "&lt;p&gt;A &amp;amp; B&lt;/p&gt;&lt;p&gt;C&lt;/p&gt;" gives "A &amp;
    /// B\r\nC\r\n".
    /// </summary>
    private static string PlainText(string html)
    {
        var text = Regex.Replace(html, "</(?:p|div|blockquote|h[1-6]|li|tr)>|<br\\s*/?>", "\r\n", RegexOptions.IgnoreCase);
        return WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
    }
}
