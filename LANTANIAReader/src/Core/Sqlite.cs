/*
 * Wraps the native SQLite C API through P/Invoke: Sqlite declares the entry points and picks the
 * system library per platform, while Statement owns a prepared statement handle, reads typed
 * values from the current row and finalizes the statement when released.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LANTANIA.Reader.Core;

/// <summary>
/// Owns its pointer (base(true)), so disposing or finalizing runs ReleaseHandle once, and a zero or
/// -1 handle counts as invalid and is not released.
/// </summary>
internal sealed class Statement : SafeHandleZeroOrMinusOneIsInvalid
{
    public Statement(nint value) : base(true) => SetHandle(value);
    public int Int(int column) => Sqlite.ColumnInt(this, column);
    /// <summary>
    /// A NULL column yields a zero pointer, which becomes an empty string rather than null.
    /// </summary>
    public string Text(int column) => Marshal.PtrToStringUTF8(Sqlite.ColumnText(this, column)) ?? "";
    public byte[] Blob(int column)
    {
        var length = Sqlite.ColumnBytes(this, column);
        // Lengths must be 1 to 33,554,432 bytes (32 MiB), so an empty or NULL blob is rejected,
        // and the length read here sizes the managed buffer the copy fills.
        if (length is < 1 or > 33_554_432) throw new InvalidDataException("Invalid library asset length.");
        var result = new byte[length]; Marshal.Copy(Sqlite.ColumnBlob(this, column), result, 0, length); return result;
    }
    /// <summary>
    /// Takes the raw handle field because the SafeHandle itself is being released, and the result
    /// code of finalize is ignored.
    /// </summary>
    protected override bool ReleaseHandle() { Sqlite.FinalizeStatement(handle); return true; }
}

internal static class Sqlite
{
    private const string Dll = "winsqlite3.dll";
    static Sqlite()
    {
        // On macOS and Linux requests for the Windows library name are redirected to the system
        // libsqlite3; other names fall back to default resolution.
        if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux()) NativeLibrary.SetDllImportResolver(typeof(Sqlite).Assembly, (name, _, _) => name == Dll ? NativeLibrary.Load(OperatingSystem.IsMacOS() ? "/usr/lib/libsqlite3.dylib" : "libsqlite3.so.0") : nint.Zero);
    }
    [DllImport(Dll, EntryPoint = "sqlite3_open_v2", CallingConvention = CallingConvention.Cdecl)] internal static extern int Open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, out nint db, int flags, nint vfs);
    [DllImport(Dll, EntryPoint = "sqlite3_close", CallingConvention = CallingConvention.Cdecl)] internal static extern int Close(nint db);
    [DllImport(Dll, EntryPoint = "sqlite3_errmsg", CallingConvention = CallingConvention.Cdecl)] internal static extern nint Error(Database db);
    [DllImport(Dll, EntryPoint = "sqlite3_prepare_v2", CallingConvention = CallingConvention.Cdecl)] internal static extern int Prepare(Database db, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, int bytes, out nint statement, nint tail);
    /// <summary>
    /// The marshalled UTF-8 text lives only for the duration of the call, so the dispose argument
    /// has to make SQLite keep its own copy.
    /// </summary>
    [DllImport(Dll, EntryPoint = "sqlite3_bind_text", CallingConvention = CallingConvention.Cdecl)] internal static extern int Bind(Statement statement, int column, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, int bytes, nint dispose);
    [DllImport(Dll, EntryPoint = "sqlite3_step", CallingConvention = CallingConvention.Cdecl)] internal static extern int Step(Statement statement);
    [DllImport(Dll, EntryPoint = "sqlite3_finalize", CallingConvention = CallingConvention.Cdecl)] internal static extern int FinalizeStatement(nint statement);
    [DllImport(Dll, EntryPoint = "sqlite3_column_int", CallingConvention = CallingConvention.Cdecl)] internal static extern int ColumnInt(Statement statement, int column);
    [DllImport(Dll, EntryPoint = "sqlite3_column_text", CallingConvention = CallingConvention.Cdecl)] internal static extern nint ColumnText(Statement statement, int column);
    [DllImport(Dll, EntryPoint = "sqlite3_column_bytes", CallingConvention = CallingConvention.Cdecl)] internal static extern int ColumnBytes(Statement statement, int column);
    [DllImport(Dll, EntryPoint = "sqlite3_column_blob", CallingConvention = CallingConvention.Cdecl)] internal static extern nint ColumnBlob(Statement statement, int column);
}
