using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace VelvaRio;

/// <summary>
/// Entry point and the per-user secret helpers for the desktop client.
/// </summary>
static class Program
{
    [STAThread]
    static void Main()
    {
        // let Windows handle DPI: the WebView2 is an unmanaged child, and WinForms scaling+embedded-HWND
        // is a fragile combination
#if NETCOREAPP
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Only the first stack frame is kept so each exception stays one log line.
        Application.ThreadException += (_, e) => TryGuiLog($"gui! UI thread exception: {e.Exception.Message} @ {e.Exception.StackTrace?.Split('\n')[0]?.Trim()}");
        Application.Run(new MainForm());
    }

    // use from the WinExe: console output is invisible and a crash dialog leaves no log
    internal static void TryGuiLog(string msg)
    {
        // Logging must never throw back into the exception handler that called it, so every
        // failure is swallowed.
        try
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "live", "elev.log");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // Caps the log near 256 KiB by deleting it whole once it passes 262144 bytes, so the
            // next line starts a fresh file.
            if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 256 * 1024) System.IO.File.Delete(path);
            // Invariant-culture UTC timestamp keeps lines sortable regardless of the user's
            // locale.
            System.IO.File.AppendAllText(path, DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture) + " " + msg + '\n');
        }
        catch { }
    }
}

static class SecretStore
{
    /// <summary>
    /// Entropy is part of the protection key: changing this string makes every stored blob
    /// unreadable.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("velvario/secret-store/v1");

    public static string Protect(string plain)
        => Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy,
            System.Security.Cryptography.DataProtectionScope.CurrentUser));

    /// <summary>
    /// Returns false with an empty string for null, empty, non-base64 input or a blob from another
    /// user or entropy.
    /// </summary>
    public static bool TryUnprotect(string blob, out string plain)
    {
        plain = "";
        if (string.IsNullOrEmpty(blob)) return false;
        try
        {
            var bytes = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(blob), Entropy,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            plain = Encoding.UTF8.GetString(bytes);
            return true;
        }
        catch (Exception) { return false; }
    }
}
