/*
 * Encrypts sync tokens with DPAPI for the current Windows user and marks the result with the
 * "dpapi:" prefix. Unprotect decrypts only prefixed values, so a value stored as plain text is
 * returned unchanged.
 */
using System.Security.Cryptography;
using System.Text;

namespace CalendarApp.Services.Sync;

/// <summary>
/// 保存する同期トークンを DPAPI（現在のユーザー）で暗号化・復号する。
/// 暗号化した値には接頭辞を付ける。null・空文字、接頭辞の無い（暗号化されていない）値、
/// DPAPI の無い環境ではそのまま返す。
/// </summary>
public static class TokenProtector
{
    private const string Prefix = "dpapi:";

    public static string? Protect(string? token)
    {
        if (string.IsNullOrEmpty(token) || !OperatingSystem.IsWindows()) return token;
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(cipher);
    }

    public static string? Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith(Prefix, StringComparison.Ordinal) || !OperatingSystem.IsWindows())
            return stored;
        // With CurrentUser scope only the same user can decrypt. Otherwise ProtectedData.Unprotect
        // throws a CryptographicException, which is not caught here.
        var plain = ProtectedData.Unprotect(Convert.FromBase64String(stored[Prefix.Length..]), null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plain);
    }
}
