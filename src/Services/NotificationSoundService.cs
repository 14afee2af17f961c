/*
 * Plays a notification sound. It first tries the wav file in the Windows Media folder through a
 * SoundPlayer that is created once and reused, and falls back to the Asterisk system sound when
 * that file is missing or playback throws. Either failure is logged as a warning and never escapes
 * Play.
 */
using System.IO;
using System.Media;

namespace CalendarApp.Services;

/// <summary>Plays the start/end notification sound. Primary: Windows
/// Notify System Generic.wav. Fallback: SystemSounds.Asterisk.</summary>
public class NotificationSoundService
{
    private readonly LogService _log;
    private SoundPlayer? _player;

    public NotificationSoundService(LogService log) => _log = log;

    public void Play()
    {
        try
        {
            string wav = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "Media", "Windows Notify System Generic.wav");
            if (File.Exists(wav))
            {
                _player ??= new SoundPlayer();
                _player.SoundLocation = wav;
                _player.Play();
                // Returning here skips the fallback, while a missing file falls through to it
                // without logging anything.
                return;
            }
        }
        catch (Exception ex)
        {
            _log.Warn("Primary notification sound failed. Falling back. " + ex.Message);
        }

        try { SystemSounds.Asterisk.Play(); }
        catch (Exception ex) { _log.Warn("Fallback notification sound failed. " + ex.Message); }
    }
}
