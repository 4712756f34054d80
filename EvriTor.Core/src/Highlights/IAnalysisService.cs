using EvriTor.Core.Speech;
using EvriTor.Contracts;
namespace EvriTor.Core.Highlights;

/// <summary>An AI value that is meaningfully bounded to a remaining allowance and reset time.</summary>
public interface IAnalysisService : IHighlightAnalyzer
{
    /// <summary>
    /// Null values mean no allowance has been loaded yet.
    /// </summary>
    int? Remaining { get; }
    int? Limit { get; }
    DateTimeOffset? NextReset { get; }
    string? AllowanceNotice => null;
    /// <summary>
    /// By default refreshing does nothing, for analyzers without an allowance.
    /// </summary>
    Task RefreshAllowanceAsync(CancellationToken token = default) => Task.CompletedTask;
}
