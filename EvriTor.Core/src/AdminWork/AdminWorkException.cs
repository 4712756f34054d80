/*
 * Exception that carries a string Code alongside its message.
 */
namespace EvriTor.Core.AdminWork;

public sealed class AdminWorkException(string code, string message, Exception? inner = null) : Exception(message, inner)
{
    public string Code { get; } = code;
}
