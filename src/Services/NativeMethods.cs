using System.Runtime.InteropServices;

namespace CalendarApp.Services;

/// <summary>
/// Win32／shell32 の DllImport 宣言。
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// プロセスの AppUserModelID を明示的に設定する。
    /// </summary>
    [DllImport("shell32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
}
