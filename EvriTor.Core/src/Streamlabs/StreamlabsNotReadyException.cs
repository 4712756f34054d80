/*
 * Declares a Streamlabs not-ready error, an IOException carrying a message.
 */
namespace EvriTor.Core.Streamlabs;
public sealed class StreamlabsNotReadyException(string message) : System.IO.IOException(message) { }
