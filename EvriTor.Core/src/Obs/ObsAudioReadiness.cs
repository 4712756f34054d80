/*
 * Asks OBS, over its connection, whether any unmuted input sends audio to a track the recording
 * writes, and returns Configured naming the first match or Missing. The recorded track mask comes
 * from the profile helpers in ObsReplayLength; then each input is checked in list order, its
 * tracks first and its mute state second.
 */
using System.Globalization;

namespace EvriTor.Core.Obs;

public sealed partial record ObsAudioReadiness
{
    /// <summary>
    /// Configured when some unmuted input sends audio to a track the recording writes: track 1 in
    /// Simple output, the RecTracks mask in Advanced output.
    /// </summary>
    public static async Task<ObsAudioReadiness> CheckAsync(IObsConnection connection, CancellationToken cancellationToken = default)
    {
        // Bit n of the mask stands for track n+1, so RecTracks 5 means tracks 1 and 3. Simple
        // output, or a value that does not parse, falls back to 1, track 1 alone.
        var recorded = await ObsReplayLength.OutputCategoryAsync(connection, cancellationToken) == "AdvOut"
            && int.TryParse(await ObsReplayLength.ProfileParameterAsync(connection, "AdvOut", "RecTracks", cancellationToken), out var mask) ? mask : 1;
        var inputs = await connection.RequestAsync("GetInputList", null, cancellationToken);
        foreach (var input in inputs.GetProperty("inputs").EnumerateArray())
        {
            var name = input.GetProperty("inputName").GetString();
            System.Text.Json.JsonElement tracks;
            // 604 (InvalidResourceState) is how OBS answers for an input without audio.
            try { tracks = (await connection.RequestAsync("GetInputAudioTracks", new { inputName = name }, cancellationToken)).GetProperty("inputAudioTracks"); }
            catch (ObsException error) when (error.Code == 604) { continue; }
            if ((await connection.RequestAsync("GetInputMute", new { inputName = name }, cancellationToken)).GetProperty("inputMuted").GetBoolean()) continue;
            for (var track = 1; track <= 6; track++)
            {
                // The shift binds before the &, so with mask 5, track 3 tests 5 & 4, which is
                // nonzero. The track keys are the strings "1" to "6".
                if ((recorded & 1 << (track - 1)) != 0 && tracks.TryGetProperty(track.ToString(CultureInfo.InvariantCulture), out var enabled) && enabled.GetBoolean())
                    return new(ObsAudioState.Configured, $"{name} records on track {track}.");
            }
        }
        return new(ObsAudioState.Missing, "No unmuted audio source reaches the recording track.");
    }
}
