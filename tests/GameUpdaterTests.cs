/*
 * Runs the compiled program against a throwaway local HTTP server and checks the files it leaves
 * behind. Each test instance gets its own temp directory, which is both the served root and the
 * persistentDataPath. Run writes a version.json manifest, redirects stderr, and invokes the
 * program's entry point with the manifest URL. The tests then read results from ARK_FINAL and
 * inspect the captured error text.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Xunit;

public class GameUpdaterTests
{
    private readonly string host = Directory.CreateTempSubdirectory().FullName;
    private readonly string url;

    public GameUpdaterTests()
    {
        // Binding to port 0 makes the OS choose a free port. It is released at once and reused for
        // the HttpListener prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                // The URL path maps straight into the temp directory, so served files and the
                // ARK_FINAL install tree live side by side; anything absent answers 404.
                string path = host + context.Request.Url.AbsolutePath;
                if (File.Exists(path))
                {
                    context.Response.OutputStream.Write(File.ReadAllBytes(path));
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        });
    }

    private void Write(string name, string content)
    {
        new FileInfo(Path.Combine(host, name)).Directory.Create();
        File.WriteAllText(Path.Combine(host, name), content);
    }

    private string Read(string name) => File.ReadAllText(Path.Combine(host, "ARK_FINAL", name));

    private string Run(params (string name, string content)[] listed)
    {
        if (listed != null)
        {
            // Each entry maps a file name to the lowercase hex SHA-256 of its UTF-8 content, so a
            // listed hash can differ from what the server actually serves.
            Write("version.json", JsonConvert.SerializeObject(listed.ToDictionary(file => file.name,
                file => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(file.content))))));
        }
        var error = new StringWriter();
        // LogError in the stub writes to stderr, so the returned string collects every logged
        // error.
        Console.SetError(error);
        UnityEngine.Application.persistentDataPath = host;
        typeof(GameUpdater).Assembly.EntryPoint.Invoke(null, new object[] { new[] { url + "version.json" } });
        return error.ToString();
    }

    [Fact]
    public void DownloadsMissingAndDifferingFilesAndKeepsMatchingOnes()
    {
        Write("data/b.txt", "beta");
        Write("kept.txt", "served");
        Write("stale.txt", "new");
        Write("ARK_FINAL/kept.txt", "kept");
        Write("ARK_FINAL/stale.txt", "old");
        // kept.txt is listed with the hash of "kept", which matches the local copy, so the served
        // "served" must not replace it. The local stale.txt ("old") mismatches and must become
        // "new".
        Assert.Empty(Run(("data/b.txt", "beta"), ("kept.txt", "kept"), ("stale.txt", "new")));
        Assert.Equal("beta", Read("data/b.txt"));
        Assert.Equal("kept", Read("kept.txt"));
        Assert.Equal("new", Read("stale.txt"));
    }

    [Fact]
    public void LogsFailedFetchAndFailedDownload()
    {
        // With no manifest written, the version.json request gets a 404. The second run lists
        // missing.txt, which the server lacks, yet its local copy must survive.
        Assert.Contains("Failed to fetch update info", Run(null));
        Write("ARK_FINAL/missing.txt", "kept");
        Assert.Contains("Download failed", Run(("missing.txt", "gone")));
        Assert.Equal("kept", Read("missing.txt"));
    }
}
