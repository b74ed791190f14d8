/*
 * Covers UpdateChecker's network-facing helpers. These are fetching a manifest over HTTP from a
 * one-shot loopback HttpListener, normalizing version strings, and turning user-supplied addresses
 * into package and link URIs. Fetch runs alongside the listener task, which answers a single
 * request and closes the response.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using LineageStatusMonitor;
using Xunit;

namespace LineageStatusMonitor.Tests;

public class UpdateTests
{
    [Fact]
    public async Task FetchReadsTheRemoteManifestFromALoopbackServer()
    {
        // A free loopback port, then one canned answer in the remote manifest's camelCase form.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free port; the listener is stopped at once so that
        // HttpListener can bind that port.
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var prefix = $"http://{IPAddress.Loopback}:{port}/";
        using var server = new HttpListener();
        server.Prefixes.Add(prefix);
        server.Start();
        // Answers exactly one request. Awaiting this task after Fetch surfaces any exception
        // thrown on the server side.
        var answer = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            var body = Encoding.UTF8.GetBytes("{\"version\":\"9.1.0\",\"sha256\":\"" + new string('a', 64) +
                "\",\"size\":1234,\"notes\":\"說明\",\"downloadUrl\":\"https://example.invalid/p.zip\",\"isLocal\":true}");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });

        var release = await UpdateChecker.Fetch(prefix + "latest.json");
        await answer;

        // The camelCase names in the canned body map onto the manifest's members.
        Assert.Equal(("9.1.0", 1234L, "說明", "https://example.invalid/p.zip"), (release.Version, release.Size, release.Notes, release.DownloadUrl));
        Assert.Equal(new string('a', 64), release.Sha256);
        // A remote manifest cannot pass itself off as a package already in the updates folder.
        Assert.False(release.IsLocal);
    }

    [Fact]
    public void NormalizeVersionMatchesFileVersionsToManifestVersions()
    {
        Assert.Equal(UpdateChecker.NormalizeVersion("1.2.3"), UpdateChecker.NormalizeVersion("1.2.3.0"));
        Assert.Equal(new Version(1, 2, 0), UpdateChecker.NormalizeVersion("1.2"));
        Assert.True(UpdateChecker.NormalizeVersion("1.2.3.4") > UpdateChecker.NormalizeVersion("1.2.3"));
        Assert.Equal(UpdateChecker.Current, UpdateChecker.NormalizeVersion(UpdateChecker.Current.ToString(3)));
        Assert.ThrowsAny<Exception>(() => UpdateChecker.NormalizeVersion("最新"));
        Assert.ThrowsAny<Exception>(() => UpdateChecker.NormalizeVersion(null));
    }

    [Fact]
    public async Task PackageAndLinkAddressesAcceptOnlyWebLinks()
    {
        // A Drive share link is rewritten to its direct-download form, keeping the file id Ab_1-x.
        Assert.Equal("https://drive.google.com/uc?export=download&id=Ab_1-x",
            UpdateChecker.PackageUri("https://drive.google.com/file/d/Ab_1-x/view?usp=sharing").AbsoluteUri);
        Assert.Equal("https://example.invalid/p.zip", UpdateChecker.PackageUri("https://example.invalid/p.zip").AbsoluteUri);
        Assert.ThrowsAny<Exception>(() => UpdateChecker.PackageUri("http://example.invalid/p.zip"));
        Assert.ThrowsAny<Exception>(() => UpdateChecker.PackageUri(""));
        using var client = new HttpClient();
        // Fetching a response directly also refuses plain http.
        await Assert.ThrowsAnyAsync<Exception>(() => UpdateChecker.GetTrustedResponse(client, new Uri("http://example.invalid/p.zip"), CancellationToken.None));

        // LinkUri allows plain http, but not the file or javascript schemes.
        Assert.Equal("http://example.invalid/download", UpdateChecker.LinkUri("http://example.invalid/download").AbsoluteUri);
        Assert.ThrowsAny<Exception>(() => UpdateChecker.LinkUri("file:///C:/Windows/notepad.exe"));
        Assert.ThrowsAny<Exception>(() => UpdateChecker.LinkUri("javascript:alert(1)"));
    }
}
