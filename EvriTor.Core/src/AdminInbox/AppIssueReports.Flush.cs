using EvriTor.Contracts;
namespace EvriTor.Core.AdminInbox;
public sealed partial class AppIssueReports{
 /// <summary>
 /// Sends the owner's queued reports oldest first, one flush at a time. An accepted report leaves
 /// the outbox; the first failure stops the flush, keeps the rest queued and holds that owner back
 /// for a minute.
 /// </summary>
 public async Task FlushAsync(string owner,CancellationToken token=default){
  await sending.WaitAsync(token);
  try{
   if(retryAfter.TryGetValue(owner,out var until)&&until>DateTimeOffset.UtcNow){LastStatus="Issue reports are waiting to retry.";return;}
   var queued=new List<(string Id,SubmitAppIssue Issue)>();
   using(var c=Open()){using var q=c.CreateCommand();q.CommandText="SELECT id,area,code,version,is_test FROM app_issue_outbox WHERE account=$owner ORDER BY created,id";q.Parameters.AddWithValue("$owner",owner);using var r=q.ExecuteReader();while(r.Read())queued.Add((r.GetString(0),new SubmitAppIssue(r.GetString(1),r.GetString(2),r.GetString(3),r.GetInt64(4)!=0)));}
   var sent=0;
   foreach(var(id,issue)in queued){
    AppIssueReceipt receipt;
    try{receipt=await client.SubmitAsync(owner,id,issue,token);}
    catch(Exception)when(!token.IsCancellationRequested){retryAfter[owner]=DateTimeOffset.UtcNow.AddMinutes(1);LastStatus="Issue report not sent. It will be retried.";return;}
    if(receipt.State!="accepted"){retryAfter[owner]=DateTimeOffset.UtcNow.AddMinutes(1);LastStatus="The service didn't accept an issue report. It will be retried.";return;}
    using(var c=Open()){using var d=c.CreateCommand();d.CommandText="DELETE FROM app_issue_outbox WHERE account=$owner AND id=$id";d.Parameters.AddWithValue("$owner",owner);d.Parameters.AddWithValue("$id",id);d.ExecuteNonQuery();}
    sent++;}
   retryAfter.Remove(owner);
   if(queued.Count>0)LastStatus=sent==1?"Sent 1 issue report.":$"Sent {sent} issue reports.";
  }
  finally{sending.Release();}}}
