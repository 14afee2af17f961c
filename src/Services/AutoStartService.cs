/*
 * Turns launch-at-login on or off by writing or removing a named value under the current user's
 * Run registry key, and reports whether that value exists.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace CalendarApp.Services;

public class AutoStartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "CalendarApp";

    public bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        // Only the value's presence counts; the stored path isn't checked.
        return key?.GetValue(AppName) != null;
    }

    public void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                        ?? Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (key == null) return;

        if (enabled)
        {
            // Environment.ProcessPath はexeの実際の場所を返す。MainModule.FileNameはホスト(dotnet.exe)を返す場合がある
            var exePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
            // The path is quoted so that spaces in it survive, and --minimized is passed to the
            // app at startup.
            if (!string.IsNullOrEmpty(exePath))
                key.SetValue(AppName, $"\"{exePath}\" --minimized");
        }
        else
        {
            if (key.GetValue(AppName) != null)
                key.DeleteValue(AppName);
        }
    }
}
