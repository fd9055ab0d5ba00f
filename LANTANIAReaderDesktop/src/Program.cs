/*
 * Starts the WPF application on an STA thread, logging the version, Windows version and process
 * architecture before anything else. Any exception thrown while starting, or escaping the
 * dispatcher later, goes to Report, which logs it, shows a native error box and ends with exit
 * code StartupErrorReported. StartupLog appends timestamped lines to a text file under the local
 * application data folder and ignores IO and access errors, so logging trouble does not stop
 * startup.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;

namespace LANTANIA.Reader.Desktop;

internal static class Program
{
    private const int StartupErrorReported = 42;

    [STAThread]
    public static int Main()
    {
        StartupLog.Write($"AD W.Y. 0.1.2, Windows {Environment.OSVersion.Version}, {RuntimeInformation.ProcessArchitecture}.");
        try
        {
            var app = new Application();
            // The handler marks the exception handled and shuts down with the error code, so a
            // crash after the window is up exits the same way as a failed start, after the user
            // has seen the message.
            app.DispatcherUnhandledException += (_, eventArgs) =>
            {
                Report(eventArgs.Exception);
                eventArgs.Handled = true;
                app.Shutdown(StartupErrorReported);
            };
            return app.Run(new MainWindow());
        }
        catch (Exception error)
        {
            Report(error);
            return StartupErrorReported;
        }
    }

    private static void Report(Exception error)
    {
        StartupLog.Write("Fatal application error.", error);
        // The text is Chinese when the UI language is "zh" and English otherwise, and it shows the
        // innermost exception's message plus the log path.
        var message = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh"
            ? "AD W.Y. 无法启动或继续运行。\r\n\r\n" + error.GetBaseException().Message + "\r\n\r\n启动日志：" + StartupLog.Path
            : "AD W.Y. could not start or continue.\r\n\r\n" + error.GetBaseException().Message + "\r\n\r\nStartup log: " + StartupLog.Path;
        // The box is called straight through user32 with no owner window, so it needs no WPF
        // window.
        MessageBoxW(IntPtr.Zero, message, "AD W.Y.", 0x00000010);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int MessageBoxW(IntPtr window, string message, string caption, uint flags);
}

internal static class StartupLog
{
    internal static string DataDirectory => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANTANIA", "Reader");

    internal static string Path => System.IO.Path.Combine(DataDirectory, "startup.log");

    internal static void Write(string message, Exception? error = null)
    {
        try
        {
            Directory.CreateDirectory(DataDirectory);
            // Once the log passes 262,144 bytes (256 KiB) it replaces startup.log.old, so only one
            // older copy is kept.
            if (File.Exists(Path) && new FileInfo(Path).Length > 262_144) File.Move(Path, Path + ".old", true);
            File.AppendAllText(Path, $"{DateTimeOffset.Now:O}  {message}{Environment.NewLine}" + (error is null ? "" : error + Environment.NewLine));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
