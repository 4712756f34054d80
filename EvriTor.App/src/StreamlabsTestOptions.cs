/*
 * Carries an executable path and an optional VoiceWave value, defaulting to null.
 */
namespace EvriTor.App;
internal sealed record StreamlabsTestOptions(string Executable, string? VoiceWave = null);
