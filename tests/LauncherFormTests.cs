/*
 * These tests open LauncherForm in this process against an Upstream server. They write web.txt
 * beside the test assembly, which is where the form reads its server. The exit menu is driven by a
 * WinForms timer that finds the open ExitMenuForm and clicks the button whose Tag matches the
 * wanted choice. One test follows the client load and the status line. The other works through the
 * Cancel, Restart, ClearCache, AnotherAccount and Exit choices and checks their effects through
 * Upstream's request log.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using AxShockwaveFlashObjects;
using Xunit;

public class LauncherFormTests
{
    // The window as Program opens it, its web.txt pointing at the test's server.
    private static LauncherForm Open(Upstream web)
    {
        // The manifest is served for the second process that AnotherAccount starts. Its request is
        // how that start gets detected.
        web.Files["/cdn/client/manifest.txt"] = new byte[0];
        web.Files["/cdn/loading.swf"] = Encoding.ASCII.GetBytes("swf");
        web.Files["/cdn/a.swf"] = Encoding.ASCII.GetBytes("asset");
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web.txt"), web.Url);
        LauncherForm form = new LauncherForm();
        form.Show();
        return form;
    }

    // Closes the window as the player does and presses the exit menu's button for the choice.
    private static void CloseWith(Form form, GameExitChoice choice)
    {
        // Close blocks inside the exit menu's ShowDialog. The timer must be running before Close
        // so that its ticks, pumped by the modal loop on this thread, can press the button.
        using (Timer timer = new Timer { Interval = 50 })
        {
            timer.Tick += delegate
            {
                ExitMenuForm menu = Application.OpenForms.OfType<ExitMenuForm>().FirstOrDefault();
                if (menu == null) return;
                timer.Stop();
                // Single requires exactly one button tagged with each choice.
                menu.Controls.OfType<Button>().Single(b => (GameExitChoice)b.Tag == choice).PerformClick();
            };
            timer.Start();
            form.Close();
        }
    }

    [Fact]
    public void ClientLoadsThroughProxyAndStatusLineShowsServedPaths()
    {
        using (Upstream web = new Upstream())
        {
            LauncherForm form = Open(web);
            AxShockwaveFlash flash = form.Controls.OfType<AxShockwaveFlash>().Single();
            ToolStripItem status = form.Controls.OfType<StatusStrip>().Single().Items[0];
            // The 3 bytes are the length of "swf", downloaded through the proxy origin held in
            // Movie.
            Assert.True(Launch.Until(() => flash.Text.EndsWith("/cdn/loading.swf: 3 bytes")));
            // The status text is set through BeginInvoke, so Until has to pump messages before it
            // changes.
            Assert.True(Launch.Until(() => status.Text == "/cdn/loading.swf"));

            Launch.Fetch(new Uri(new Uri(flash.Movie), "/cdn/a.swf?v=1").ToString());
            // The status shows the path without its query string.
            Assert.True(Launch.Until(() => status.Text == "/cdn/a.swf"));
            CloseWith(form, GameExitChoice.Exit);
        }
    }

    [Fact]
    public void ExitMenuChoicesAreCarriedOut()
    {
        using (Upstream web = new Upstream())
        {
            LauncherForm form = Open(web);
            string asset = new Uri(new Uri(form.Controls.OfType<AxShockwaveFlash>().Single().Movie), "/cdn/a.swf").ToString();
            Assert.True(Launch.Until(() => web.Count("/cdn/loading.swf") == 1));

            // Cancel sets e.Cancel, so the window stays open.
            CloseWith(form, GameExitChoice.Cancel);
            Assert.True(form.Visible);

            CloseWith(form, GameExitChoice.Restart);
            // loading.swf is never kept, so each reload reaches the server and raises the count.
            Assert.True(Launch.Until(() => web.Count("/cdn/loading.swf") == 2));

            Launch.Fetch(asset);
            Launch.Fetch(asset);
            // The second fetch revalidates, which shows the asset was kept.
            Assert.NotNull(web.Last("/cdn/a.swf").Headers["If-Modified-Since"]);
            CloseWith(form, GameExitChoice.ClearCache);
            Assert.True(Launch.Until(() => web.Count("/cdn/loading.swf") == 3));
            Launch.Fetch(asset);
            // ClearCache deleted the proxy's folder, so this fetch goes out without
            // If-Modified-Since.
            Assert.Null(web.Last("/cdn/a.swf").Headers["If-Modified-Since"]);

            CloseWith(form, GameExitChoice.AnotherAccount);
            // The started process's manifest request proves it ran. Killing by the exe path then
            // ends it even if the assert fails.
            try { Assert.True(Launch.Until(() => web.Count("/cdn/client/manifest.txt") == 1)); }
            finally { Launch.Kill(Launch.Exe); }
            Assert.True(form.Visible);

            CloseWith(form, GameExitChoice.Exit);
            // Exit lets the close go ahead, which disposes the form.
            Assert.True(form.IsDisposed);
        }
    }
}
