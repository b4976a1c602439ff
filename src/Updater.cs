using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;

/// <summary>
/// Self-update against the web server's /cdn/client/ directory.
/// manifest.txt lists "&lt;sha256&gt; &lt;filename&gt;" lines; the entry for this exe is
/// applied by renaming the running exe aside (Windows cannot overwrite a running exe)
/// and starting the new copy.
/// </summary>
internal static class Updater
{
    private static string SelfPath { get { return typeof(Updater).Assembly.Location; } }

    /// <summary>Delete a stale file left over from a previous update.</summary>
    public static void Cleanup()
    {
        try
        {
            string old = SelfPath + ".old";
            if (File.Exists(old)) File.Delete(old);
        }
        catch { }
    }

    private static byte[] Get(string url, int timeoutMs)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
        // no-cache together with the ticks query keeps intermediate caches from serving a stale
        // manifest or exe.
        req.Headers[HttpRequestHeader.CacheControl] = "no-cache";
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        using (Stream rs = resp.GetResponseStream())
        using (MemoryStream ms = new MemoryStream())
        {
            rs.CopyTo(ms);
            return ms.ToArray();
        }
    }

    private static string Sha256(byte[] b)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>True when a newer exe was staged; the caller must restart immediately.</summary>
    public static bool Run(string dir, string web)
    {
        string baseUrl = web + "/cdn/client/";
        bool selfUpdated = false;
        try
        {
            // The short 4 s timeout keeps an offline start quick; the exe download itself gets 120
            // s.
            string manifest = System.Text.Encoding.UTF8.GetString(Get(baseUrl + "manifest.txt?t=" + DateTime.UtcNow.Ticks, 4000));
            string self = SelfPath;

            foreach (string raw in manifest.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int sp = line.IndexOf(' ');
                if (sp <= 0) continue;
                string hash = line.Substring(0, sp).Trim().ToLowerInvariant();
                string name = line.Substring(sp + 1).Trim();
                // Names containing separators, a drive colon or ".." are skipped, so an entry can
                // only name a file in the exe's own folder.
                if (name.Length == 0 || name.IndexOfAny(new char[] { '/', '\\', ':' }) >= 0 || name.Contains("..")) continue;

                bool isSelf = name.Equals("SharkOnline.exe", StringComparison.OrdinalIgnoreCase);
                if (!isSelf) continue;

                // Both hashes are lowercase hex, so plain string equality is enough.
                if (File.Exists(self) && Sha256(File.ReadAllBytes(self)) == hash) continue;

                byte[] data = Get(baseUrl + Uri.EscapeDataString(name) + "?t=" + DateTime.UtcNow.Ticks, 120000);
                if (Sha256(data) != hash) continue; // corrupt download — keep old file

                string old = self + ".old";
                // File.Move fails when the target exists, so a leftover .old must go first.
                if (File.Exists(old)) File.Delete(old);
                File.Move(self, old);               // frees the name while we're running
                try { File.WriteAllBytes(self, data); }
                catch { File.Delete(self); File.Move(old, self); throw; } // put the running exe back
                selfUpdated = true;
            }

            if (selfUpdated)
            {
                Process.Start(new ProcessStartInfo(self) { UseShellExecute = false, WorkingDirectory = dir });
                return true;
            }
        }
        catch { /* offline — play with what's already there */ }
        return false;
    }
}
