/*
 * An exception holding a string code, a numeric status and an optional current ClipRating;
 * Retryable is true for status 0, 401, 403, 408, 429 and any status of 500 or more.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using EvriTor.Contracts;

namespace EvriTor.Core.Accounts;

public sealed class AccountRecordsException(
    string code,
    int status,
    string message,
    ClipRating? current = null) : Exception(message)
{
    public string Code { get; } = code;
    public int Status { get; } = status;
    public ClipRating? Current { get; } = current;
    public bool Retryable => Status == 0 || Status is 401 or 403 or 408 or 429 or >= 500;
}
