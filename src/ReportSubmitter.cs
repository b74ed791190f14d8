/*
 * Builds a size-limited JSON diagnostic payload and posts it to an HTTPS endpoint read from a
 * local configuration file. ReportSubmission.Create copies the report and halves every role's
 * samples until the wrapped payload fits 256 KiB. ReportSubmitter.Load yields a disabled instance
 * when the file is missing, malformed or switched off. SendAsync accepts only a small JSON reply
 * that echoes the submission's id with status accepted.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
namespace LineageStatusMonitor
{
    public sealed class ReportSubmission
    {
        public const int MaximumBytes=256*1024;public string Id{get;private set;}public byte[] Payload{get;private set;}public DiagnosticReport Report{get;private set;}public bool DiagnosticsTruncated{get;private set;}
        public static ReportSubmission Create(DiagnosticReport report)
        {
            // Roles is copied array by array, so truncation below never shortens the caller's
            // arrays; null roles become empty.
            var result=new ReportSubmission{Id=Guid.NewGuid().ToString("N"),Report=new DiagnosticReport{SchemaVersion=report.SchemaVersion,AppVersion=report.AppVersion,CreatedUtc=report.CreatedUtc,OperatingSystem=report.OperatingSystem,Problem=report.Problem,UserNotes=report.UserNotes,Privacy=report.Privacy,Roles=(report.Roles??new DiagnosticSample[0][]).Select(r=>(r??new DiagnosticSample[0]).ToArray()).ToArray()}};
            while(true)
            {
                byte[] reportJson;using(var stream=new MemoryStream()){new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(DiagnosticReport)).WriteObject(stream,result.Report);reportJson=stream.ToArray();}
                // Rebuilt on each pass so the truncation flag set below appears in the final
                // payload.
                using(var document=JsonDocument.Parse(reportJson))result.Payload=JsonSerializer.SerializeToUtf8Bytes(new{reportId=result.Id,diagnosticsTruncated=result.DiagnosticsTruncated,diagnosticReport=document.RootElement});
                if(result.Payload.Length<=MaximumBytes)return result;
                // Once every role holds one sample or none, halving can shrink nothing more, so an
                // oversized report fails instead of looping.
                if(!result.Report.Roles.Any(r=>r.Length>1))throw new InvalidDataException("回報資料過大，請先另存回報檔。");
                // Keeps the later half: 9 samples skip 4 and keep 5; a 1-sample role is unchanged.
                result.DiagnosticsTruncated=true;result.Report.Roles=result.Report.Roles.Select(r=>r.Skip(r.Length/2).ToArray()).ToArray();
            }
        }
    }
    public sealed class ReportSubmitter:IDisposable
    {
        readonly HttpClient client;readonly bool ownsClient;public Uri Endpoint{get;private set;}
        public bool Ready=>Endpoint!=null;
        /// <summary>
        /// An endpoint that fails Allowed leaves Ready false; a supplied transport is not disposed
        /// here.
        /// </summary>
        public ReportSubmitter(Uri endpoint,HttpClient transport=null){Endpoint=Allowed(endpoint)?endpoint:null;client=transport??new HttpClient(new HttpClientHandler{AllowAutoRedirect=false});ownsClient=transport==null;}
        public static bool Allowed(Uri uri)=>uri!=null&&uri.IsAbsoluteUri&&uri.Scheme==Uri.UriSchemeHttps&&string.IsNullOrEmpty(uri.UserInfo)&&string.IsNullOrEmpty(uri.Query)&&string.IsNullOrEmpty(uri.Fragment);
        public static ReportSubmitter Load()
        {
            // Missing properties, a non-boolean enabled value or an unparsable endpoint all end in
            // the disabled submitter below, as do the listed read and parse errors.
            try{using(var document=JsonDocument.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"catalog","report-endpoint.json")))){var root=document.RootElement;if(root.GetProperty("enabled").GetBoolean()&&Uri.TryCreate(root.GetProperty("endpoint").GetString(),UriKind.Absolute,out var uri))return new ReportSubmitter(uri);}}catch(Exception ex)when(ex is IOException||ex is JsonException||ex is InvalidOperationException||ex is System.Collections.Generic.KeyNotFoundException||ex is UnauthorizedAccessException){}
            return new ReportSubmitter(null);
        }
        public async Task SendAsync(ReportSubmission submission,System.Threading.CancellationToken cancellation)
        {
            if(!Ready)throw new InvalidOperationException("回報服務尚未啟用，可先另存回報檔。");
            using(var timeout=System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // The 20-second limit is linked to the caller's token, so either one cancels the
                // send and the body read.
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                using(var request=new HttpRequestMessage(HttpMethod.Post,Endpoint))
                {
                    request.Content=new ByteArrayContent(submission.Payload);request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");
                    using(var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false))
                    {
                        // A 429 gets its own message; retrying the same submission reuses its Id.
                        if(!response.IsSuccessStatusCode)throw new InvalidOperationException(response.StatusCode==HttpStatusCode.TooManyRequests?"送出次數較多，請稍後以同編號重試。":"回報服務未確認收件，請稍後重試或另存回報檔。");
                        using(var stream=await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false))
                        using(var body=new MemoryStream())
                        {
                            var buffer=new byte[1024];int length;
                            // Replies over 4096 bytes are rejected while reading, before parsing.
                            while((length=await stream.ReadAsync(buffer,0,buffer.Length,timeout.Token).ConfigureAwait(false))>0){if(body.Length+length>4096)throw new InvalidDataException("回報服務回應不正確，尚未確認收件。");body.Write(buffer,0,length);}
                            // Success needs status "accepted" and the same reportId; wrong types
                            // or missing keys are mapped to the same InvalidDataException below.
                            try{using(var document=JsonDocument.Parse(body.ToArray())){var result=document.RootElement;if(result.GetProperty("status").GetString()!="accepted"||result.GetProperty("reportId").GetString()!=submission.Id)throw new InvalidDataException("回報服務回應不正確，尚未確認收件。");}}
                            catch(Exception ex)when(ex is JsonException||ex is InvalidOperationException||ex is System.Collections.Generic.KeyNotFoundException){throw new InvalidDataException("回報服務回應不正確，尚未確認收件。");}
                        }
                    }
                }
            }
        }
        public void Dispose(){if(ownsClient)client.Dispose();}
    }
}
