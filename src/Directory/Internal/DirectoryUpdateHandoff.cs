/*
 * Hands a prepared update to a helper executable in a work directory. CommitAsync checks the
 * helper against its expected hash and launches it with the plan file. It then polls every 25 ms
 * for up to ten seconds until the helper writes started.json or exits. CancelAsync and
 * DisposeAsync delete the prepared files instead. A shared _state lets only the first of these
 * three calls do its work, and that call disposes the owner stream.
 */
using System.Diagnostics;
namespace Dalvotec.Directory.Internal;
internal sealed class DirectoryUpdateHandoff(string work,string helperHash,bool canRestart,FileStream owner):IUpdateHandoff{
private string _work=work;private string _helperHash=helperHash;private FileStream _owner=owner;
public bool CanRestart{get;}=canRestart;
/// <summary>
/// 0 means unused, 1 committed, 2 discarded or failed. Each entry point swaps it from 0 with
/// CompareExchange, so any later call finds it non-zero and does no work.
/// </summary>
private int _state;
public async Task<UpdateResult> CommitAsync(bool restart,CancellationToken cancellationToken=default)
{
if(restart&&!CanRestart)throw new InvalidOperationException("No restart entry was configured when the update was prepared.");
// This check comes after the restart guard, so a bad restart request throws without using up the
// handoff.
if(Interlocked.CompareExchange(ref _state,1,0)!=0)return new(UpdateResultStatus.Failed,UpdatePhase.None,"The handoff was already used.");
try{return await StartAsync(restart,cancellationToken).ConfigureAwait(false);}
finally{_owner.Dispose();}
}
private async Task<UpdateResult> StartAsync(bool restart,CancellationToken cancellationToken)
{
Process process;ProcessStartInfo p;
// If the helper cannot be started, for example after cancellation or a failed verification, the
// state becomes 2, the prepared files are deleted and the exception is rethrown.
try
{
var helper=Path.Combine(_work,DirectoryFiles.HelperName);await DirectoryHelper.VerifyAsync(helper,_helperHash,cancellationToken).ConfigureAwait(false);
cancellationToken.ThrowIfCancellationRequested();
p=StartInfo(helper,_work,"apply","--plan",Path.Combine(_work,"plan.json"));if(!restart)p.ArgumentList.Add("--no-restart");
process=Process.Start(p)??throw new IOException("The native update helper could not start.");
}catch{Interlocked.Exchange(ref _state,2);await DirectoryFiles.DeletePreparedAsync(_work,true).ConfigureAwait(false);throw;}
using(process){
var elapsed=Stopwatch.StartNew();
while(elapsed.Elapsed<TimeSpan.FromSeconds(10))
{
// Exit codes 0 to 3 with result.json present return the helper's own result. Code 4 maps to Busy,
// and anything else, such as 7, maps to Failed.
if(process.HasExited){var code=process.ExitCode;return code is>=0 and<=3&&File.Exists(Path.Combine(_work,"result.json"))?DirectoryFiles.ReadResult(_work):new(process.ExitCode==4?UpdateResultStatus.Busy:UpdateResultStatus.Failed,UpdatePhase.Applying,$"Helper exited with code {process.ExitCode}. Diagnostic directory: {_work}");}
// started.json is the helper's acknowledgement. Disposing the Process only releases the handle, so
// the helper keeps running.
if(File.Exists(Path.Combine(_work,"started.json")))return new(UpdateResultStatus.Started,UpdatePhase.WaitingForExit);
await Task.Delay(25).ConfigureAwait(false);
}
// Helper never acknowledged within 10s. Kill it so we don't leak a process
// that can later modify the install directory after self-exit.
try{if(!process.HasExited)process.Kill();}
catch(InvalidOperationException)when(process.HasExited){}
// The killed helper must exit before its work directory is deleted, so no token can cut this wait
// short.
await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
Interlocked.Exchange(ref _state,2);
await DirectoryFiles.DeletePreparedAsync(_work,true).ConfigureAwait(false);
return new(UpdateResultStatus.Failed,UpdatePhase.WaitingForExit,"The helper did not acknowledge the handoff within ten seconds and was stopped. The application can keep running.");
}
}
public async Task<UpdateResult> CancelAsync(CancellationToken cancellationToken=default)
{
cancellationToken.ThrowIfCancellationRequested();
if(Interlocked.CompareExchange(ref _state,2,0)!=0) return new(UpdateResultStatus.Failed,UpdatePhase.None,"The handoff was already used.");
try{await DirectoryFiles.DeletePreparedAsync(_work,true).ConfigureAwait(false);}finally{_owner.Dispose();}
return new(UpdateResultStatus.Cancelled,UpdatePhase.Preparing);
}
public async ValueTask DisposeAsync()
{if(Interlocked.CompareExchange(ref _state,2,0)!=0)return;try{await DirectoryFiles.DeletePreparedAsync(_work,true).ConfigureAwait(false);}finally{_owner.Dispose();}}
/// <summary>
/// With UseShellExecute off, ArgumentList passes each argument separately and no window is shown.
/// </summary>
internal static ProcessStartInfo StartInfo(string helper,string work,params string[] args){var p=new ProcessStartInfo(helper){WorkingDirectory=work,UseShellExecute=false,CreateNoWindow=true};foreach(var arg in args)p.ArgumentList.Add(arg);return p;}
}
