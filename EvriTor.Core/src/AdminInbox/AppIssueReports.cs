/*
 * Keeps a per-account SQLite outbox of app issue reports that are sent through the injected
 * client. Initialize creates the table and must run before the other calls. ReportAsync validates
 * a report, stores it, and by default then calls FlushAsync for that owner. Each operation opens
 * its own connection.
 */
using EvriTor.Contracts;
using Microsoft.Data.Sqlite;
namespace EvriTor.Core.AdminInbox;
public sealed partial class AppIssueReports(string databasePath, IAppIssueClient client){
 /// <summary>
 /// Creates the database folder if it is missing. Pooling is off, so disposing a connection
 /// releases the file.
 /// </summary>
 string db=databasePath;IAppIssueClient client=client;readonly SemaphoreSlim sending=new(1);readonly Dictionary<string,DateTimeOffset>retryAfter=[];public string LastStatus{get;private set;}="No issue reports sent.";SqliteConnection Open(){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(db))!);var connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=db,Pooling=false}.ToString());connection.Open();return connection;}
 /// <summary>
 /// The (account,id) key makes a repeated event ID for the same account a no-op under INSERT OR
 /// IGNORE.
 /// </summary>
 public void Initialize(){using var connection=Open();using var command=connection.CreateCommand();command.CommandText="CREATE TABLE IF NOT EXISTS app_issue_outbox(account TEXT NOT NULL,id TEXT NOT NULL,area TEXT NOT NULL,code TEXT NOT NULL,version TEXT NOT NULL,is_test INTEGER NOT NULL,created TEXT NOT NULL,PRIMARY KEY(account,id));";command.ExecuteNonQuery();}
 public int Pending(string owner){using var connection=Open();using var command=connection.CreateCommand();command.CommandText="SELECT COUNT(*) FROM app_issue_outbox WHERE account=$owner";command.Parameters.AddWithValue("$owner",owner);return Convert.ToInt32(command.ExecuteScalar());}
 /// <summary>
 /// A supplied eventId must be in GUID "D" form (36 characters with hyphens), so a retry with the
 /// same ID is not stored twice.
 /// </summary>
 public async Task ReportAsync(string owner,string area,string code,string version,bool isTest=false,string?eventId=null,CancellationToken token=default,bool sendNow=true){if(string.IsNullOrWhiteSpace(owner)||owner.Length>128||!AppIssueCatalog.IsKnown(area,code)||!AppIssueCatalog.IsValidVersion(version))throw new ArgumentException("Invalid issue report.");string id=eventId??Guid.NewGuid().ToString("D");if(!Guid.TryParseExact(id,"D",out _))throw new ArgumentException("Invalid event ID.");
  // Inserting and trimming share one transaction, so each owner keeps at most the newest 100 rows.
  // UTC "O" timestamps sort by time, with id breaking ties. A 101st report removes the oldest row.
  using(var connection=Open()){using var transaction=connection.BeginTransaction();using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText="INSERT OR IGNORE INTO app_issue_outbox VALUES($owner,$id,$area,$code,$version,$test,$created); DELETE FROM app_issue_outbox WHERE account=$owner AND id NOT IN (SELECT id FROM app_issue_outbox WHERE account=$owner ORDER BY created DESC,id DESC LIMIT 100);";command.Parameters.AddWithValue("$owner",owner);command.Parameters.AddWithValue("$id",id);command.Parameters.AddWithValue("$area",area);command.Parameters.AddWithValue("$code",code);command.Parameters.AddWithValue("$version",version);command.Parameters.AddWithValue("$test",isTest?1:0);command.Parameters.AddWithValue("$created",DateTimeOffset.UtcNow.ToString("O"));command.ExecuteNonQuery();transaction.Commit();}
  // With sendNow false the report only stays queued.
  if(sendNow)await FlushAsync(owner,token);}}
