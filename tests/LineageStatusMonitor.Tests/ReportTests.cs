/*
 * Exercises diagnostic report submission against an in-memory HttpMessageHandler rather than a
 * network. ReportSubmission.Create builds a size-capped JSON envelope with an id, and
 * ReportSubmitter posts it and counts the report as sent only on a matching confirmation. Other
 * tests cover how ReportSubmitter.Load reads an endpoint file beside the test binaries, and how
 * DiagnosticReport.Save writes non-finite numbers. The Server double asserts the method, address
 * and media type of every request, so a change in the request's shape fails inside the handler.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using LineageStatusMonitor;
using Xunit;

namespace LineageStatusMonitor.Tests;

public class ReportTests
{
    /// <summary>
    /// A .invalid host never resolves, so a request that bypassed the stub handler could not reach
    /// a real server.
    /// </summary>
    static readonly Uri Endpoint = new("https://reports.example.invalid/submit");

    /// <summary>Stands in for the report server: records each posted body and answers through a callback.</summary>
    sealed class Server(Func<JsonElement, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public readonly List<JsonElement> Posted = new();
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            // Checked inside the handler so that a wrong method, address or content type fails the
            // test at the moment of sending.
            Assert.Equal((HttpMethod.Post, Endpoint, "application/json"), (request.Method, request.RequestUri, request.Content.Headers.ContentType.MediaType));
            // Clone detaches the element from its JsonDocument, so the recorded body stays
            // readable after this method returns.
            var body = JsonDocument.Parse(await request.Content.ReadAsByteArrayAsync(cancel)).RootElement.Clone();
            Posted.Add(body);
            return answer(body);
        }
    }

    static HttpResponseMessage Reply(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    static HttpResponseMessage Accept(JsonElement posted)
        => Reply("{\"status\":\"accepted\",\"reportId\":\"" + posted.GetProperty("reportId").GetString() + "\"}");

    /// <summary>
    /// Each array argument becomes one role's sample list, and a null argument leaves that role
    /// null.
    /// </summary>
    static DiagnosticReport Report(params DiagnosticSample[][] roles)
        => new() { CreatedUtc = "2026-01-01T00:00:00Z", OperatingSystem = "test", Problem = "時間不正確", UserNotes = "說明", Roles = roles };

    /// <summary>
    /// Samples get ElapsedSeconds 0 to count-1, so tests can tell which ones survive truncation.
    /// eventLength pads the Event string to make the payload larger.
    /// </summary>
    static DiagnosticSample[] Samples(int count, int eventLength = 1)
        => Enumerable.Range(0, count).Select(i => new DiagnosticSample { ElapsedSeconds = i, Event = new string('x', eventLength) }).ToArray();

    [Fact]
    public async Task SubmitPostsTheReportAndTheServerConfirmsItsId()
    {
        var server = new Server(Accept);
        using var submitter = new ReportSubmitter(Endpoint, new HttpClient(server));
        var submission = ReportSubmission.Create(Report(Samples(3), Samples(1)));

        await submitter.SendAsync(submission, CancellationToken.None);

        var posted = Assert.Single(server.Posted);
        // The id in the posted body equals the submission's id and is 32 lowercase hex characters.
        Assert.Equal(submission.Id, posted.GetProperty("reportId").GetString());
        Assert.Matches("^[0-9a-f]{32}$", submission.Id);
        Assert.False(posted.GetProperty("diagnosticsTruncated").GetBoolean());
        var report = posted.GetProperty("diagnosticReport");
        Assert.Equal(("時間不正確", "說明", 3), (report.GetProperty("Problem").GetString(), report.GetProperty("UserNotes").GetString(), report.GetProperty("Roles")[0].GetArrayLength()));
    }

    [Fact]
    public void CreateHalvesEachRoleUntilTheEnvelopeFitsAndLeavesTheCallersReportAlone()
    {
        // Nine samples of 40 000 characters are far over 256 KiB; one halving keeps the last five.
        var report = Report(Samples(9, 40000), Samples(1), null);
        // Nine samples halved keep the newest five (elapsed 4 to 8), about 200 000 characters,
        // which fits under MaximumBytes. The one-sample role is not cut, and the null role comes
        // back as an empty array.
        var submission = ReportSubmission.Create(report);

        Assert.True(submission.DiagnosticsTruncated);
        Assert.True(submission.Payload.Length <= ReportSubmission.MaximumBytes);
        Assert.Equal(new double[] { 4, 5, 6, 7, 8 }, submission.Report.Roles[0].Select(s => s.ElapsedSeconds));
        Assert.Equal((1, 0), (submission.Report.Roles[1].Length, submission.Report.Roles[2].Length));
        Assert.True(JsonDocument.Parse(submission.Payload).RootElement.GetProperty("diagnosticsTruncated").GetBoolean());
        // Create works on a copy, so the caller's report still holds all nine samples.
        Assert.Equal(9, report.Roles[0].Length);

        // A report that fits is sent whole; one that no halving can shrink is refused.
        Assert.False(ReportSubmission.Create(Report(Samples(9))).DiagnosticsTruncated);
        // A single 300 000-character sample cannot be made smaller by halving, so Create throws
        // rather than build an oversized body.
        Assert.Throws<InvalidDataException>(() => ReportSubmission.Create(Report(Samples(1, 300000), Samples(1))));
    }

    [Fact]
    public async Task SendCountsOnlyAnAcceptedReplyWithThisIdAndARetryKeepsTheId()
    {
        var submission = ReportSubmission.Create(Report(Samples(2)));
        async Task<Exception> Send(Func<JsonElement, HttpResponseMessage> answer)
        {
            using var submitter = new ReportSubmitter(Endpoint, new HttpClient(new Server(answer)));
            return await Record.ExceptionAsync(() => submitter.SendAsync(submission, CancellationToken.None));
        }

        // Three kinds of reply are refused with InvalidDataException: an accepted reply with a
        // different id, a body that is not JSON, and a status other than accepted. Both HTTP 429
        // and 500 throw InvalidOperationException instead.
        Assert.IsType<InvalidDataException>(await Send(_ => Reply("{\"status\":\"accepted\",\"reportId\":\"" + Guid.NewGuid().ToString("N") + "\"}")));
        Assert.IsType<InvalidDataException>(await Send(_ => Reply("<html>ok</html>")));
        Assert.IsType<InvalidDataException>(await Send(_ => Reply("{\"status\":\"queued\",\"reportId\":\"" + submission.Id + "\"}")));
        var busy = await Send(_ => Reply("{}", HttpStatusCode.TooManyRequests));
        // The 429 message tells the user to retry with the same id, which the next block then
        // does.
        Assert.Contains("同編號重試", Assert.IsType<InvalidOperationException>(busy).Message);
        Assert.IsType<InvalidOperationException>(await Send(_ => Reply("{}", HttpStatusCode.InternalServerError)));

        // The retry after the 429 posts the same submission, so the server sees the same id.
        var server = new Server(Accept);
        using (var submitter = new ReportSubmitter(Endpoint, new HttpClient(server)))
            await submitter.SendAsync(submission, CancellationToken.None);
        Assert.Equal(submission.Id, server.Posted[0].GetProperty("reportId").GetString());

        // A disabled submitter never reaches the server.
        var unused = new Server(Accept);
        // A null endpoint gives a submitter that is not Ready; SendAsync throws before any request
        // is made.
        using var disabled = new ReportSubmitter(null, new HttpClient(unused));
        Assert.False(disabled.Ready);
        await Assert.ThrowsAsync<InvalidOperationException>(() => disabled.SendAsync(submission, CancellationToken.None));
        Assert.Empty(unused.Posted);
    }

    [Fact]
    public void LoadEnablesSendingOnlyForAnEnabledHttpsEndpointFile()
    {
        // The only test that touches catalog/report-endpoint.json beside the app.
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog", "report-endpoint.json");
        // Writes the given text to the endpoint file, or deletes the file when the text is null,
        // then reports whether a fresh Load turned sending on.
        bool Ready(string json)
        {
            if (json is null) File.Delete(path); else File.WriteAllText(path, json);
            using var submitter = ReportSubmitter.Load();
            return submitter.Ready;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Assert.False(Ready(null));
            Assert.True(Ready("{\"enabled\":true,\"endpoint\":\"" + Endpoint + "\"}"));
            using (var loaded = ReportSubmitter.Load()) Assert.Equal(Endpoint, loaded.Endpoint);
            // Sending stays off for a disabled file, a plain http endpoint, an endpoint with a
            // query string, a missing endpoint and text that is not JSON.
            Assert.False(Ready("{\"enabled\":false,\"endpoint\":\"" + Endpoint + "\"}"));
            Assert.False(Ready("{\"enabled\":true,\"endpoint\":\"http://reports.example.invalid/submit\"}"));
            Assert.False(Ready("{\"enabled\":true,\"endpoint\":\"" + Endpoint + "?key=1\"}"));
            Assert.False(Ready("{\"enabled\":true}"));
            Assert.False(Ready("not json"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void SaveWritesTheReportAsJsonWithNonFiniteValuesAsNull()
    {
        // A unique temp folder per run keeps separate or leftover runs from colliding.
        var folder = Path.Combine(Path.GetTempPath(), "ReportTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // Finite turns NaN into null, so Hp is written as JSON null while Mp keeps 0.5.
            var sample = new DiagnosticSample { Event = "export_snapshot", Hp = DiagnosticReport.Finite(double.NaN), Mp = DiagnosticReport.Finite(0.5) };
            var path = Path.Combine(folder, "report.json");
            Report(new[] { sample }).Save(path);

            var root = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
            // Save stamps SchemaVersion 2 and the running AppVersion; the test sets neither.
            Assert.Equal((2, "時間不正確", AppVersion.Current), (root.GetProperty("SchemaVersion").GetInt32(), root.GetProperty("Problem").GetString(), root.GetProperty("AppVersion").GetString()));
            var saved = root.GetProperty("Roles")[0][0];
            Assert.Equal(("export_snapshot", JsonValueKind.Null, 0.5), (saved.GetProperty("Event").GetString(), saved.GetProperty("Hp").ValueKind, saved.GetProperty("Mp").GetDouble()));
        }
        finally { Directory.Delete(folder, true); }
    }
}
