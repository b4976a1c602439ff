/*
 * Runs a loopback HTTP server that forwards each request to the upstream server and keeps GET
 * responses for most /cdn/ paths on disk. The constructor picks a writable cache folder, binds a
 * free local port and starts a background accept thread. Each connection goes to the thread pool,
 * where Handle parses one request and revalidates any cached copy with If-Modified-Since. It then
 * answers through WriteResponse and closes the connection. When the upstream call fails, a cached
 * copy is served if one exists, otherwise a 502. The static Active flag and the Served event are
 * shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// Localhost asset cache.
///
/// The Flash client is then pointed at http://127.0.0.1:&lt;port&gt; instead of the
/// real server. Cache-eligible GETs (game CDN artwork, audio, data) are served from
/// disk after the first download and revalidated with If-Modified-Since afterwards.
/// Everything else is forwarded to the real server.
/// </summary>
internal sealed class CacheProxy
{
    /// <summary>
    /// Static, so it is shared by every instance; the constructor sets it once the listener is
    /// bound and the accept thread is about to start.
    /// </summary>
    public static bool Active;        // true once a proxy has been started
    /// <summary>
    /// Raised after each response is written, with the request path minus its query string;
    /// exceptions from handlers are swallowed.
    /// </summary>
    public static event Action<string> Served;

    private readonly string _upstream;     // scheme and authority of the server
    private readonly string _upHostPort;   // authority only
    private readonly string _dir;
    private readonly TcpListener _listener;
    public readonly int Port;

    public string Origin { get { return "http://127.0.0.1:" + Port; } }
    public string Dir { get { return _dir; } }

    public CacheProxy(string web)
    {
        Uri w = new Uri(web);
        _upstream = w.GetLeftPart(UriPartial.Authority);
        _upHostPort = w.Authority;
        _dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "SharkOnline", "cache", w.Host + "_" + w.Port);
        // The empty probe file tests that the folder is writable; if creating or writing fails,
        // the cache moves beside the executable, and a failure there escapes the constructor.
        try { Directory.CreateDirectory(_dir); File.WriteAllText(Path.Combine(_dir, ".yazilabilir"), ""); }
        catch { _dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "onbellek", w.Host + "_" + w.Port); Directory.CreateDirectory(_dir); }

        // Port 0 lets the OS choose a free port, which is read back once Start has bound it.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;

        Active = true;
        // Raises the framework's small per-host connection limit to at least 32, so forwarded
        // requests running in parallel on the thread pool are not queued behind each other.
        ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 32);

        Thread t = new Thread(AcceptLoop) { IsBackground = true, Name = "cache-proxy" };
        t.Start();
    }

    private void AcceptLoop()
    {
        while (true)
        {
            TcpClient cli;
            // Any exception from accepting, such as after the listener is stopped, ends the loop
            // and the thread.
            try { cli = _listener.AcceptTcpClient(); }
            catch { break; }
            // One request per connection: the client is closed after Handle returns or throws, and
            // the Connection: close header in WriteResponse matches this.
            ThreadPool.QueueUserWorkItem(delegate { try { Handle(cli); } catch { } finally { try { cli.Close(); } catch { } } });
        }
    }

    /// <summary>
    /// Each byte becomes one char, so only single-byte header text decodes as sent; CR is dropped
    /// and LF ends the line.
    /// </summary>
    private static string ReadLine(Stream s)
    {
        StringBuilder sb = new StringBuilder();
        int b;
        while ((b = s.ReadByte()) != -1)
        {
            if (b == '\n') break;
            if (b != '\r') sb.Append((char)b);
        }
        // Null only when the stream ended before any byte; a blank line returns "", which ends the
        // header loop in Handle.
        return (b == -1 && sb.Length == 0) ? null : sb.ToString();
    }

    private void Handle(TcpClient cli)
    {
        // A client that stalls for 30 seconds makes the read throw, which the AcceptLoop delegate
        // swallows.
        cli.ReceiveTimeout = 30000;
        NetworkStream s = cli.GetStream();
        string first = ReadLine(s);
        if (string.IsNullOrEmpty(first)) return;
        // "GET /cdn/a.png?v=3 HTTP/1.1" gives method "GET" and path "/cdn/a.png?v=3".
        string[] rl = first.Split(' ');
        if (rl.Length < 2) return;
        string method = rl[0], path = rl[1];

        List<KeyValuePair<string, string>> hdrs = new List<KeyValuePair<string, string>>();
        int contentLength = 0;
        string ln;
        while (!string.IsNullOrEmpty(ln = ReadLine(s)))
        {
            int colon = ln.IndexOf(':');
            if (colon <= 0) continue;
            string name = ln.Substring(0, colon).Trim();
            string value = ln.Substring(colon + 1).Trim();
            // TryParse leaves contentLength at 0 when the value is not a number, so no body is
            // read.
            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) int.TryParse(value, out contentLength);
            hdrs.Add(new KeyValuePair<string, string>(name, value));
        }
        byte[] body = new byte[contentLength];
        int got = 0;
        while (got < contentLength)
        {
            int n = s.Read(body, got, contentLength - got);
            // Stops early if the client closes before sending the whole body.
            if (n <= 0) break;
            got += n;
        }

        // The query is dropped from the key, so "/cdn/a.png?v=3" and "/cdn/a.png?v=4" share one
        // cache entry.
        string key = path.Split('?')[0];
        string lower = key.ToLowerInvariant();
        bool cacheable = method == "GET"
            && lower.StartsWith("/cdn/")
            && !lower.EndsWith(".dat")
            && !lower.Contains("language")
            && !lower.EndsWith("tempinfos.xml")
            && !lower.EndsWith("/loading.swf")
            && !lower.EndsWith("background.jpg");

        string hash = null, file = null, meta = null;
        if (cacheable)
        {
            // The key is the SHA-1 of the lowercased path as 40 uppercase hex digits; a hash
            // starting "3F" is stored under the "3F" subfolder, with its metadata beside it in a
            // ".meta" file.
            using (SHA1 sha = SHA1.Create()) hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(lower))).Replace("-", "");
            file = Path.Combine(_dir, hash.Substring(0, 2), hash);
            meta = file + ".meta";
        }
        string cachedDate = null, cachedType = null;
        if (cacheable && File.Exists(file) && File.Exists(meta))
        {
            // The metadata holds Last-Modified on the first line and the content type on the
            // second; a file with fewer lines leaves the entry unused.
            string[] metaLines = File.ReadAllLines(meta);
            if (metaLines.Length >= 2) { cachedDate = metaLines[0]; cachedType = metaLines[1]; }
        }

        HttpWebResponse resp = null;
        WebHeaderCollection upHeaders = null;
        int status;
        string ctype;
        byte[] data;
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_upstream + path);
            req.Method = method;
            // Redirects go back to the client as they are, with their Location header, instead of
            // being followed here.
            req.AllowAutoRedirect = false;
            req.Timeout = 60000;
            req.ReadWriteTimeout = 60000;
            req.KeepAlive = true;
            // Bodies arrive decompressed, which is why the client's Accept-Encoding is not
            // forwarded and WriteResponse drops Content-Encoding.
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            foreach (KeyValuePair<string, string> h in hdrs)
            {
                string n = h.Key.ToLowerInvariant();
                // The client's own If-Modified-Since is dropped, so only the cache's stored date
                // is ever sent upstream.
                if (n == "host" || n == "connection" || n == "content-length" || n == "accept-encoding"
                    || n == "proxy-connection" || n == "if-modified-since" || n == "keep-alive") continue;
                try
                {
                    // Restricted headers must be set through these properties; any header the
                    // request still refuses is skipped by the empty catch.
                    if (n == "content-type") req.ContentType = h.Value;
                    else if (n == "user-agent") req.UserAgent = h.Value;
                    else if (n == "accept") req.Accept = h.Value;
                    else if (n == "referer") req.Referer = h.Value.Replace(Origin, _upstream);
                    else req.Headers[h.Key] = h.Value;
                }
                catch { }
            }
            // The stored Last-Modified text is parsed as UTC.
            if (cachedDate != null) req.IfModifiedSince = DateTime.Parse(cachedDate, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

            if (contentLength > 0)
            {
                req.ContentLength = contentLength;
                using (Stream rs = req.GetRequestStream()) rs.Write(body, 0, contentLength);
            }

            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException we) { resp = we.Response as HttpWebResponse; if (resp == null) throw; }

            status = (int)resp.StatusCode;
            ctype = resp.ContentType;
            upHeaders = resp.Headers;
            if (status == 304 && cachedDate != null)
            {
                // A 304 for a cached entry is turned into a 200 carrying the disk copy and its
                // stored content type.
                status = 200; ctype = cachedType;
                data = File.ReadAllBytes(file);
            }
            else
            {
                using (Stream rs = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    rs.CopyTo(ms);
                    data = ms.ToArray();
                }

                string lastMod = resp.Headers[HttpResponseHeader.LastModified];
                // Only a 200 with a non-empty body and a Last-Modified header is stored, since
                // revalidation needs that date.
                if (cacheable && status == 200 && !string.IsNullOrEmpty(lastMod) && data.Length > 0)
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        // The body is written to a .tmp file first, then swapped in; metadata
                        // follows, and any failure here is ignored so the response is still sent.
                        File.WriteAllBytes(file + ".tmp", data);
                        if (File.Exists(file)) File.Replace(file + ".tmp", file, null); // readers never find it missing
                        else File.Move(file + ".tmp", file);
                        File.WriteAllLines(meta, new string[] { lastMod, ctype ?? "application/octet-stream" });
                    }
                    catch { }
                }

                // The key is lowercased and has no query, so "/Config.xml?x=1" matches as well;
                // the rewritten file is not cached because it is outside /cdn/.
                if (lower == "/config.xml")
                {
                    // point the client's asset / language lookups back at us
                    string xml = Encoding.UTF8.GetString(data);
                    xml = Regex.Replace(xml, "(<(?:TEMPLATE_PATH|ResourcePath)[^>]*value=\")http://" + Regex.Escape(_upHostPort) + "/",
                                        "${1}" + Origin + "/");
                    data = Encoding.UTF8.GetBytes(xml);
                }
            }
        }
        catch
        {
            // Any failure in the upstream exchange serves the cached copy as a 200 if one was
            // found; otherwise the client gets an empty 502.
            if (cachedDate != null) { status = 200; ctype = cachedType; data = File.ReadAllBytes(file); }
            else { WriteResponse(s, 502, "text/plain", new byte[0], null); return; }
        }
        finally { if (resp != null) resp.Close(); }

        WriteResponse(s, status, ctype, data, upHeaders);
        try { Action<string> h = Served; if (h != null) h(key); } catch { }
    }

    private static void WriteResponse(Stream s, int status, string ct, byte[] data, WebHeaderCollection upHeaders)
    {
        // Any status other than 200 gets the reason phrase "X".
        string head = "HTTP/1.1 " + status + " " + (status == 200 ? "OK" : "X")
                      + "\r\nContent-Type: " + (string.IsNullOrEmpty(ct) ? "application/octet-stream" : ct)
                      + "\r\nContent-Length: " + data.Length;
        // the server's own headers (Location, Set-Cookie, ...) but those written here or for one hop
        if (upHeaders != null)
            for (int i = 0; i < upHeaders.Count; i++) // by index: each Set-Cookie stays whole
            {
                string name = upHeaders.GetKey(i), n = name.ToLowerInvariant();
                // Content-Encoding is dropped because the body was already decompressed, and
                // Access-Control-Allow-Origin is dropped because a wildcard one is added below.
                if (n == "content-type" || n == "content-length" || n == "content-encoding" || n == "transfer-encoding"
                    || n == "connection" || n == "keep-alive" || n == "access-control-allow-origin") continue;
                foreach (string value in upHeaders.GetValues(i)) head += "\r\n" + name + ": " + value;
            }
        head += "\r\nAccess-Control-Allow-Origin: *\r\nConnection: close\r\n\r\n";
        byte[] h = Encoding.ASCII.GetBytes(head);
        s.Write(h, 0, h.Length);
        s.Write(data, 0, data.Length);
        s.Flush();
    }
}
