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
   using(var connection=Open()){using var command=connection.CreateCommand();command.CommandText="SELECT id,area,code,version,is_test FROM app_issue_outbox WHERE account=$owner ORDER BY created,id";command.Parameters.AddWithValue("$owner",owner);using var reader=command.ExecuteReader();while(reader.Read())queued.Add((reader.GetString(0),new SubmitAppIssue(reader.GetString(1),reader.GetString(2),reader.GetString(3),reader.GetInt64(4)!=0)));}
   var sent=0;
   foreach(var(id,issue)in queued){
    AppIssueReceipt receipt;
    try{receipt=await client.SubmitAsync(owner,id,issue,token);}
    catch(Exception)when(!token.IsCancellationRequested){retryAfter[owner]=DateTimeOffset.UtcNow.AddMinutes(1);LastStatus="Issue report not sent. It will be retried.";return;}
    if(receipt.State!="accepted"){retryAfter[owner]=DateTimeOffset.UtcNow.AddMinutes(1);LastStatus="The service didn't accept an issue report. It will be retried.";return;}
    using(var connection=Open()){using var command=connection.CreateCommand();command.CommandText="DELETE FROM app_issue_outbox WHERE account=$owner AND id=$id";command.Parameters.AddWithValue("$owner",owner);command.Parameters.AddWithValue("$id",id);command.ExecuteNonQuery();}
    sent++;}
   retryAfter.Remove(owner);
   if(queued.Count>0)LastStatus=sent==1?"Sent 1 issue report.":$"Sent {sent} issue reports.";
  }
  finally{sending.Release();}}}
