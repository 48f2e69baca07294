/*
 * Serves the update feed to CheckForUpdates through a local proxy. The static constructor starts a
 * listener on a free loopback port and sets https_proxy to it before any test sends a request.
 * ServeAsync then answers each tunnelled request from the static fields _feed and
 * _languageFeedMissing. Tests set these fields before each check, so the fields are state shared
 * between the tests and the server tasks.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using TopologyCheckerUI.Utilities;
using TopologyCheckerUI.ViewModel;

namespace TopologyCheckerUI.Tests;

/// <summary>
/// The update check against a proxy on 127.0.0.1 that answers CONNECT and serves the feed over TLS
/// for the update host; the README's test command trusts its certificate through SSL_CERT_FILE.
/// </summary>
public class UpdateCheckTests
{
    /// <summary>
    /// Newer is one major number above the installed version, so it counts as newer whatever that
    /// version is; Older, 0.1, counts as old only while the installed version is above it.
    /// </summary>
    private static readonly Version Installed = typeof(MainWindowViewModel).Assembly.GetName().Version!;
    private static readonly Version Older = new(0, 1);
    private static readonly Version Newer = new(Installed.Major + 1, 2, 3);
    /// <summary>
    /// The server task reads this on every request, so a test sets it before the check it is meant
    /// to serve.
    /// </summary>
    private static string _feed = "";
    private static bool _languageFeedMissing;

    static UpdateCheckTests()
    {
        var dataFolder = Path.Combine(AppContext.BaseDirectory, "Data");
        var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(dataFolder, "update-host.pem"), Path.Combine(dataFolder, "update-host.key"));
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for the
        // proxy address.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Environment.SetEnvironmentVariable("https_proxy", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        // The accept loop runs for the rest of the test process; each client is served without
        // await, so the loop goes straight back to accepting and requests can overlap.
        _ = Task.Run(async () =>
        {
            while (true)
                _ = ServeAsync(await listener.AcceptTcpClientAsync(), certificate);
        });
    }

    private static async Task ServeAsync(TcpClient client, X509Certificate2 certificate)
    {
        using (client)
        {
            var stream = client.GetStream();
            // Only a CONNECT for the update host on port 443 is served; for any other request the
            // connection is closed without an answer.
            if (!(await ReadHeaderAsync(stream)).StartsWith("CONNECT www.lorvinor.example:443 "))
                return;
            // After the 200 reply the client starts its TLS handshake on the same socket, and
            // SslStream answers it as the server.
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
            using var tls = new SslStream(stream);
            await tls.AuthenticateAsServerAsync(certificate);
            // The language-specific feed answers at once, the neutral one a little later.
            var languageFeed = (await ReadHeaderAsync(tls)).Contains("/updateinfo-");
            if (!languageFeed)
                await Task.Delay(300);
            // Only the language feed can be missing; the neutral feed always returns _feed, which
            // the fallback test relies on.
            var missing = languageFeed && _languageFeedMissing;
            var body = Encoding.UTF8.GetBytes(missing ? "" : _feed);
            // Content-Length and Connection: close tell the client exactly how much body to read
            // and that the socket ends after it.
            await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {(missing ? "404 Not Found" : "200 OK")}\r\nContent-Type: application/atom+xml\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            await tls.WriteAsync(body);
        }
    }

    private static async Task<string> ReadHeaderAsync(Stream stream)
    {
        var header = new StringBuilder();
        var buffer = new byte[1];
        // Reads one byte at a time, so nothing past the blank line is taken from the stream; this
        // leaves the TLS handshake that follows CONNECT for SslStream to read, and end of stream
        // returns whatever has come so far.
        while (!header.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(buffer) == 1)
            header.Append((char)buffer[0]);
        return header.ToString();
    }

    /// <summary>
    /// One Atom entry per version: the enclosure link carries the download URL and its length of
    /// 4711, the related link carries the release notes, and the version appears in title, id and
    /// appsyn:version.
    /// </summary>
    private static string Entry(Version version) => $"""
          <entry>
            <title>Version {version}</title><id>urn:topologychecker:{version}</id><updated>2026-12-01T00:00:00Z</updated>
            <link rel="enclosure" href="https://www.lorvinor.example/download/setup-{version}.exe" length="4711" />
            <link rel="related" href="https://www.lorvinor.example/notes/{version}.html" />
            <content type="text">What is new in {version}</content>
            <appsyn:version>{version}</appsyn:version>
          </entry>
        """;

    /// <summary>
    /// Wraps the entries in the Atom and appsyn namespaces; an empty version list gives a feed with
    /// no entry.
    /// </summary>
    private static string Feed(params Version[] versions) => $"""
        <feed xmlns="http://www.w3.org/2005/Atom" xmlns:appsyn="http://appsyndication.org/2006/appsyn">
          <title>Updates</title><id>urn:topologychecker</id><updated>2026-12-01T00:00:00Z</updated>
        {string.Concat(versions.Select(Entry))}
        </feed>
        """;

    [Fact]
    public async Task NewerVersionIsOfferedAndOlderOnesAreNot()
    {
        var main = new MainWindowViewModel(new ServiceCollection().BuildServiceProvider());

        // The older version comes first in the feed, and the newer one must still be chosen.
        _feed = Feed(Older, Newer);
        main.UpdateInfo = await CheckForUpdates.LookForUpdatesAsync();

        Assert.True(main.IsUpdateAvailable);
        Assert.True(main.IsUpdateReleaseNotesAvailable);
        Assert.True(main.IsUpdateDownloadAvailable);
        Assert.Equal(Newer, main.UpdateInfo!.Version);
        Assert.Equal($"https://www.lorvinor.example/download/setup-{Newer}.exe", main.UpdateInfo.Url);
        Assert.Equal($"https://www.lorvinor.example/notes/{Newer}.html", main.UpdateInfo.ReleaseNotesUrl);
        Assert.Equal(4711, main.UpdateInfo.Size);
        Assert.Equal($"What is new in {Newer}", main.UpdateInfo.Content);

        // With only an older version the check returns null, and the view model's update flags
        // fall back to false.
        _feed = Feed(Older);
        main.UpdateInfo = await CheckForUpdates.LookForUpdatesAsync();

        Assert.Null(main.UpdateInfo);
        Assert.False(main.IsUpdateAvailable);
        Assert.False(main.IsUpdateDownloadAvailable);
    }

    [Fact]
    public async Task NeutralFeedIsUsedWhenTheLanguageFeedIsMissing()
    {
        _feed = Feed(Older, Newer);
        _languageFeedMissing = true;
        // The flag is static and shared with the server task, so finally resets it even when the
        // assertion fails; otherwise later checks would get a 404 for the language feed.
        try
        {
            Assert.Equal(Newer, (await CheckForUpdates.LookForUpdatesAsync())?.Version);
        }
        finally
        {
            _languageFeedMissing = false;
        }
    }
}
