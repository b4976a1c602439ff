/*
 * These tests run CacheProxy against an Upstream server on loopback over real HTTP through
 * Launch.Fetch, then check what Upstream received. The first covers keeping a copy, revalidating
 * it and serving it once the server is gone. The second checks that some paths are never kept. The
 * third checks that POST bodies, Referer, redirects and cookies pass through, and that config.xml
 * is rewritten.
 */
using System.Net;
using System.Text;
using Xunit;

public class CacheProxyTests
{
    [Fact]
    public void KeepsRevalidatesAndServesKeptCopyWhileServerIsDown()
    {
        Upstream web = new Upstream();
        web.Files["/cdn/a.swf"] = Encoding.ASCII.GetBytes("asset");
        CacheProxy proxy = new CacheProxy(web.Url);
        // Nothing is kept yet, so this first request reaches the server with no If-Modified-Since.
        Assert.Equal("200 asset", Launch.Fetch(proxy.Origin + "/cdn/a.swf"));
        Assert.Null(web.Last("/cdn/a.swf").Headers["If-Modified-Since"]);
        // The query string still maps to the kept copy. The proxy sends If-Modified-Since,
        // Upstream answers 304, and the client still gets 200 with the kept body.
        Assert.Equal("200 asset", Launch.Fetch(proxy.Origin + "/cdn/a.swf?v=2")); // the server answered 304
        Assert.NotNull(web.Last("/cdn/a.swf").Headers["If-Modified-Since"]);
        // Closing the listener makes the server unreachable for the remaining fetches.
        web.Dispose();
        Assert.Equal("200 asset", Launch.Fetch(proxy.Origin + "/cdn/a.swf"));
        // A path that was never kept has nothing to fall back on, so the result is 502 with an
        // empty body.
        Assert.Equal("502 ", Launch.Fetch(proxy.Origin + "/cdn/b.swf"));
    }

    [Fact]
    public void NeverKeepsExcludedPaths()
    {
        // These cover a path outside /cdn and several /cdn files that must be refetched every
        // time.
        string[] paths = { "/cdn/map.dat", "/cdn/language/tr.xml", "/cdn/tempinfos.xml", "/cdn/loading.swf", "/cdn/img/background.jpg", "/game/a.swf" };
        using (Upstream web = new Upstream())
        {
            foreach (string path in paths) web.Files[path] = Encoding.ASCII.GetBytes(path);
            CacheProxy proxy = new CacheProxy(web.Url);
            foreach (string path in paths)
            {
                Assert.Equal("200 " + path, Launch.Fetch(proxy.Origin + path));
                Assert.Equal("200 " + path, Launch.Fetch(proxy.Origin + path));
                // The second fetch carries no If-Modified-Since, which shows that no copy was kept
                // after the first.
                Assert.Null(web.Last(path).Headers["If-Modified-Since"]);
            }
        }
    }

    [Fact]
    public void ForwardsPostRedirectAndCookieAndPointsConfigAtProxy()
    {
        using (Upstream web = new Upstream())
        {
            web.Files["/login"] = Encoding.ASCII.GetBytes("ok");
            web.Files["/config.xml"] = Encoding.ASCII.GetBytes("<TEMPLATE_PATH value=\"" + web.Url + "/t/\" /><ResourcePath value=\"" + web.Url + "/cdn/\" />");
            CacheProxy proxy = new CacheProxy(web.Url);

            // The Referer is given in the proxy's origin.
            Assert.Equal("200 ok", Launch.Fetch(proxy.Origin + "/login", "user=a&pass=b", proxy.Origin + "/cdn/loading.swf"));
            Upstream.Seen login = web.Last("/login");
            Assert.Equal("POST", login.Method);
            Assert.Equal("user=a&pass=b", login.Body);
            // The server sees the Referer in its own origin, so the proxy rewrites it.
            Assert.Equal(web.Url + "/cdn/loading.swf", login.Headers["Referer"]);

            web.Moved["/enter"] = "/lobby";
            HttpWebRequest enter = (HttpWebRequest)WebRequest.Create(proxy.Origin + "/enter");
            // Turning off redirects lets the test inspect the 302 itself. Upstream has no file for
            // /lobby.
            enter.AllowAutoRedirect = false;
            using (HttpWebResponse moved = (HttpWebResponse)enter.GetResponse())
            {
                Assert.Equal(302, (int)moved.StatusCode);
                // Location still names the server's origin, so the proxy passes it on unchanged.
                Assert.Equal(web.Url + "/lobby", moved.Headers["Location"]);
                Assert.Equal("session=1; Expires=Wed, 21 Oct 2027 07:28:00 GMT", moved.Headers["Set-Cookie"]);
            }

            // Both server URLs inside config.xml come back pointing at the proxy's origin.
            Assert.Equal("200 <TEMPLATE_PATH value=\"" + proxy.Origin + "/t/\" /><ResourcePath value=\"" + proxy.Origin + "/cdn/\" />",
                         Launch.Fetch(proxy.Origin + "/config.xml"));
        }
    }
}
