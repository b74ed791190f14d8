using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace LineageStatusMonitor;

/// <summary>
/// Version rules and the web requests of the update check and download.
/// </summary>
public static class UpdateChecker
{
    /// <summary>
    /// The running build's version in three parts, so it compares equal to a manifest "1.2.3".
    /// </summary>
    public static readonly Version Current = NormalizeVersion(typeof(UpdateChecker).Assembly.GetName().Version!.ToString());

    /// <summary>
    /// Parses a version and drops a zero fourth part and fills a missing third, so the file
    /// version "1.2.3.0" equals "1.2.3". Throws when the text is not a version.
    /// </summary>
    public static Version NormalizeVersion(string? text)
    {
        var version = Version.Parse(text ?? throw new FormatException("缺少版本號。"));
        return version.Revision > 0 ? version : new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
    }

    /// <summary>
    /// Reads the release manifest at url; its keys are camelCase.
    /// </summary>
    public static async Task<ReleaseManifest> Fetch(string url)
    {
        using var client = CreateClient(TimeSpan.FromSeconds(20));
        var json = await client.GetStringAsync(url);
        return JsonSerializer.Deserialize<ReleaseManifest>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))
               ?? throw new InvalidDataException("更新資訊內容為空。");
    }

    /// <summary>
    /// Only absolute http or https addresses are handed to the browser, never a file or script
    /// link.
    /// </summary>
    public static Uri LinkUri(string url)
    {
        var uri = new Uri(url, UriKind.Absolute);
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            throw new InvalidDataException("更新連結不是網頁位址。");
        return uri;
    }

    /// <summary>
    /// The package address, https only. A Drive share link (/file/d/&lt;id&gt;/view) opens a
    /// preview page, so it is turned into the direct download form of the same file.
    /// </summary>
    public static Uri PackageUri(string downloadUrl)
    {
        var uri = new Uri(downloadUrl, UriKind.Absolute);
        if (uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("更新下載連結必須使用HTTPS。");
        var share = Regex.Match(uri.AbsolutePath, @"\A/file/d/([A-Za-z0-9_-]+)(?:/|\z)");
        if (uri.Host.Equals("drive.google.com", StringComparison.OrdinalIgnoreCase) && share.Success)
            return new Uri("https://drive.google.com/uc?export=download&id=" + share.Groups[1].Value);
        return uri;
    }

    public static HttpClient CreateClient(TimeSpan timeout) => new() { Timeout = timeout };

    /// <summary>
    /// Sends the GET over https only and returns once the headers arrive, so the caller streams
    /// the body. Redirects are followed by the client, which never leaves https for http.
    /// </summary>
    public static Task<HttpResponseMessage> GetTrustedResponse(HttpClient client, Uri uri, CancellationToken cancellation)
    {
        if (uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("更新下載連結必須使用HTTPS。");
        return client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellation);
    }
}
