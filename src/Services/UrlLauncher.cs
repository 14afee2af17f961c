/*
 * Opens web addresses and place searches in the system's default handler and returns false instead
 * of throwing.
 */
using System.Diagnostics;

namespace CalendarApp.Services;

public static class UrlLauncher
{
    public static bool Open(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return false;

        // Only absolute http and https URLs go to the shell, so other schemes such as file return
        // false.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return false;

        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool OpenMap(string place)
    {
        if (string.IsNullOrWhiteSpace(place))
            return false;
        // Escaping the trimmed place keeps spaces and & from breaking the query string.
        var q = Uri.EscapeDataString(place.Trim());
        return Open($"https://www.google.com/maps/search/?api=1&query={q}");
    }
}
