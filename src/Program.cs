/*
 * Runs the launcher: after update cleanup, the updater gets the first chance, and the window opens
 * only when the updater returns false; any exception exits with code 1.
 */
using System;
using System.IO;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Updater.Cleanup();
        try
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // A true result ends the process with exit code 0 and never shows the window.
            if (Updater.Run(baseDir, LauncherForm.ResolveWeb(baseDir))) return 0;
            Application.Run(new LauncherForm());
            return 0;
        }
        catch (Exception ex)
        {
            // The empty catch keeps a failed log write from skipping the message box.
            try { File.WriteAllText(Embedded.DataPath("launcher-error.txt"), ex.ToString()); } catch { }
            MessageBox.Show(ex.Message, "Shark Online", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
