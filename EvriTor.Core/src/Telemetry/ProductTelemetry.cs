/*
 * Records product events for the signed-in account. Most entry points build a property bag. Create
 * stamps it with shared fields, Claim reserves it in the TelemetryStore under a dedupe key, and
 * SendAsync hands it to the optional transport and writes the outcome back to the store. A
 * repeated key for the same account, event name and operation is reported as "duplicate" and not
 * sent again. Storage, transport and sink failures are swallowed and surface only through Report,
 * which updates LastStatus and the diagnostic callback. Live-listening state is shared under
 * liveGate, and interestGate serialises pro-interest sends.
 */
namespace EvriTor.Core.Telemetry;

public sealed record ObsSetupAttempt(string Id, TelemetryIdentity Account, DateTimeOffset StartedAt);

public sealed class ProductTelemetry : IAsyncDisposable
{
   private TelemetryStore store;
   private ITelemetryIdentitySource identity;
   private string appVersion;
   private ITelemetryTransport? transport;
   private Action<string>? diagnostic;
   private readonly TimeProvider time;
   /// <summary>
   /// Guards liveSession, liveAccount, sequence and nextActive. The three listening methods read
   /// and write these fields together.
   /// </summary>
   private readonly object liveGate = new();
   /// <summary>
   /// Admits one ExpressProInterestAsync at a time, so concurrent calls cannot each find no stored
   /// interest event and create their own.
   /// </summary>
   private readonly SemaphoreSlim interestGate = new(1);
   private string? liveSession;
   private TelemetryIdentity? liveAccount;
   private int sequence;
   /// <summary>
   /// Starts at 0 and is swapped to 1 atomically, so only the first authenticated opening of this
   /// instance records app_opened.
   /// </summary>
   private int openingRecorded;
   private DateTimeOffset nextActive;
   private string lastStatus = "No telemetry events yet.";
   public ProductTelemetry(
      TelemetryStore store, ITelemetryIdentitySource identity, string appVersion,
      ITelemetryTransport? transport = null, TimeProvider? clock = null, Action<string>? diagnostic = null)
   {
      this.store = store;
      this.identity = identity;
      this.appVersion = appVersion;
      this.transport = transport;
      this.diagnostic = diagnostic;
      time = clock ?? TimeProvider.System;
   }
   /// <summary>
   /// The volatile read pairs with the write in Report, because any thread that finishes a send may
   /// set the status.
   /// </summary>
   public string LastStatus => Volatile.Read(ref lastStatus);
   public Func<TelemetryEvent, CancellationToken, Task>? EditorEventSink { get; set; }
   internal TelemetryIdentity? EditorAccount => identity.Current;
   internal DateTimeOffset EditorTime => time.GetUtcNow();
   /// <summary>
   /// Produces a line such as "&lt;utc&gt; app_opened &lt;id&gt; delivered". Exceptions from the
   /// diagnostic callback are discarded, so reporting cannot break a telemetry path.
   /// </summary>
   private void Report(string name, string id, string state)
   {
      var status = $"{time.GetUtcNow():O} {name} {id} {state}";
      Volatile.Write(ref lastStatus, status);
      try { diagnostic?.Invoke(status); } catch { }
   }
   private TelemetryEvent Create(string name, TelemetryIdentity account, Dictionary<string, object?> properties, DateTimeOffset? occurredAt = null, string? version = null)
   {
      // Adds the shared fields to the caller's dictionary. Dictionary.Add throws if a caller
      // already set one of these keys.
      properties.Add("schema_version", 2);
      properties.Add("app_version", version ?? appVersion);
      properties.Add("app_generation", "native");
      properties.Add("is_test", account.IsTest);
      properties.Add("environment", account.IsTest ? "development" : "production");
      // Each event gets a fresh GUID id. The timestamp defaults to the injected clock's current
      // time.
      return new(Guid.NewGuid().ToString(), name, account.AccountId, occurredAt ?? time.GetUtcNow(), properties);
   }
   /// <summary>
   /// Prefixing the account id with its length keeps keys apart when ids contain colons: id "a:b"
   /// gives "3:a:b:...".
   /// </summary>
   private static string Key(TelemetryEvent item, string operation) =>
      $"{item.AccountId.Length}:{item.AccountId}:{item.Name}:{operation}";
   /// <summary>
   /// Returns null when the key was already claimed or the store throws. store.Initialize is called
   /// before each claim.
   /// </summary>
   private TelemetryEvent? Claim(string name, string operation, Dictionary<string, object?> properties, TelemetryIdentity account,
      DateTimeOffset? occurredAt = null)
   {
      var item = Create(name, account, properties, occurredAt);
      try
      {
         store.Initialize();
         if (!store.Claim(Key(item, operation), item))
         {
            Report(name, "-", "duplicate");
            return null;
         }
      }
      catch
      {
         Report(name, item.Id, "failed:local_storage");
         return null;
      }
      return item;
   }
   private async Task RecordAsync(string name, string operation, Dictionary<string, object?> properties, TelemetryIdentity? account = null)
   {
      // Falls back to the identity current at call time. With no identity, nothing is stored or
      // sent.
      account ??= identity.Current;
      if (account is null)
      {
         Report(name, "-", "skipped:no_identity");
         return;
      }
      var item = Claim(name, operation, properties, account);
      if (item is not null)
         await SendAsync(item);
   }
   internal async Task EditorActionAsync(string receipt, Dictionary<string, object?> properties, TelemetryIdentity account, DateTimeOffset occurredAt)
   {
      try
      {
         var item = Claim("editor_action", receipt, properties, account, occurredAt);
         if (item is not null)
         {
            // The sink and the transport run concurrently. Each has its own two-second timeout and
            // reports its own failures.
            await Task.WhenAll(new[] { EditorSinkAsync(item), SendAsync(item) });
         }
      }
      catch
      {
         Report("editor_action", "-", "failed:unexpected");
      }
   }
   private async Task EditorSinkAsync(TelemetryEvent item)
   {
      var sink = EditorEventSink;
      if (sink is null)
         return;
      // The timeout runs on the injected TimeProvider, so a fake clock controls it.
      using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2), time);
      try
      {
         var token = timeout.Token;
         // Task.Run keeps a sink that blocks synchronously from holding up this method. WaitAsync
         // stops waiting after two seconds even if the sink ignores the token.
         await Task.Run(async () =>
         {
            try { await sink(item, token); }
            catch { Report(item.Name, item.Id, "sink_failed:error"); }
         }).WaitAsync(token);
      }
      catch (OperationCanceledException) { Report(item.Name, item.Id, "sink_failed:timeout"); }
   }
   private async Task SendAsync(TelemetryEvent item)
   {
      // Stays "local_only" when no transport is configured, and the store still gets a final
      // state.
      var state = "local_only";
      if (transport is not null)
      {
         using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2), time);
         try
         {
            // WaitAsync enforces the timeout even if the transport ignores the token.
            var delivery = await transport.SendAsync(item, timeout.Token).WaitAsync(timeout.Token);
            // A rejected delivery without failure text is recorded as "failed:http".
            state = delivery.Accepted ? "delivered" : "failed:" + (delivery.Failure ?? "http");
         }
         catch (OperationCanceledException) { state = "failed:timeout"; }
         catch { state = "failed:network"; }
      }
      // The state goes to the store before reporting. If that write throws, the status gets
      // ":receipt_failed" appended, as in "delivered:receipt_failed".
      try { store.Finish(item.Id, state); }
      catch { Report(item.Name, item.Id, state + ":receipt_failed"); return; }
      Report(item.Name, item.Id, state);
   }
   public async Task AuthenticatedOpeningAsync(bool explicitSignIn)
   {
      var account = identity.Current;
      if (account is null)
         return;
      // Only the first call per instance records app_opened, even under concurrency.
      // sign_in_completed uses a fresh GUID operation, so it is recorded on every explicit
      // sign-in.
      var firstOpening = Interlocked.Exchange(ref openingRecorded, 1) == 0;
      if (explicitSignIn)
         await RecordAsync("sign_in_completed", Guid.NewGuid().ToString(), new() { ["method"] = "email" }, account);
      if (firstOpening)
         await RecordAsync("app_opened", Guid.NewGuid().ToString(), new() { ["entry"] = explicitSignIn ? "sign_in" : "session_restored" }, account);
   }
   public async Task<ObsSetupAttempt?> ObsSetupStartedAsync()
   {
      var account = identity.Current;
      if (account is null)
         return null;
      // The attempt keeps its account and start time, so the finish event is attributed to the
      // same account and its duration is measured from here.
      ObsSetupAttempt attempt = new(Guid.NewGuid().ToString(), account, time.GetUtcNow());
      await RecordAsync("obs_setup_started", attempt.Id, new() { ["attempt_id"] = attempt.Id }, account);
      return attempt;
   }
   public Task ObsSetupFinishedAsync(ObsSetupAttempt attempt, ObsSetupOutcome outcome, string? failureCategory = null)
   {
      var properties = new Dictionary<string, object?>
      {
         ["attempt_id"] = attempt.Id,
         ["outcome"] = outcome.ToString().ToLowerInvariant(),
         ["duration_seconds"] = Math.Max(0, (time.GetUtcNow() - attempt.StartedAt).TotalSeconds)
      };
      if (outcome == ObsSetupOutcome.Failed)
         properties["failure_category"] = failureCategory is "obs_closed" or "unsupported_mode"
            ? failureCategory : "setup_failed";
      // Uses attempt.Id as the operation, like the start event. The keys still differ because the
      // event name is part of the key.
      return RecordAsync("obs_setup_finished", attempt.Id, properties, attempt.Account);
   }
   public Task ListeningStartedAsync(string sessionId)
   {
      var account = identity.Current;
      lock (liveGate)
      {
         // A new session id or account resets the sequence and delays the first active signal by
         // five minutes. Restarting the same session keeps both.
         if (liveSession != sessionId || liveAccount != account)
         {
            liveSession = sessionId; liveAccount = account; sequence = 0;
            nextActive = time.GetUtcNow().AddMinutes(5);
         }
      }
      // The ":0" operation records the start event once per session id and account.
      return RecordAsync("feature_used", "live:" + sessionId + ":0",
         new() { ["feature"] = "live_listen", ["signal"] = "started" }, account);
   }
   public void ListeningStopped() { lock (liveGate) { liveSession = null; liveAccount = null; } }
   public Task ListeningActiveAsync(bool healthy)
   {
      lock (liveGate)
      {
         if (liveSession is null || liveAccount is null)
            return Task.CompletedTask;
         // An account change ends the tracked session, so no active signal is attributed to the
         // new account.
         if (identity.Current != liveAccount) { liveSession = null; liveAccount = null; return Task.CompletedTask; }
         // An unhealthy tick pushes the next active signal five minutes out. A healthy tick at
         // least five minutes later is needed to emit one.
         if (!healthy) { nextActive = time.GetUtcNow().AddMinutes(5); return Task.CompletedTask; }
         if (time.GetUtcNow() < nextActive) return Task.CompletedTask;
         nextActive = time.GetUtcNow().AddMinutes(5);
         // The sequence makes each active signal a distinct operation, such as live:abc:1 and then
         // live:abc:2.
         return RecordAsync("feature_used", $"live:{liveSession}:{++sequence}",
            new() { ["feature"] = "live_listen", ["signal"] = "active" }, liveAccount);
      }
   }
   public Task RecordingHighlightsStartedAsync(string analysisId) => RecordAsync("feature_used", "recording:" + analysisId,
      new Dictionary<string, object?> { ["feature"] = "recording_highlights", ["signal"] = "started" });
   public Task ClipSavedAsync(Clips.ClipRecord clip)
   {
      // Only ready clips with a file, a finite positive duration and one of the four listed
      // triggers are counted.
      if (clip.Status != "ready" || clip.FilePath is null || !double.IsFinite(clip.Duration) || clip.Duration <= 0 ||
         clip.Trigger is not ("voice" or "button" or "shortcut" or "highlight"))
         return Task.CompletedTask;
      return RecordAsync("clip_created", clip.Id, new()
      {
         ["feature"] = clip.Trigger == "highlight" ? "recording_highlights" :
            clip.Trigger == "voice" ? "live_listen" : "live_capture",
         ["source"] = clip.Trigger,
         ["duration_seconds"] = clip.Duration
      });
   }
   public Task AnalysisLimitReachedAsync()
   {
      // The UTC date is the operation, so this event is recorded at most once per account per UTC
      // day.
      var day = time.GetUtcNow().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
      return RecordAsync("analysis_limit_reached", day, new()
      {
         ["feature"] = "recording_highlights",
         ["limit"] = 3,
         ["usage_day"] = day
      });
   }
   /// <summary>
   /// Reads stored state only and never sends.
   /// </summary>
   public Task<ProInterestState> ProInterestAsync()
   {
      var account = identity.Current;
      if (account is null)
         return Task.FromResult(ProInterestState.Unavailable);
      try
      {
         store.Initialize();
         return Task.FromResult(store.Interest(account.AccountId));
      }
      catch
      {
         Report("pro_interest_expressed", "-", "failed:local_storage");
         return Task.FromResult(ProInterestState.Unavailable);
      }
   }
   public async Task<ProInterestState> ExpressProInterestAsync()
   {
      var account = identity.Current;
      if (account is null)
         return ProInterestState.Unavailable;
      await interestGate.WaitAsync();
      try
      {
         store.Initialize();
         // A stored event that was never delivered is resent with its original id instead of being
         // created again.
         var item = store.InterestEvent(account.AccountId);
         if (store.Interest(account.AccountId) == ProInterestState.Delivered)
            return ProInterestState.Delivered;
         if (item is null)
         {
            item = Create("pro_interest_expressed", account, new()
            {
               ["feature"] = "recording_highlights",
               ["source"] = "analysis_limit"
            });
            // The event is stored before sending, so a failed send can be found again through
            // InterestEvent on the next call.
            store.Claim(Key(item, "interest"), item);
         }
         await SendAsync(item);
         // Reads the state back from the store after SendAsync has written the delivery result.
         return store.Interest(account.AccountId);
      }
      catch
      {
         Report("pro_interest_expressed", "-", "failed:local_storage");
         return ProInterestState.Unavailable;
      }
      finally { interestGate.Release(); }
   }
   public async Task SendPendingCrashesAsync(CrashReports crashes)
   {
      var account = identity.Current;
      if (account is null)
         return;
      // Each report is claimed under "crash:" plus its id, so a retry resends the stored event
      // with its original id and timestamp.
      foreach (var report in crashes.Pending())
      {
         TelemetryEvent item;
         string receiptKey;
         try
         {
            store.Initialize();
            receiptKey = "crash:" + report.Id;
            var claimed = store.Receipt(receiptKey);
            if (claimed is not null)
            {
               // An already delivered report is only removed from the pending set.
               if (claimed.Value.State == "delivered") { crashes.Delete(report.Id); continue; }
               item = claimed.Value.Event;
            }
            else
            {
               // The timestamp and app version come from the crash report, not from the current
               // run.
               item = Create("$exception", account, new()
               {
                  ["$exception_list"] = report.ExceptionList,
                  ["$exception_level"] = "fatal",
                  ["crash_kind"] = report.Kind
               }, report.OccurredAt, report.AppVersion);
               store.Claim(receiptKey, item);
            }
         }
         catch
         {
            Report("$exception", "-", "failed:local_storage");
            // A storage failure ends the whole loop, and the remaining reports stay pending.
            return;
         }
         await SendAsync(item);
         // A report is deleted only after the store records "delivered". Otherwise it stays for
         // the next call.
         try { var receipt = store.Receipt("crash:" + report.Id); if (receipt?.State == "delivered") crashes.Delete(report.Id); }
         catch { Report("$exception", item.Id, "failed:local_storage"); }
      }
   }
   public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
