/*
 * Starts the tray app once per session: a named mutex detects a running instance and shows a
 * notice instead, and the using keeps the mutex held until Application.Run returns.
 */
namespace OBSTrackDesktop;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        using var mutex = new Mutex(true, @"Local\OBSTrackDesktop", out var first);
        if (!first)
        {
            MessageBox.Show("OBS Track 電腦播放器已經在執行了，請到右下角系統匣找圖示。",
                "OBS Track", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ApplicationConfiguration.Initialize();
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

        Application.Run(new TrayApp());
    }
}
