/*
 * Runs one highlight analysis at a time through the store and a provider. It reserves an allowance
 * and returns cached suggestions when the store has them; otherwise it authorizes, marks the row
 * dispatched, calls the provider and records completion. A failure is recorded as rejected, which
 * refunds the slot, or as uncertain when the provider may already have charged.
 */
using EvriTor.Core.Telemetry;

namespace EvriTor.Core.Highlights;

/// <summary>Wraps a direct provider with durable cost accounting, cache reuse, and crash recovery.</summary>
public sealed class LocalAnalysisService(
    AnalysisStore store,
    IHighlightAnalyzer provider,
    Func<string> account,
    ProductTelemetry? telemetry = null,
    Func<CancellationToken, Task>? authorize = null) : IAnalysisService, IHighlightAnalyzer
{
    /// <summary>
    /// Single permit taken with a zero timeout, so a second concurrent call fails as busy at once
    /// instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim operation = new(1);
    public int Remaining => store.Remaining(account());
    public DateTimeOffset NextReset => store.NextReset;
    int? IAnalysisService.Remaining => Remaining;
    int? IAnalysisService.Limit => AnalysisStore.DailyLimit;
    DateTimeOffset? IAnalysisService.NextReset => NextReset;

    public async Task<IReadOnlyList<SuggestedClip>> AnalyzeAsync(
        AnalysisRequest request, CancellationToken cancellationToken)
    {
        if (!await operation.WaitAsync(0, cancellationToken))
            throw new AiAnalysisException("busy", "Wait for the current analysis to finish.", false);
        try
        {
        AnalysisLimits.Validate(request);
        cancellationToken.ThrowIfCancellationRequested();
        var owner = account();
        IReadOnlyList<SuggestedClip>? reusable;
        try
        {
            reusable = store.Reserve(
                owner, AnalysisStore.CacheKey(request, provider.CacheVersion), request);
        }
        catch (AiAnalysisException exception) when (exception.Code == "daily_limit")
        {
            if (telemetry is not null)
                await telemetry.AnalysisLimitReachedAsync();
            throw;
        }
        if (reusable is not null)
            return HighlightWorkflow.ValidateSuggestions(reusable, request.Duration);
        var dispatched = false;
        try
        {
            if (authorize is not null)
                await authorize(cancellationToken);
            // The reservation was made for the account read before authorization; if sign-in
            // changed in the meantime, the row is rejected rather than charged to the new account.
            if (account() != owner)
                throw new AiAnalysisException("account_changed", "The signed-in account changed. Start the search again with your current account.", false);
            provider.ValidateConfiguration();
            cancellationToken.ThrowIfCancellationRequested();
            // Dispatched is written before the provider call, so a crash during the call is
            // recovered as uncertain rather than as a refundable reservation.
            store.Finish(request.RequestId, "dispatched");
            dispatched = true;
            var suggestions = HighlightWorkflow.ValidateSuggestions(
                await provider.AnalyzeAsync(request, cancellationToken), request.Duration);
            store.Finish(request.RequestId, "completed", suggestions, provider.LastUsage);
            return suggestions;
        }
        catch (Exception exception)
        {
            // Before dispatch nothing reached the provider, so the row is rejected. After
            // dispatch, only typed errors that declare no possible billing are rejected; any other
            // exception counts as uncertain.
            var billed = dispatched
                && (exception is not AiAnalysisException typed || typed.MayHaveBeenBilled);
            store.Finish(request.RequestId, billed ? "uncertain" : "rejected", usage: provider.LastUsage);
            // Unexpected exceptions after dispatch are replaced by an uncertain error so the user
            // learns a retry may cost another use; typed ones are rethrown unchanged.
            if (billed && exception is not AiAnalysisException)
                throw new AiAnalysisException(
                    "uncertain", "AI did not confirm the outcome. A new attempt may spend another use. Your local work is saved.", true);
            throw;
        }
        }
        finally
        {
            operation.Release();
        }
    }
}
