/*
 * Runs external programs, largely git, as child processes with a cleared environment, bounded
 * output and a timeout, and reports failures as coded WorkerException values. StartInfo builds the
 * launch settings. RunAsync and WriteOutputAsync read HOME and TMPDIR back out of that
 * environment, so any ProcessStartInfo passed to them needs both keys. On any failure or
 * cancellation, both methods kill the whole process tree before rethrowing.
 */
using System.Diagnostics;
using System.Text;
namespace EvriTor.Core.AdminRunner;
public sealed record WorkerProcessResult(int ExitCode,string Output,string Error);
public static class WorkerProcess
{
 public static ProcessStartInfo StartInfo(string executable,string cwd,string privateHome,IEnumerable<string> arguments)
 {
  // Clearing the inherited environment leaves the child only the variables set below. Stdin is
  // redirected so it can be closed right after start, giving the child immediate end of input.
  var start=new ProcessStartInfo(executable){WorkingDirectory=cwd,UseShellExecute=false,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true};start.Environment.Clear();
  start.Environment["PATH"]="/usr/bin:/bin:/usr/sbin:/sbin";start.Environment["HOME"]=privateHome;start.Environment["TMPDIR"]=Path.Combine(privateHome,"tmp");start.Environment["LANG"]="en_US.UTF-8";
  // Git skips system and global config files, and the three numbered key/value pairs set an empty
  // credential helper, point hooks at the null device and set protocol.allow to never.
  start.Environment["GIT_CONFIG_NOSYSTEM"]="1";start.Environment["GIT_CONFIG_GLOBAL"]=OperatingSystem.IsWindows()?"NUL":"/dev/null";start.Environment["GIT_TERMINAL_PROMPT"]="0";
  start.Environment["GIT_CONFIG_COUNT"]="3";start.Environment["GIT_CONFIG_KEY_0"]="credential.helper";start.Environment["GIT_CONFIG_VALUE_0"]="";
  start.Environment["GIT_CONFIG_KEY_1"]="core.hooksPath";start.Environment["GIT_CONFIG_VALUE_1"]=OperatingSystem.IsWindows()?"NUL":"/dev/null";
  start.Environment["GIT_CONFIG_KEY_2"]="protocol.allow";start.Environment["GIT_CONFIG_VALUE_2"]="never";
  foreach(var arg in arguments)start.ArgumentList.Add(arg);return start;
 }
 public static async Task<WorkerProcessResult> RunAsync(ProcessStartInfo start,CancellationToken token,int maxOutput=1048576,TimeSpan? timeout=null)
 {
  Directory.CreateDirectory(start.Environment["HOME"]!);Directory.CreateDirectory(start.Environment["TMPDIR"]!);
  // The linked source fires on the caller's token or after the timeout, which is 30 seconds when
  // none is given.
  using var process=new Process{StartInfo=start};using var limit=CancellationTokenSource.CreateLinkedTokenSource(token);limit.CancelAfter(timeout??TimeSpan.FromSeconds(30));
  if(!process.Start())throw new WorkerException("process_failed");process.StandardInput.Close();
  // Both pipes are drained at once so a full pipe buffer cannot block the child. With the default
  // maxOutput of 1048576, stderr is capped at 65536 characters.
  var outTask=ReadBoundedAsync(process.StandardOutput,maxOutput,limit.Token);var errTask=ReadBoundedAsync(process.StandardError,Math.Min(maxOutput,65536),limit.Token);
  var exit=process.WaitForExitAsync(limit.Token);var all=Task.WhenAll(outTask,errTask);
  // Whichever finishes first, both the exit and the readers are awaited, so a reader error such as
  // output_too_large surfaces. Any exception, including the timeout's cancellation, kills the
  // tree.
  try{if(await Task.WhenAny(exit,all)==all)await all;await exit;await all;return new WorkerProcessResult(process.ExitCode,await outTask,await errTask);}catch{TryKillTree(process);throw;}
 }
 internal static async Task WriteOutputAsync(ProcessStartInfo start,string destination,long maximum,CancellationToken token)
 {
  Directory.CreateDirectory(start.Environment["HOME"]!);Directory.CreateDirectory(start.Environment["TMPDIR"]!);
  using var process=new Process{StartInfo=start};using var limit=CancellationTokenSource.CreateLinkedTokenSource(token);limit.CancelAfter(TimeSpan.FromSeconds(30));
  if(!process.Start())throw new WorkerException("process_failed");process.StandardInput.Close();
  var errTask=ReadBoundedAsync(process.StandardError,4096,limit.Token);
  // CreateNew throws if the destination already exists, so an existing file is never overwritten.
  async Task copy(){await using var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None);var buffer=new byte[8192];long total=0;int read;
   // The byte count is checked before writing. With a maximum of 10000, a read that takes the
   // total to 10001 throws before those bytes reach the file.
   while((read=await process.StandardOutput.BaseStream.ReadAsync(buffer,limit.Token))!=0){total+=read;if(total>maximum)throw new WorkerException("unsafe_export");await output.WriteAsync(buffer.AsMemory(0,read),limit.Token);} }
  var copyTask=copy();var exit=process.WaitForExitAsync(limit.Token);var streams=Task.WhenAll(copyTask,errTask);
  try{if(await Task.WhenAny(exit,streams)==streams)await streams;await exit;await streams;if(process.ExitCode!=0)throw new WorkerException("export_failed");}catch{TryKillTree(process);throw;}
 }
 internal static async Task<string> ReadBoundedAsync(StreamReader reader,int maximum,CancellationToken token)
 {
  var text=new StringBuilder();var buffer=new char[4096];int read;
  while((read=await reader.ReadAsync(buffer,token))!=0){if(text.Length+read>maximum)throw new WorkerException("output_too_large");text.Append(buffer,0,read);}return text.ToString();
 }
 internal static bool TryKillTree(Process process)
 {
  // Kill(true) also ends descendants, and the method returns whether the process exited within 5
  // seconds. An InvalidOperationException counts as done, while any other error returns false.
  try{if(!process.HasExited)process.Kill(true);return process.WaitForExit(5_000);}catch(InvalidOperationException){return true;}catch{return false;}
 }
}
public sealed class WorkerException(string code):Exception(MessageFor(code))
{
 public string Code{get;}=code;
 /// <summary>
 /// Codes not listed, such as process_failed, get the last, generic message, while Code keeps the
 /// exact value.
 /// </summary>
 private static string MessageFor(string code)=>code switch{
  "isolation_unverified"=>"Worker execution is disabled: isolation checks did not pass.",
  "device_denied"=>"The computer credential is unavailable or revoked. Pair again after owner approval.",
  "lease_lost"=>"The work lease is no longer valid. No result was submitted.",
  "stop_unconfirmed"=>"Child process cleanup could not be confirmed. Cancellation is not acknowledged.",
  "unsafe_export"=>"The source export contains an unsupported path, link, metadata or sensitive file.",
  "result_rejected"=>"The result failed binding, size or sensitive-content checks.",
  _=>"The local worker could not safely complete this operation."};
}
