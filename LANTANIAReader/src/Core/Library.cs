/*
 * Reads localized entries, article bodies and assets from a SQLite library file. Library keeps
 * only the path: each public method opens its own Database, runs parameterized queries and
 * disposes the connection before returning. The constructor rejects files whose application_id or
 * user_version differs from the expected values. Database.Query prepares a Statement, binds
 * strings in order, maps each row and turns native error codes into InvalidDataException.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using static LANTANIA.Reader.Core.Sqlite;

namespace LANTANIA.Reader.Core;

public sealed class Library {
    /// <summary>
    /// Column order must match the indexes ReadEntry reads, locale at 0 through parent at 8.
    /// </summary>
    const string EntryFields = "locale,id,section,title,summary,category,date,url,parent";
    public static readonly string[] Locales = ["zh", "en", "ja", "ko", "th", "vi", "id"];
    readonly string path;

    public Library(string path) {
        this.path = path;
        using var db = Open();
        if (db.Query("PRAGMA application_id", [], s => s.Int(0)).Single() != 1498695244 || db.Query("PRAGMA user_version", [], s => s.Int(0)).Single() != 1)
            throw new InvalidDataException("Unsupported library.");
    }

    public int Count() {
        using var db = Open();
        return db.Query("SELECT count(*) FROM entries", [], s => s.Int(0)).Single();
    }

    public IReadOnlyList<Entry> ReadShelf(string locale, string? section, string query, string? category = null) {
        using var db = Open();
        // Splits on whitespace and keeps at most eight words; an empty query lists only top-level
        // entries, while search words also match chapters.
        var words = query.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries).Take(8).ToArray();
        var values = new List<string> { locale };
        var filter = "locale=?";
        if (words.Length == 0)
            filter += " AND parent=''";
        if (section is not null) {
            filter += " AND section=?";
            values.Add(section);
        }
        if (category is not null) {
            filter += " AND category=?";
            values.Add(category);
        }
        // Each word adds a case-folded substring test, and its value is pushed in placeholder
        // order, cut to 160 characters; for "river map" with section "guides" the values are
        // locale, "guides", "river", "map".
        foreach (var word in words) {
            filter += " AND instr(lower(title || ' ' || summary || ' ' || search), lower(?))>0";
            values.Add(word.Length <= 160 ? word : word[..160]);
        }
        return db.Query($"SELECT {EntryFields} FROM entries WHERE {filter} ORDER BY date DESC, rank, title", values, ReadEntry);
    }

    public Entry? Find(string key) {
        // The key is split at the first colon, so "en:a:b" gives id "a:b"; no colon or an empty
        // locale returns null.
        var split = key.IndexOf(':');
        if (split <= 0)
            return null;
        using var db = Open();
        return db.Query($"SELECT {EntryFields} FROM entries WHERE locale=? AND id=?", new[] { key[..split], key[(split + 1)..] }, ReadEntry).SingleOrDefault();
    }

    public IReadOnlyList<Entry> Chapters(Entry book) {
        using var db = Open();
        // A top-level book is its own parent, so a chapter lists its siblings; if the locale has
        // none, zh rows for that parent are used.
        var parent = book.Parent.Length == 0 ? book.Id : book.Parent;
        const string sql = $"SELECT {EntryFields} FROM entries WHERE locale=? AND parent=? ORDER BY rank";
        var chapters = db.Query(sql, new[] { book.Locale, parent }, ReadEntry);
        return chapters.Count == 0 && book.Locale != "zh" ? db.Query(sql, new[] { "zh", parent }, ReadEntry) : chapters;
    }

    public Article Read(Entry entry) {
        using var db = Open();
        return db.Query("SELECT e.body,e.headings,d.data FROM entries e LEFT JOIN reading_details d USING (locale,id)\nWHERE e.locale=? AND e.id=?", new[] { entry.Locale, entry.Id }, s => {
            using var headings = JsonDocument.Parse(s.Text(1));
            // Each heading row holds two strings and an int, plus an optional boolean that
            // defaults to false.
            var list = headings.RootElement.EnumerateArray().Select(row => new Heading(row[0].GetString()!, row[1].GetString()!, row[2].GetInt32(), row.GetArrayLength() > 3 && row[3].GetBoolean())).ToArray();
            var details = s.Text(2);
            // Empty detail text leaves ArticleDetails null; Single throws unless exactly one entry
            // row matches.
            return new Article(entry, s.Text(0), list, details.Length == 0 ? null : JsonSerializer.Deserialize<ArticleDetails>(details, Wire.Json));
        }).Single();
    }

    public Asset? ReadAsset(string id) {
        // Ids failing the digest check return null without opening the database.
        if (!Wire.IsDigest(id))
            return null;
        using var db = Open();
        return db.Query("SELECT mime,body FROM assets WHERE id=?", new[] { id }, s => new Asset(s.Text(0), s.Blob(1))).SingleOrDefault();
    }

    Database Open() => new(path);

    static Entry ReadEntry(Statement s) => new(s.Text(0), s.Text(1), s.Text(2), s.Text(3), s.Text(4), s.Text(5), s.Text(6), s.Text(7), s.Text(8));
}

sealed class Database : SafeHandleZeroOrMinusOneIsInvalid {
    public Database(string path) : base(true) {
        var code = Open(path, out var pointer, 1, IntPtr.Zero);
        // The handle is set before checking the code so Dispose releases it on failure; the
        // exception is built first because its message reads the error from the still-open handle.
        SetHandle(pointer);
        if (code != 0) {
            var error = Exception(code);
            Dispose();
            throw error;
        }
    }

    public List<T> Query<T>(string sql, IReadOnlyList<string> bindings, Func<Statement, T> map) {
        var code = Prepare(this, sql, -1, out var handle, IntPtr.Zero);
        // Wrapping the handle before checking the code lets using dispose it even when prepare
        // fails.
        using var statement = new Statement(handle);
        if (code != 0)
            throw Exception(code);
        for (var i = 0; i < bindings.Count; i++)
            if ((code = Bind(statement, i + 1, bindings[i], -1, new IntPtr(-1))) != 0)
                throw Exception(code);
        var rows = new List<T>();
        // 100 and 101 are SQLite's row and done codes; any other result throws, discarding rows
        // read so far.
        while ((code = Step(statement)) == 100)
            rows.Add(map(statement));
        if (code != 101)
            throw Exception(code);
        return rows;
    }

    /// <summary>
    /// With an invalid handle there is no connection to ask for a message.
    /// </summary>
    Exception Exception(int code) => new InvalidDataException($"SQLite {code}: " + (IsInvalid ? "Database open failed." : Marshal.PtrToStringUTF8(Error(this))));

    protected override bool ReleaseHandle() => Sqlite.Close(handle) == 0;
}
