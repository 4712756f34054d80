using System.Text.RegularExpressions;

namespace EvriTor.Core;

public static partial class LogRedactor
{
    /// <summary>Matches private key headers, cloud access keys, code-hosting tokens,
    /// AI service keys and bearer tokens.</summary>
    [GeneratedRegex(@"-----BEGIN (?:[A-Z ]+ )?PRIVATE KEY-----|(?:AKIA|ASIA)[A-Z0-9]{16}|gh[pousr]_[A-Za-z0-9]{20,}|github_pat_[A-Za-z0-9_]{20,}|sk-(?:proj-)?[A-Za-z0-9_-]{24,}|Bearer [A-Za-z0-9_.-]{20,}", RegexOptions.CultureInvariant)]
    internal static partial Regex SecretDetectionRegex();
}
