/*
 * Runs highlight analysis through a hosted client, while a local SQLite table records each
 * request's state so an interrupted request is recovered rather than submitted again. AnalyzeAsync
 * validates the request and asks Begin whether to reuse a result, resume an earlier attempt or
 * start fresh. It marks the row dispatched before submitting, polls while the remote state is
 * reserved or dispatching, then records the outcome with Finish. The cached allowance belongs to
 * one account and is hidden or cleared once a different account is signed in.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using EvriTor.Contracts;
namespace EvriTor.Core.Highlights;
public sealed record HostedAttempt(string State,IReadOnlyList<SuggestedClip>? Results=null);
public sealed class HostedAnalysisStore(string databasePath){
 /// <summary>
 /// Each call opens a new unpooled connection, creating the database folder first; callers dispose
 /// it.
 /// </summary>
 private SqliteConnection Open(){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);var connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=databasePath,Pooling=false}.ToString());connection.Open();return connection;}
 /// <summary>
 /// Must run before Begin or Finish, which expect this table; the index serves lookups by account
 /// and cache key.
 /// </summary>
 public void Initialize(){using var connection=Open();using var command=connection.CreateCommand();command.CommandText="CREATE TABLE IF NOT EXISTS hosted_analyses (id TEXT PRIMARY KEY,account TEXT NOT NULL,cache_key TEXT NOT NULL,state TEXT NOT NULL,results TEXT); CREATE INDEX IF NOT EXISTS hosted_cache ON hosted_analyses(account,cache_key);";command.ExecuteNonQuery();}
 /// <summary>
 /// Order matters: the newest completed result for the same account and key is reused under any
 /// request id. An existing row with this id either conflicts, when its account or key differ, or
 /// returns its stored state. Otherwise any dispatched or uncertain attempt for the same account
 /// and key blocks unless RetryConfirmed is set.
 /// </summary>
 public HostedAttempt Begin(string owner,string key,AnalysisRequest request){using var connection=Open();using var transaction=connection.BeginTransaction();using var command=connection.CreateCommand();command.Transaction=transaction;command.Parameters.AddWithValue("$id",request.RequestId);command.Parameters.AddWithValue("$account",owner);command.Parameters.AddWithValue("$key",key);command.CommandText="SELECT results FROM hosted_analyses WHERE account=$account AND cache_key=$key AND state='completed' ORDER BY rowid DESC LIMIT 1";if(command.ExecuteScalar() is string json)return new("completed",JsonSerializer.Deserialize<SuggestedClip[]>(json));command.CommandText="SELECT account,cache_key,state FROM hosted_analyses WHERE id=$id";using(var reader=command.ExecuteReader())if(reader.Read())return reader.GetString(0)!=owner||reader.GetString(1)!=key?throw new AiAnalysisException("request_conflict","This saved request belongs to another account or recording. Start a new search.",false):new HostedAttempt(reader.GetString(2));command.CommandText="SELECT COUNT(*) FROM hosted_analyses WHERE account=$account AND cache_key=$key AND state IN ('dispatched','uncertain')";if(Convert.ToInt32(command.ExecuteScalar())>0&&!request.RetryConfirmed)throw Retry();
 // If a table named ai_analyses exists, an in-flight row there with the same id blocks too, and
 // RetryConfirmed does not override it.
 command.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='ai_analyses'";if(Convert.ToInt32(command.ExecuteScalar())>0){command.CommandText="SELECT COUNT(*) FROM ai_analyses WHERE id=$id AND state IN ('dispatched','uncertain')";if(Convert.ToInt32(command.ExecuteScalar())>0)throw Retry();}
 // Only a request id not yet stored reaches the insert; it starts as "prepared" and is committed
 // together with the checks above.
 command.CommandText="INSERT INTO hosted_analyses(id,account,cache_key,state) VALUES($id,$account,$key,'prepared')";command.ExecuteNonQuery();transaction.Commit();return new("prepared");}
 /// <summary>
 /// Matches both id and account, so another account's row is never changed; a call without results
 /// writes NULL over stored results.
 /// </summary>
 public void Finish(string owner,string id,string state,IReadOnlyList<SuggestedClip>? results=null){using var connection=Open();using var command=connection.CreateCommand();command.CommandText="UPDATE hosted_analyses SET state=$state,results=$results WHERE id=$id AND account=$account";command.Parameters.AddWithValue("$id",id);command.Parameters.AddWithValue("$account",owner);command.Parameters.AddWithValue("$state",state);command.Parameters.AddWithValue("$results",results is null?DBNull.Value:JsonSerializer.Serialize(results));command.ExecuteNonQuery();}
 /// <summary>
 /// Billing flag is true, so callers treat this as possibly consumed and ask before starting
 /// another analysis.
 /// </summary>
 public static AiAnalysisException Retry()=>new("retry_confirmation","The previous analysis has no recoverable result. Confirm a new attempt only if you want to use another analysis.",true);
}
public sealed class HostedAnalysisService(HostedAnalysisStore store,IHostedAnalysisClient client,Func<string> account,Telemetry.ProductTelemetry? telemetry=null):IAnalysisService,IHighlightAnalyzer{
 /// <summary>
 /// Allows one analysis at a time; the zero-timeout wait makes a second call fail at once with
 /// "busy".
 /// </summary>
 private readonly SemaphoreSlim operation=new(1);
 /// <summary>
 /// Kept together with allowanceOwner; the public getters return null once the current account
 /// differs from it.
 /// </summary>
 private Allowance? allowance;
 private string? allowanceOwner;
 /// <summary>
 /// Any exception from the account delegate is treated as signed out.
 /// </summary>
 private string? Owner{get{try{return account();}catch{return null;}}}
 public int? Remaining=>Owner==allowanceOwner?allowance?.Remaining:null;
 public int? Limit=>Owner==allowanceOwner?allowance?.Limit:null;
 public DateTimeOffset? NextReset=>Owner==allowanceOwner?allowance?.ResetsAt:null;
 public string? AllowanceNotice{get;private set;}
 /// <summary>
 /// Clears the cached values first, and stores the fetched allowance only if the same account is
 /// still signed in after the await.
 /// </summary>
 public async Task RefreshAllowanceAsync(CancellationToken token=default){var owner=Owner;allowance=null;allowanceOwner=null;if(owner==null){AllowanceNotice="Sign in to check your account's AI allowance.";return;}try{var value=await client.GetAllowanceAsync(owner,token);if(Owner==owner){allowance=value;allowanceOwner=owner;AllowanceNotice=null;}}catch{AllowanceNotice="Connect to check your account's AI allowance. Saved suggestions stay available offline.";}}
 /// <summary>
 /// A prepared row is marked dispatched before SubmitAsync, so an interruption mid-submit is later
 /// resumed with GetAsync instead of submitted again. Polling makes at most 60 further status
 /// checks, 2 seconds apart. On a failure before completion, the row returns to "prepared" only
 /// when it was not recovering and the error is an AiAnalysisException with MayHaveBeenBilled
 /// false; otherwise it becomes "uncertain". Afterwards the allowance is refreshed within 3 seconds
 /// for the same account, or cleared if the account changed, and the semaphore is released.
 /// </summary>
 public async Task<IReadOnlyList<SuggestedClip>> AnalyzeAsync(AnalysisRequest request,CancellationToken cancellationToken){AnalysisLimits.Validate(request);cancellationToken.ThrowIfCancellationRequested();if(!await operation.WaitAsync(0,cancellationToken))throw new AiAnalysisException("busy","Wait for the current analysis to finish.");string? owner=null;var remote=false;var completed=false;var recovering=false;try{owner=account();var attempt=store.Begin(owner,AnalysisStore.CacheKey(request,"hosted-contract-1:luna-full-transcript-v1"),request);if(attempt.State=="completed")return HighlightWorkflow.ValidateSuggestions(attempt.Results!,request.Duration);if(attempt.State=="rejected")throw new AiAnalysisException("new_request","Start a new attempt to analyze this recording again.");remote=true;AnalysisStatus status;recovering=attempt.State is "dispatched"or"uncertain";try{if(recovering){status=await client.GetAsync(owner,request.RequestId,cancellationToken);}else{cancellationToken.ThrowIfCancellationRequested();store.Finish(owner,request.RequestId,"dispatched");status=await client.SubmitAsync(owner,request,cancellationToken);}for(var poll=0;status.State is "reserved"or"dispatching";poll++){if(poll>=60)throw new AiAnalysisException("recovery_pending","Analysis is still being checked. Resume to recover the same request.",true);recovering=true;status=await client.GetAsync(owner,request.RequestId,cancellationToken);if(status.State is "reserved"or"dispatching")await Task.Delay(TimeSpan.FromSeconds(2),cancellationToken);}}catch(AiAnalysisException error)when(error.Code=="not_found"){throw HostedAnalysisStore.Retry();}if(status.State is"uncertain"or"expired")throw HostedAnalysisStore.Retry();if(status.State=="rejected-before-paid"){store.Finish(owner,request.RequestId,"rejected");completed=true;throw new AiAnalysisException(status.ErrorCode=="credits_unavailable"?"credits_unavailable":"analysis_unavailable",status.ErrorCode=="credits_unavailable"?"AI credits are currently unavailable. Your daily use was not consumed. Your local work is saved.":"AI could not complete this request. Your daily use was not consumed. Try again later.");}if(status.State!="completed"||status.Clips==null)throw HostedAnalysisStore.Retry();var result=HighlightWorkflow.ValidateSuggestions(status.Clips.Select(clip=>new SuggestedClip(clip.Start,clip.End,clip.Reason)),request.Duration);store.Finish(owner,request.RequestId,"completed",result);completed=true;if(Owner!=owner)throw new AiAnalysisException("account_changed","The signed-in account changed. Results were saved only for the original account.");return result;}catch(Exception error){if(owner!=null&remote&&!completed){store.Finish(owner,request.RequestId,recovering||error is not AiAnalysisException{MayHaveBeenBilled:false}?"uncertain":"prepared");if(recovering&&error is AiAnalysisException{MayHaveBeenBilled:false})throw new AiAnalysisException("recovery_pending","The original analysis could not be checked. Reconnect and sign in if needed, then resume to check the same request without submitting another analysis.",true);if(Owner==owner&&error is AiAnalysisException{Code:"daily_limit"}&&telemetry!=null)await telemetry.AnalysisLimitReachedAsync();if(error is not AiAnalysisException)throw new AiAnalysisException("recovery_pending","The analysis was interrupted. Resume to check the original request before starting another.",true);}throw;}finally{if(remote){using var refresh=new CancellationTokenSource(TimeSpan.FromSeconds(3));if(Owner==owner)await RefreshAllowanceAsync(refresh.Token);else{allowance=null;allowanceOwner=null;}}operation.Release();}}
}
