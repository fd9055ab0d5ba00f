/*
 * Checks Library against the bundled library.db: it opens only a file whose SQLite header carries
 * the expected values. The tests cover how shelves filter by locale, section, category and search
 * words, how entries are found by key and their chapters listed, and how articles, details and
 * image assets are read.
 */
using LANTANIA.Reader.Core;

namespace LANTANIA.Reader.Tests;

public class LibraryTests
{
    private static readonly Library Library = new("library.db");

    private static string[] Shelf(string locale, string? section, string query, string? category = null) => Library.ReadShelf(locale, section, query, category).Select(e => e.Id).ToArray();

    [Fact]
    public void OpensOnlyALibraryFile()
    {
        // The test library holds ten entries across its locales and chapters.
        Assert.Equal(10, Library.Count());
        // Header bytes 60 to 63 hold user_version and 68 to 71 application_id.
        foreach (var offset in new[] { 60, 68 })
        {
            var copy = Path.GetTempFileName();
            File.Copy("library.db", copy, true);
            // Writing the big-endian value 2 into either header field makes the constructor refuse
            // the copy.
            using (var file = File.OpenWrite(copy)) { file.Position = offset; file.Write([0, 0, 0, 2]); }
            Assert.Throws<InvalidDataException>(() => new Library(copy));
            File.Delete(copy);
        }
        // A path with no file behind it is refused as well.
        Assert.Throws<InvalidDataException>(() => new Library(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")));
    }

    [Fact]
    public void ShelvesFilterByLocaleSectionAndCategory()
    {
        // With no section the shelf spans every section of the locale, in the order the library
        // returns.
        Assert.Equal(["/journal/spring-notes", "/blog/hello-world", "/meditation/breathing", "/research/reading-habits", "/books/quiet-garden"], Shelf("en", null, ""));
        Assert.Equal(["/blog/hello-world"], Shelf("en", "blog", ""));
        // The category narrows the whole-locale shelf to entries filed under Notes.
        Assert.Equal(["/journal/spring-notes", "/blog/hello-world"], Shelf("en", null, "", "Notes"));
        // Without search words a book's chapters stay off the shelf.
        Assert.Equal(["/books/quiet-garden"], Shelf("zh", "books", ""));
    }

    [Fact]
    public void SearchNeedsEveryWordAndReachesChapters()
    {
        // Words match regardless of case and extra spaces are ignored; every word must appear, so
        // "hello garden" finds nothing.
        Assert.Equal(["/blog/hello-world"], Shelf("en", null, "HELLO  welcome"));
        Assert.Empty(Shelf("en", null, "hello garden"));
        // A search word reaches a chapter, which the plain books shelf leaves out.
        Assert.Equal(["/books/quiet-garden/chapter-2"], Shelf("zh", "books", "雨"));
    }

    [Fact]
    public void FindsByKeyAndListsChapters()
    {
        var book = Library.Find("en:/books/quiet-garden")!;
        Assert.Equal("The Quiet Garden", book.Title);
        // Keys need the locale prefix, so a bare id finds nothing.
        Assert.Null(Library.Find("/books/quiet-garden"));
        Assert.Null(Library.Find("en:/books/missing"));
        // The English book has no chapters of its own, so the Chinese ones are listed.
        string[] chapters = ["zh:/books/quiet-garden/chapter-1", "zh:/books/quiet-garden/chapter-2"];
        Assert.Equal(chapters, Library.Chapters(book).Select(c => c.Key));
        Assert.Equal(chapters, Library.Chapters(Library.Find(chapters[1])!).Select(c => c.Key));
        // An entry outside the books has no chapters.
        Assert.Empty(Library.Chapters(Library.Find("en:/blog/hello-world")!));
    }

    [Fact]
    public void ReadsAnArticleAndItsImages()
    {
        var article = Library.Read(Library.Find("en:/blog/hello-world")!);
        Assert.Contains("<p>Welcome to the reader.</p>", article.Body);
        Assert.Equal([new Heading("intro", "Introduction", 2, true), new Heading("details", "Details", 3, false)], article.Headings);
        Assert.Equal("1.2", article.Details!.Version);
        Assert.True(article.Details.Attachments.Single().Permissions.Download);
        // An entry without publication details reads with null Details, so MainWindow never asks
        // for an online edition for it.
        Assert.Null(Library.Read(Library.Find("en:/meditation/breathing")!).Details);

        const string digest = "ea2c888381c06e363fad24c7c1d6c5e3a9222683e55cae414927824319c0adee";
        // Bodies refer to images by content digest, and ReadAsset returns bytes that hash back to
        // it.
        Assert.Contains("ytf://asset/" + digest, article.Body);
        var asset = Library.ReadAsset(digest)!;
        Assert.Equal("image/png", asset.Mime);
        Assert.Equal(digest, Wire.Hash(asset.Bytes));
        // An unknown digest and a string that is not a digest both give null.
        Assert.Null(Library.ReadAsset(new string('0', 64)));
        Assert.Null(Library.ReadAsset("' OR 1=1 --"));
    }
}
