/*
 * Holds the settings for an OBS test run; VoiceWave and both flags are optional.
 */
namespace EvriTor.App;
internal sealed record ObsTestOptions(string Executable, string ConfigDirectory, string Video, string? VoiceWave = null,
                                       bool BasicSetup = false, bool TelemetryOnly = false);
