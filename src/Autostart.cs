/*
 * Turns launch-at-login on or off for the current user by writing or deleting a value under the
 * per-user Run registry key. That value holds the quoted executable path. IsEnabled reports true
 * only when the stored value exactly matches the current path, so a moved executable reads as
 * disabled. Both methods catch every exception and return false.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace OBSTrackDesktop;

/// <summary>
/// Current-user "run at login" via the standard Run registry key — no installer, no admin rights.
/// </summary>
internal static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "OBSTrackDesktop";

    /// <summary>
    /// The quotes make a path containing spaces start as one command.
    /// </summary>
    private static string Command => "\"" + Application.ExecutablePath + "\"";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
            return key?.GetValue(ValueName) is string value && value == Command;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool Set(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            if (enabled)
            {
                key.SetValue(ValueName, Command);
            }
            else
            {
                // Deleting a value that is already absent is not treated as an error.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
