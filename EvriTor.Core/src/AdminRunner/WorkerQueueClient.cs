/*
 * Posts JSON to the hosted service's v1/worker endpoints to pair, claim work, send heartbeats and
 * finish jobs, and maps every failure to a WorkerException code. All calls go through SendAsync,
 * which adds the enrollment's bearer token when asked, caps the request and response at
 * MaxResponseBytes and applies a 20-second limit. Pairing needs no enrollment, while the other
 * calls fail with device_denied without one.
 */
using EvriTor.Contracts;using EvriTor.Core.Highlights;
using System.Net.Http.Headers;using System.Text.Json;
namespace EvriTor.Core.AdminRunner;
public sealed class WorkerQueueClient(HttpClient http,WorkerEnrollment? enrollment=null):IWorkerQueue
{
 private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 public const int MaxResponseBytes=1_048_576;
 /// <summary>
 /// Automatic redirects are off, so a 3xx response reaches SendAsync, which rejects it as
 /// service_unavailable.
 /// </summary>
 public static HttpClient CreateHttpClient()=>new(new SocketsHttpHandler{AllowAutoRedirect=false,UseCookies=false,UseProxy=false,Credentials=null}){Timeout=TimeSpan.FromSeconds(20)};
 public Task<WorkerEnrollment> PairAsync(PairWorker request,CancellationToken token)
 {if(string.IsNullOrWhiteSpace(request.Code)||request.Code.Length>128||string.IsNullOrWhiteSpace(request.Name)||request.Name.Length>80)throw new WorkerException("invalid_input");return Required<WorkerEnrollment>("pair",request,false,token);}
 /// <summary>
 /// Only this call allows an empty reply: a 204 returns a null lease.
 /// </summary>
 public Task<WorkerLease?> ClaimAsync(string[] repositories,CancellationToken token)
 {WorkerValidation.Repositories(repositories);return SendAsync<WorkerLease>("claim",new WorkerClaim(repositories),true,true,token);}
 public Task<WorkerHeartbeatResult> HeartbeatAsync(WorkerHeartbeat request,CancellationToken token)=>Required<WorkerHeartbeatResult>("heartbeat",request,true,token);
 /// <summary>
 /// The reply must be a JSON object whose ok property is literally true. Anything else, such as ok
 /// set to 1, is invalid_response.
 /// </summary>
 public async Task FinishAsync(FinishWorkerJob request,CancellationToken token){var response=await Required<JsonElement>("finish",request,true,token);if(response.ValueKind!=JsonValueKind.Object||!response.TryGetProperty("ok",out var ok)||ok.ValueKind!=JsonValueKind.True)throw new WorkerException("invalid_response");}
 private async Task<T> Required<T>(string path,object body,bool authenticated,CancellationToken token)=>await SendAsync<T>(path,body,authenticated,false,token)??throw new WorkerException("invalid_response");
 private async Task<T?> SendAsync<T>(string path,object body,bool authenticated,bool emptyAllowed,CancellationToken token)
 {
  using var limit=CancellationTokenSource.CreateLinkedTokenSource(token);limit.CancelAfter(TimeSpan.FromSeconds(20));
  var bytes=JsonSerializer.SerializeToUtf8Bytes(body,body.GetType(),Json);if(bytes.Length>MaxResponseBytes)throw new WorkerException("invalid_input");
  using var request=new HttpRequestMessage(HttpMethod.Post,new Uri(HostedAnalysisClient.Service,"v1/worker/"+path)){Content=new ByteArrayContent(bytes)};
  // A timeout from the 20-second limit or the client becomes service_unavailable. The caller's own
  // cancellation propagates unchanged, as do WorkerExceptions raised inside.
  try
  {
   request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");
   if(authenticated)
   {
    // A token that is missing, blank, longer than 4096 characters or contains control characters
    // fails before sending.
    if(enrollment is null||string.IsNullOrWhiteSpace(enrollment.Token)||enrollment.Token.Length>4096||enrollment.Token.Any(char.IsControl))throw new WorkerException("device_denied");
    request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",enrollment.Token);
   }
   using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,limit.Token);
   if(response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)throw new WorkerException("device_denied");
   if(response.StatusCode is System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.Gone)throw new WorkerException("lease_lost");
   // A 204 to a call that disallows empty replies passes the success check, then its empty body
   // fails to parse and ends as invalid_response.
   if(response.StatusCode==System.Net.HttpStatusCode.NoContent&&emptyAllowed)return default;if(!response.IsSuccessStatusCode||(int)response.StatusCode is >=300 and <400)throw new WorkerException("service_unavailable");
   // The declared length is checked first. The loop below still counts bytes when Content-Length
   // is absent or wrong.
   if(response.Content.Headers.ContentLength is > MaxResponseBytes)throw new WorkerException("invalid_response");
   await using var stream=await response.Content.ReadAsStreamAsync(limit.Token);using var output=new MemoryStream();var buffer=new byte[8192];int read;
   while((read=await stream.ReadAsync(buffer,limit.Token))!=0){if(output.Length+read>MaxResponseBytes)throw new WorkerException("invalid_response");await output.WriteAsync(buffer.AsMemory(0,read),limit.Token);}
   // A body of JSON null deserializes to null and is rejected here.
   return JsonSerializer.Deserialize<T>(output.ToArray(),Json)??throw new WorkerException("invalid_response");
  }
  catch(OperationCanceledException) when(!token.IsCancellationRequested){throw new WorkerException("service_unavailable");}
  catch(HttpRequestException){throw new WorkerException("service_unavailable");}
  catch(JsonException){throw new WorkerException("invalid_response");}
 }
}
