using EvriTor.Core.Accounts;
using EvriTor.Contracts;

namespace EvriTor.Core.Clips;

public sealed partial class ClipRatings
{
    /// <summary>
    /// Sends the queued change of an account-backed clip. An accepted put becomes the synced value;
    /// a revision conflict records the account's value for the user to choose; any other failure
    /// leaves the change queued for a later attempt.
    /// </summary>
    private async Task PushAsync(string account, string clipId, CancellationToken token)
    {
        if (client is null || AccountRecordsClient.RemoteId(clipId) is not { } remoteId) return;
        await sync.WaitAsync(token);
        try
        {
            if (Read(account, clipId) is not { MutationId: { } mutation } row) return;
            try
            {
                var saved = await client.PutRatingAsync(account, remoteId, new RatingMutation(mutation, row.Expected ?? row.Revision, row.Stars), token);
                // Only the change that was sent is cleared; one queued meanwhile stays pending.
                Execute("""
                UPDATE account_ratings SET stars=$stars, revision=$revision, mutation_id=NULL, expected=NULL
                WHERE account=$account AND clip_id=$clip AND mutation_id=$mutation
                """, account, clipId, ("$stars", saved.Stars), ("$revision", saved.Revision), ("$mutation", mutation));
            }
            catch (AccountRecordsException e) when (e.Status == 409 && e.Current is { } current)
            {
                Execute("""
                UPDATE account_ratings SET conflict_stars=$stars, conflict_revision=$revision
                WHERE account=$account AND clip_id=$clip AND mutation_id=$mutation
                """, account, clipId, ("$stars", current.Stars), ("$revision", current.Revision), ("$mutation", mutation));
            }
            catch (AccountRecordsException)
            {
            }
        }
        finally
        {
            sync.Release();
        }
    }
}
