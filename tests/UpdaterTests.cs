/*
 * The first test serves a build that differs from the running exe, listed in the manifest with its
 * SHA-256. It expects the launched copy to replace itself, start the new exe and exit with code 0.
 * The second calls Updater.Run directly and expects false and an untouched exe both when the
 * download is rejected and when the server is gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class UpdaterTests
{
    [Fact]
    public void UpdateReplacesExeStartsNewOneAndExits()
    {
        // Appending one zero byte gives a build whose hash differs from the current exe, so an
        // update is due.
        byte[] build = File.ReadAllBytes(Launch.Exe).Concat(new byte[] { 0 }).ToArray();
        string hash;
        // This gives lowercase hex with no dashes, so "AB-CD" becomes "abcd", the form the
        // manifest line uses.
        using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(build)).Replace("-", "").ToLowerInvariant();
        using (Upstream web = new Upstream())
        {
            // Each manifest line is a hash, a space and a file name.
            web.Files["/cdn/client/manifest.txt"] = Encoding.ASCII.GetBytes(hash + " SharkOnline.exe\n");
            web.Files["/cdn/client/SharkOnline.exe"] = build;
            string dir = Launch.CopyExe(web.Url);
            try
            {
                Process launcher = Launch.Start(dir);
                Assert.True(launcher.WaitForExit(30000));
                // Exit code 0 means the old process ended normally after handing over to the new
                // exe.
                Assert.Equal(0, launcher.ExitCode);
                Assert.Equal(build, File.ReadAllBytes(Path.Combine(dir, "SharkOnline.exe")));
                // the new exe has started: it deleted the .old, then asked for the manifest again
                Assert.True(Launch.Until(() => web.Count("/cdn/client/manifest.txt") == 2));
                Assert.False(File.Exists(Path.Combine(dir, "SharkOnline.exe.old")));
            }
            finally { Launch.Kill(dir); }
        }
    }

    [Fact]
    public void MismatchedDownloadOrUnreachableServerKeepsTheExe()
    {
        byte[] before = File.ReadAllBytes(Launch.Exe);
        string url;
        using (Upstream web = new Upstream())
        {
            url = web.Url;
            web.Files["/cdn/client/manifest.txt"] = Encoding.ASCII.GetBytes(new string('0', 64) + " SharkOnline.exe\n");
            web.Files["/cdn/client/SharkOnline.exe"] = new byte[] { 1, 2, 3 };
            // Run returns false after fetching the exe exactly once.
            Assert.False(Updater.Run(Path.GetTempPath(), url));
            Assert.Equal(1, web.Count("/cdn/client/SharkOnline.exe"));
        }
        // The listener is closed, so this run cannot reach the server at all.
        Assert.False(Updater.Run(Path.GetTempPath(), url));
        Assert.Equal(before, File.ReadAllBytes(Launch.Exe));
        // Neither failure replaced the exe or left a .old file beside it.
        Assert.False(File.Exists(Launch.Exe + ".old"));
    }
}
