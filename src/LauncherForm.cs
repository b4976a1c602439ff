using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using AxShockwaveFlashObjects;

/// <summary>
/// Main window: the Flash client fills it, pointed at the local CacheProxy instead of the
/// real server; closing it opens the exit menu.
/// </summary>
internal sealed class LauncherForm : Form
{
    private readonly CacheProxy _proxy;
    private readonly AxShockwaveFlash _flash;
    private readonly ToolStripStatusLabel _status = new ToolStripStatusLabel();

    /// <summary>Scheme and authority of the web server, read from web.txt beside the exe.</summary>
    public static string ResolveWeb(string baseDir)
    {
        return new Uri(File.ReadAllText(Path.Combine(baseDir, "web.txt")).Trim()).GetLeftPart(UriPartial.Authority);
    }

    public LauncherForm()
    {
        Text = "Shark Online";
        ClientSize = new Size(1000, 650);
        _proxy = new CacheProxy(ResolveWeb(AppDomain.CurrentDomain.BaseDirectory));
        _flash = new AxShockwaveFlash { Dock = DockStyle.Fill };
        StatusStrip strip = new StatusStrip();
        strip.Items.Add(_status);
        Controls.Add(_flash); Controls.Add(strip);

        CacheProxy.Served += OnServed;
        Load += (s, e) => LoadClient();
        FormClosing += OnClosing;
        FormClosed += (s, e) => CacheProxy.Served -= OnServed;
    }

    private void LoadClient() { _flash.Movie = _proxy.Origin + "/cdn/loading.swf"; }

    // raised on the proxy's threads
    private void OnServed(string path) { BeginInvoke((Action)(() => _status.Text = path)); }

    private void OnClosing(object sender, FormClosingEventArgs e)
    {
        GameExitChoice choice;
        using (ExitMenuForm menu = new ExitMenuForm()) { menu.ShowDialog(this); choice = menu.Choice; }
        if (choice == GameExitChoice.Exit) return;
        e.Cancel = true;
        switch (choice)
        {
            case GameExitChoice.Restart:
                LoadClient();
                break;
            case GameExitChoice.ClearCache:
                try { Directory.Delete(_proxy.Dir, true); } catch { }
                LoadClient();
                break;
            case GameExitChoice.AnotherAccount:
                Process.Start(new ProcessStartInfo(typeof(LauncherForm).Assembly.Location) { UseShellExecute = false });
                break;
        }
    }
}
