/*
 * Builds the desktop reader's window in code. A column of screen buttons sits beside a middle
 * column that shows either the entry list with its search box or the settings panel, and beside
 * the reading pane with its toolbar and heading outline. Choosing an entry runs Open, which stores
 * the old position, reads the library copy, tries the online edition when enabled, records the
 * article as recent and shows it at its stored position. The shown and images fields hold the
 * current article for every tool, and each change to ReadingState is written at once through Save.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using LANTANIA.Reader.Core;

namespace LANTANIA.Reader.Desktop;

/// <summary>
/// The screens on the left, the entries of the chosen one beside them, and the reading pane with
/// its tools and outline; it joins the library, the publisher's client, the reading state and
/// analytics.
/// </summary>
internal sealed class MainWindow : Window
{
    /// <summary>
    /// These names are also the screen names that analytics sends.
    /// </summary>
    private static readonly string[] Screens = ["discover", "research", "books", "blog", "meditation", "saved", "recent", "settings"];
    /// <summary>
    /// Kept in StartupLog's data directory, apart from the library and stylesheet, which are read
    /// from the app's base directory.
    /// </summary>
    private static readonly string StatePath = Path.Combine(StartupLog.DataDirectory, "state.json");

    private readonly Library library;
    private readonly ReaderClient client;
    private readonly ReadingState state;
    private readonly ReaderPane pane;
    private readonly WindowsAnalytics analytics;
    private readonly TextBox search = new() { Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(4) };
    private readonly ListBox entries = new() { ItemTemplate = Templates.Entry };
    private readonly DockPanel shelf = new() { Margin = new Thickness(0, 8, 8, 8) };
    private readonly ListBox outline = new() { ItemTemplate = Templates.Outline, Width = 200 };
    private readonly StackPanel settings = new() { Visibility = Visibility.Collapsed };
    private readonly StackPanel tools = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(6), IsEnabled = false };
    private readonly Button save = Tool("Save");
    private readonly Button attachment = Tool("Attachment");
    /// <summary>
    /// The last screen chosen; Shelf reads it to decide what the list shows, and the save tool
    /// reloads the list only while it is "saved".
    /// </summary>
    private string screen = "discover";
    /// <summary>
    /// The article on display, null until the first open completes; every tool checks it first, and
    /// UpdateTools disables the toolbar while it is null.
    /// </summary>
    private Article? shown;
    /// <summary>
    /// The online edition's image resources, or null when the library copy is shown; they are
    /// passed to the pane together with the article.
    /// </summary>
    private IReadOnlyDictionary<string, Resource>? images;
    /// <summary>
    /// Increased by every open, so a slow online edition never replaces a later choice.
    /// </summary>
    private int opened;
    /// <summary>
    /// Set by the first close, so the Close call that CloseReader makes itself at the end is let
    /// through.
    /// </summary>
    private bool closing;

    public MainWindow()
    {
        Title = "AD W.Y.";
        Width = 1280;
        Height = 820;
        library = new Library(Path.Combine(AppContext.BaseDirectory, "library.db"));
        client = new ReaderClient(new HttpClient());
        var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // The system UI language is used only when Library lists it; otherwise the reader starts
        // with "zh", for example on a system whose language has no locale in the library.
        state = ReadingState.Load(StatePath, Library.Locales.Contains(language) ? language : "zh");
        pane = new ReaderPane(library, client, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "reader.css")), Path.Combine(StartupLog.DataDirectory, "WebView2"));
        analytics = new WindowsAnalytics(StartupLog.DataDirectory);
        Content = Layout();
        pane.Empty($"{library.Count()} entries in the library.");
        StartupLog.Write("Main window ready.");

        // AppOpened is sent before the first ShowScreen, so the open event comes ahead of the
        // opening screen view.
        analytics.AppOpened();
        ShowScreen("discover");
        Activated += (_, _) => analytics.Foreground(true);
        Deactivated += (_, _) => analytics.Foreground(false);
        Closing += CloseReader;
    }

    private Grid Layout()
    {
        var nav = new StackPanel { Margin = new Thickness(8) };
        foreach (var name in Screens)
        {
            // Capitalises the label only, so "blog" shows as "Blog" while the click still passes
            // the lowercase name that Shelf and analytics expect.
            var button = Tool(char.ToUpperInvariant(name[0]) + name[1..]);
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.Click += (_, _) => ShowScreen(name);
            nav.Children.Add(button);
        }

        ScrollViewer.SetHorizontalScrollBarVisibility(entries, ScrollBarVisibility.Disabled);
        // ShowScreen leaves the box usable only on the shelf screens.
        search.TextChanged += (_, _) => entries.ItemsSource = Shelf();
        // Selecting an item opens it; a cleared selection, as when ItemsSource is replaced, holds
        // no Entry and opens nothing.
        entries.SelectionChanged += (_, _) => { if (entries.SelectedItem is Entry entry) Open(entry); };
        DockPanel.SetDock(search, Dock.Top);
        shelf.Children.Add(search);
        shelf.Children.Add(entries);
        Settings();
        var middle = new Grid { Width = 260 };
        middle.Children.Add(shelf);
        middle.Children.Add(settings);

        Tools();
        // Picking a heading scrolls the pane to the element with that heading's id.
        outline.SelectionChanged += async (_, _) => { if (outline.SelectedItem is Heading heading) await pane.Jump(heading.Id); };
        var reader = new DockPanel();
        DockPanel.SetDock(tools, Dock.Top);
        DockPanel.SetDock(outline, Dock.Right);
        reader.Children.Add(tools);
        reader.Children.Add(outline);
        // Added last so that it fills whatever space the toolbar and outline leave.
        reader.Children.Add(pane);

        var grid = new Grid();
        // Two auto-sized columns for the navigation and the 260-wide middle, then a star column
        // that gives the reader the rest; nav stays in column 0 by default.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(middle, 1);
        Grid.SetColumn(reader, 2);
        grid.Children.Add(nav);
        grid.Children.Add(middle);
        grid.Children.Add(reader);
        return grid;
    }

    private void Tools()
    {
        save.Click += (_, _) =>
        {
            if (shown is null) return;
            var key = shown.Entry.Key;
            // Works as a toggle: Remove succeeds when the key was saved; otherwise the key goes to
            // the front, so the newest save is listed first.
            if (!state.Saved.Remove(key)) state.Saved.Insert(0, key);
            Save();
            UpdateTools();
            // Only the saved screen lists saved keys, so it is the only one reloaded.
            if (screen == "saved") entries.ItemsSource = Shelf();
        };
        var share = Tool("Share");
        share.Click += async (_, _) =>
        {
            if (shown is not { } article) return;
            // Uses the anchor the reader is at, or none when the pane reports no position;
            // ShareUrl decides whether that anchor is kept.
            var anchor = (await pane.Position())?.Anchor ?? "";
            // ShareUrl throws InvalidDataException for an entry URL it refuses; the error is
            // logged and the clipboard is left unchanged.
            try { Clipboard.SetText(EditionRenderer.ShareUrl(article, anchor)); }
            catch (InvalidDataException error) { StartupLog.Write("No share link for " + article.Entry.Key, error); }
        };
        // Enter finds the next match and Shift+Enter the previous one.
        var find = new TextBox { Width = 160, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(4), ToolTip = "Find in page" };
        find.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter || find.Text.Length == 0) return;
            e.Handled = true;
            await pane.Find(find.Text, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        };
        var smaller = Tool("A−");
        smaller.Click += (_, _) => Zoom(-0.1);
        var larger = Tool("A+");
        larger.Click += (_, _) => Zoom(0.1);
        var pdf = Tool("PDF");
        pdf.Click += async (_, _) =>
        {
            if (shown is null) return;
            // Splitting on invalid file-name characters and joining the pieces removes them, so
            // the title "A/B: C" suggests "AB C.pdf".
            var dialog = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = string.Concat(shown.Entry.Title.Split(Path.GetInvalidFileNameChars())) + ".pdf" };
            // A cancelled dialog exports nothing, and a failed export is only logged.
            if (dialog.ShowDialog(this) == true && !await pane.ExportPdf(dialog.FileName)) StartupLog.Write("PDF export failed.");
        };
        attachment.Click += async (_, _) => await SaveAttachment();
        // The toolbar starts disabled; UpdateTools enables it once an article is shown.
        foreach (var tool in new UIElement[] { save, share, find, smaller, larger, pdf, attachment }) tools.Children.Add(tool);
    }

    private void Settings()
    {
        var languages = new ComboBox { ItemsSource = Library.Locales, SelectedItem = state.Language };
        // The shelf is read again in the new language when a screen is next shown.
        languages.SelectionChanged += (_, _) => { state.Language = (string)languages.SelectedItem; Save(); };
        var themes = new ComboBox { ItemsSource = new[] { "system", "light", "dark" }, SelectedItem = state.Theme };
        // Renders the current article again in the new theme, first storing the position so the
        // reader stays in place.
        themes.SelectionChanged += async (_, _) => { state.Theme = (string)themes.SelectedItem; Save(); await Display(true); };
        var online = new CheckBox { Content = "Online editions", IsChecked = state.OnlineEditions, Margin = new Thickness(0, 12, 0, 0) };
        // Affects only later opens; an article already shown keeps the copy it was loaded from.
        online.Click += (_, _) => { state.OnlineEditions = online.IsChecked == true; Save(); };
        // The box shows the consent that is in force, whether or not the change went through.
        var consent = new CheckBox { Content = "Send usage analytics", IsEnabled = analytics.Available, IsChecked = analytics.Consented, Margin = new Thickness(0, 12, 0, 0) };
        consent.Click += (_, _) => { analytics.ChangeConsent(consent.IsChecked == true); consent.IsChecked = analytics.Consented; };
        settings.Margin = new Thickness(0, 8, 8, 8);
        foreach (var item in new UIElement[] { new Label { Content = "Language" }, languages, new Label { Content = "Theme" }, themes, online, consent }) settings.Children.Add(item);
    }

    private static Button Tool(string text) => new() { Content = text, Margin = new Thickness(0, 0, 6, 4), Padding = new Thickness(10, 4, 10, 4) };

    private void ShowScreen(string name)
    {
        screen = name;
        // Every screen choice, settings included, is reported to analytics under its raw name.
        analytics.Screen(name);
        settings.Visibility = name == "settings" ? Visibility.Visible : Visibility.Collapsed;
        shelf.Visibility = name == "settings" ? Visibility.Collapsed : Visibility.Visible;
        // The search box narrows the library's shelves, not the saved and recent lists.
        search.IsEnabled = name is not ("saved" or "recent");
        // Settings has no list, so the shelf keeps its old items while hidden.
        if (name != "settings") entries.ItemsSource = Shelf();
    }

    /// <summary>
    /// Saved and recent lists come from ReadingState in their stored order. The other screens ask
    /// the library for the current language, the search text, and a section that is null for
    /// discover.
    /// </summary>
    private IReadOnlyList<Entry> Shelf() => screen switch
    {
        // Keys that no longer resolve, as after a library update, are skipped.
        "saved" => state.Saved.Select(library.Find).OfType<Entry>().ToList(),
        "recent" => state.Recent.Select(library.Find).OfType<Entry>().ToList(),
        _ => library.ReadShelf(state.Language, screen == "discover" ? null : screen, search.Text)
    };

    private async void Open(Entry entry)
    {
        // Takes a ticket before the first await; if a newer open has changed opened by the time
        // the online fetch ends, this open drops its result.
        var request = ++opened;
        // Stores where the reader was in the previous article before shown is replaced.
        await KeepPosition();
        var article = library.Read(entry);
        IReadOnlyDictionary<string, Resource>? media = null;
        // An online edition is tried only when the setting is on and the library copy names one;
        // any of the listed failures keeps the library copy with null media.
        if (state.OnlineEditions && article.Details is not null)
        {
            try { (article, media) = await client.Edition(article); }
            catch (Exception error) when (error is HttpRequestException or InvalidDataException or JsonException or OperationCanceledException)
            {
                StartupLog.Write("Online edition of " + entry.Key + " unavailable; showing the library copy.", error);
            }
        }
        // A later open has started, so this result is thrown away.
        if (request != opened) return;
        (shown, images) = (article, media);
        var chapters = library.Chapters(entry);
        // Opening a book or one of its chapters swaps the list to the chapters, unless the list
        // already holds exactly those, so moving between chapters does not reload the list.
        if (chapters.Count > 0 && !entries.Items.Cast<Entry>().SequenceEqual(chapters)) entries.ItemsSource = chapters;
        outline.ItemsSource = article.Headings;
        // Done only after the ticket check, so an open that has been superseded leaves nothing in
        // the recent list or analytics.
        state.AddRecent(entry.Key);
        Save();
        UpdateTools();
        // The article view is reported as a screen of its own, before the article event.
        analytics.Screen("article");
        analytics.ArticleOpened(article);
        // Passes false because the old position is already stored; the new article opens at its
        // own stored position, or at none.
        await Display(false);
    }

    /// <summary>
    /// Shows the current article at its stored position; keepPosition first stores where the
    /// reader is, as when the same article is shown again in another theme.
    /// </summary>
    private async Task Display(bool keepPosition)
    {
        if (shown is not { } article) return;
        if (keepPosition) await KeepPosition();
        // TryGetValue leaves position null for an article never read, so the pane gets no position
        // to restore.
        state.Positions.TryGetValue(article.Entry.Key, out var position);
        await pane.Show(article, images, state.Theme, state.Zoom, position);
    }

    private async Task KeepPosition()
    {
        // Nothing is stored when no article is shown or the pane reports no position.
        if (shown is not { } article || await pane.Position() is not { } position) return;
        state.Positions[article.Entry.Key] = position;
        Save();
    }

    private void UpdateTools()
    {
        tools.IsEnabled = shown is not null;
        save.Content = shown is not null && state.Saved.Contains(shown.Entry.Key) ? "Unsave" : "Save";
        attachment.IsEnabled = Downloadable() is not null;
    }

    /// <summary>
    /// Returns the first attachment whose permissions allow download; each null-conditional step
    /// gives null when details, attachments or permissions are missing.
    /// </summary>
    private Attachment? Downloadable() => shown?.Details?.Attachments?.FirstOrDefault(a => a.Permissions?.Download == true);

    private async Task SaveAttachment()
    {
        if (Downloadable() is not { } file) return;
        // Suggests the last path segment of the attachment's URL as the file name.
        var dialog = new SaveFileDialog { FileName = Path.GetFileName(new Uri(file.Url).AbsolutePath) };
        if (dialog.ShowDialog(this) != true) return;
        // Download checks host, size and digest before anything is written; a failed fetch, check
        // or write is logged and reported in a message box.
        try { File.WriteAllBytes(dialog.FileName, await client.Download(file.Resource)); }
        catch (Exception error) when (error is HttpRequestException or InvalidDataException or OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            StartupLog.Write("Could not save attachment " + file.Id, error);
            MessageBox.Show(this, "The attachment could not be saved.", "AD W.Y.");
        }
    }

    private void Zoom(double step)
    {
        // Clamps to the same 0.75–1.65 range that Load enforces, and rounds to two places so that
        // repeated 0.1 steps stay exact: 1.1 plus 0.1 gives 1.2, not 1.2000000000000002, and 1.6
        // plus 0.1 clamps to 1.65.
        state.Zoom = Math.Round(Math.Clamp(state.Zoom + step, 0.75, 1.65), 2);
        pane.Zoom(state.Zoom);
        Save();
    }

    private void Save()
    {
        // Only I/O and access errors are caught; they are logged, so a failed write of that kind
        // does not interrupt reading.
        try { state.Save(StatePath); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { StartupLog.Write("Could not save the reading state.", error); }
    }

    /// <summary>
    /// The first close waits while the reading position is read from the page, then closes again.
    /// </summary>
    private async void CloseReader(object? sender, CancelEventArgs e)
    {
        // The Close call at the end raises Closing again, and this check lets that second close go
        // through.
        if (closing) return;
        // The handler is async and the event cannot wait for it, so this close is cancelled while
        // the position is read from the page.
        e.Cancel = true;
        closing = true;
        await KeepPosition();
        // Analytics stops and the pane is released before the final save and close.
        analytics.Stop();
        pane.Release();
        Save();
        Close();
    }
}
