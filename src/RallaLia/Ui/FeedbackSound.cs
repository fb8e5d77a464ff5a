/*
 * Plays a short success or failure sound, chosen by OS at run time. On Windows it calls user32
 * MessageBeep with one of two types. On macOS it starts afplay with one of two system sounds and
 * disposes the Process handle without waiting. Other systems get no sound.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RallaLia.Ui;

/// <summary>
/// Krótki dźwięk sukcesu / porażki.
/// Windows używa win32 MessageBeep; macOS odtwarza dźwięk systemowy przez afplay.
/// </summary>
public static class FeedbackSound
{
    [DllImport("user32.dll", EntryPoint = "MessageBeep")]
    private static extern bool MessageBeep(uint type);

    public static void Play(bool saved)
    {
        // All errors are swallowed, so a missing player never breaks the caller.
        try
        {
            if (OperatingSystem.IsWindows())
                MessageBeep(saved ? 0x40u : 0x10u);
            else if (OperatingSystem.IsMacOS())
                Process.Start(new ProcessStartInfo("/usr/bin/afplay",
                        new[] { saved ? "/System/Library/Sounds/Glass.aiff" : "/System/Library/Sounds/Basso.aiff" })
                    { UseShellExecute = false })?.Dispose();
        }
        catch (Exception)
        {
        }
    }
}
