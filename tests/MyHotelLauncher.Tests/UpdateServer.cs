/*
 * Serves fixed release files over HTTP for the tests. Url is set by a static initializer, so its
 * first use starts an HttpListener on a free loopback port. A background thread answers requests
 * from an in-memory table. Both the test process and the launchers it starts, through
 * MYHOTEL_UPDATE_SERVER, reach it.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

/// <summary>The update server of the tests, on 127.0.0.1: the front desk stand-in as the newest
/// stable version 4.2.0.0, a pilot 4.3.0.0 whose download arrives damaged, and an install link
/// that has expired (403).</summary>
internal static class UpdateServer
{
    public static readonly string Url = Start();

    private static string Start()
    {
        // Port 0 lets the system pick a free port; the listener is stopped at once so that
        // HttpListener can bind to it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        string folder = Path.Combine(Path.GetTempPath(), "myhotel-server-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        byte[] zip = File.ReadAllBytes(User.ZipIn(folder)), damaged = (byte[])zip.Clone();
        // Flips one byte in the middle. pilots.json still carries the intact zip's hash, so the
        // pilot download fails its check.
        damaged[damaged.Length / 2] ^= 0xFF;
        string sha;
        using (var sha256 = SHA256.Create()) sha = BitConverter.ToString(sha256.ComputeHash(zip)).Replace("-", "").ToLowerInvariant();
        var files = new Dictionary<string, byte[]>
        {
            ["/releases/frontdesk/latest.json"] = Encoding.UTF8.GetBytes("{ \"version\": \"4.2.0.0\", \"sha256\": \"" + sha + "\" }"),
            ["/releases/frontdesk/latest.zip"] = zip,
            ["/releases/frontdesk/pilots.json"] = Encoding.UTF8.GetBytes("[ { \"version\": \"4.3.0.0\", \"key\": \"releases/frontdesk/pilot.zip\", \"sha256\": \""
                + sha + "\", \"notes\": \"The new room plan.\\nTry it on one front desk first.\" } ]"),
            ["/releases/frontdesk/pilot.zip"] = damaged,
        };
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // A background thread, so its endless loop does not keep the test process alive.
        new Thread(() =>
        {
            while (true)
            {
                var c = listener.GetContext();
                string path = c.Request.Url.AbsolutePath;
                // Known paths get 200, any path ending in expired.zip gets 403, and everything
                // else gets 404.
                c.Response.StatusCode = files.ContainsKey(path) ? 200 : path.EndsWith("expired.zip") ? 403 : 404;
                if (files.TryGetValue(path, out byte[] body)) c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return url;
    }
}
