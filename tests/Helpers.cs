using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The windows and processes share one display, one data folder and the output's web.txt.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The game's web server as a test serves it on 127.0.0.1: Files with Last-Modified, 304 to If-Modified-Since, Moved as a redirect that sets a cookie.</summary>
internal sealed class Upstream : IDisposable
{
    internal sealed class Seen { public string Method, Path, Body; public System.Collections.Specialized.NameValueCollection Headers; }

    private readonly HttpListener _listener = new HttpListener();
    private readonly List<Seen> _seen = new List<Seen>();
    public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    public readonly Dictionary<string, string> Moved = new Dictionary<string, string>();
    public readonly string Url;

    public Upstream()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext c;
            try { c = _listener.GetContext(); } catch { return; }
            Seen seen = new Seen { Method = c.Request.HttpMethod, Path = c.Request.Url.AbsolutePath, Headers = c.Request.Headers, Body = new StreamReader(c.Request.InputStream).ReadToEnd() };
            lock (_seen) _seen.Add(seen);
            byte[] data;
            string moved;
            if (Moved.TryGetValue(seen.Path, out moved)) { c.Response.AppendHeader("Set-Cookie", "session=1; Expires=Wed, 21 Oct 2027 07:28:00 GMT"); c.Response.Redirect(Url + moved); }
            else if (!Files.TryGetValue(seen.Path, out data)) c.Response.StatusCode = 404;
            else if (seen.Headers["If-Modified-Since"] != null) c.Response.StatusCode = 304;
            else
            {
                c.Response.Headers["Last-Modified"] = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToString("R");
                c.Response.OutputStream.Write(data, 0, data.Length);
            }
            c.Response.Close();
        }
    }

    public int Count(string path) { lock (_seen) return _seen.Count(s => s.Path == path); }
    public Seen Last(string path) { lock (_seen) return _seen.Last(s => s.Path == path); }
    public void Dispose() { _listener.Close(); }
}

internal static class Launch
{
    public static readonly string Exe = typeof(LauncherForm).Assembly.Location;

    /// <summary>Pumps this thread's window messages until the condition holds; false after 30 seconds.</summary>
    public static bool Until(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > 30) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    /// <summary>"status body" of a GET, or of a POST when post is given.</summary>
    public static string Fetch(string url, string post = null, string referer = null)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Referer = referer;
        if (post != null)
        {
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            byte[] body = Encoding.UTF8.GetBytes(post);
            using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
        }
        HttpWebResponse resp;
        try { resp = (HttpWebResponse)req.GetResponse(); }
        catch (WebException e) { resp = (HttpWebResponse)e.Response; }
        using (resp)
        using (StreamReader r = new StreamReader(resp.GetResponseStream())) return (int)resp.StatusCode + " " + r.ReadToEnd();
    }

    /// <summary>A copy of the built exe in a folder of its own, with web.txt when web is given.</summary>
    public static string CopyExe(string web)
    {
        string dir = Path.Combine(Embedded.DataDir, "runs", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.Copy(Exe, Path.Combine(dir, "SharkOnline.exe"));
        if (web != null) File.WriteAllText(Path.Combine(dir, "web.txt"), web);
        return dir;
    }

    /// <summary>Starts the copy as a player does, its data folder inside its own.</summary>
    public static Process Start(string dir)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(dir, "SharkOnline.exe")) { UseShellExecute = false };
        start.EnvironmentVariables["XDG_DATA_HOME"] = dir;
        return Process.Start(start);
    }

    /// <summary>Ends every process whose command line names the pattern.</summary>
    public static void Kill(string pattern)
    {
        Process.Start(new ProcessStartInfo("pkill", "-f " + pattern) { UseShellExecute = false }).WaitForExit();
    }
}
