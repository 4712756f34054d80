/*
 * Immutable account, session and access records. The session and access records return fixed text
 * from ToString, so formatting one never prints its token. AccountException pairs a short code
 * with the user-facing message.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
namespace EvriTor.Core.Accounts;
public sealed record AccountUser(string Id,string Email,string DisplayName,string? FirebaseUid=null){
 /// <summary>
 /// Throws with code "identity" when no Firebase UID is set, instead of returning null.
 /// </summary>
 public string UsageScope=>FirebaseUid??throw new AccountException("identity","Sign in again to connect your Firebase account.");
}public sealed record AccountSession(string Origin,string Token,AccountUser User,DateTimeOffset ExpiresAt,FirebaseCredential Credential){public override string ToString()=>"AccountSession (protected)";}public sealed record AccountResult(bool VerificationRequired,bool VerificationSent=false);public sealed record BackendAccess(string AccountId,string IdToken){public Uri Api(string path)=>new(Highlights.HostedAnalysisClient.Service,"v1/"+path);public override string ToString()=>"BackendAccess (protected)";}public sealed record GatewayAccess(string AccountId,string Token){public override string ToString()=>"GatewayAccess (protected)";}
public sealed class AccountException(string code,string message):Exception(message){public string Code{get;}=code;}
