/*
 * These tests start a copy of the exe as a separate mono process with its own data folder, then
 * watch its startup through Upstream's request log and the files in that folder.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

public class ProgramTests
{
    [Fact]
    public void StartDeletesOldExeChecksForUpdateAndLoadsClient()
    {
        using (Upstream web = new Upstream())
        {
            web.Files["/cdn/client/manifest.txt"] = new byte[0];
            web.Files["/cdn/loading.swf"] = Encoding.ASCII.GetBytes("swf");
            string dir = Launch.CopyExe(web.Url);
            // A leftover .old file beside the exe must be gone once startup has run.
            File.WriteAllText(Path.Combine(dir, "SharkOnline.exe.old"), "");
            Process launcher = Launch.Start(dir);
            try
            {
                // The wait is for the client load; by then exactly one manifest check has happened
                // and the process is still running.
                Assert.True(Launch.Until(() => web.Count("/cdn/loading.swf") == 1));
                Assert.Equal(1, web.Count("/cdn/client/manifest.txt"));
                Assert.False(File.Exists(Path.Combine(dir, "SharkOnline.exe.old")));
                Assert.False(launcher.HasExited);
            }
            finally { Launch.Kill(dir); }
        }
    }

    [Fact]
    public void StartWithoutWebTxtWritesErrorLogAndShowsMessageBox()
    {
        // The copy gets no web.txt, so reading it fails at startup.
        string dir = Launch.CopyExe(null);
        // Start sets XDG_DATA_HOME to the copy's folder, which puts the log under it.
        string log = Path.Combine(dir, "SharkOnline", "launcher-error.txt");
        Process launcher = Launch.Start(dir);
        try
        {
            // The error names web.txt and, as checked next, the exception type raised when the
            // file is missing.
            Assert.True(Launch.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("web.txt")));
            Assert.Contains("FileNotFoundException", File.ReadAllText(log));
            Assert.False(launcher.HasExited); // the message box waits for the player
        }
        finally { Launch.Kill(dir); }
    }
}
