/*
 * Shuts Windows down through the system shutdown.exe, and runs the program's own GUI self-test
 * inside a separate, freshly created Windows desktop. Run or RunPreview first makes every path
 * absolute. RunProcess then creates a desktop named with a fixed prefix plus a GUID, relaunches
 * the current executable on it with worker arguments, waits, and passes back the child's exit
 * code. On the worker side, RunWorker and Tests.Run refuse to do anything unless IsIsolated finds
 * the thread on a desktop with that prefix. Tests.Run records each passing check in a static list
 * and writes it to the report file, and its return value becomes the exit code the parent reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace WorkMonitor {
/// <summary>
/// Wraps the one shutdown command the program issues, so that tests can inspect the exact command
/// without running it.
/// </summary>
public static class Shutdown {
  /// <summary>
  /// The /s switch requests a shutdown, /t 0 removes shutdown.exe's own wait, and /d records a
  /// planned reason. There is deliberately no /f, and a test checks for its absence.
  /// </summary>
  public const string Arguments = "/s /t 0 /d p:0:0";
  /// <summary>
  /// Resolves shutdown.exe from Environment.SystemDirectory rather than the search path. Both
  /// streams are redirected so that Run can put the tool's own message into the exception.
  /// </summary>
  public static ProcessStartInfo Command() { return new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), Arguments){UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true}; }
  /// <summary>
  /// Waits at most 5000 ms for shutdown.exe to exit. A null process, a timeout and a nonzero exit
  /// code each become an IOException. In the last case the message is stderr, then stdout, then the
  /// code in parentheses.
  /// </summary>
  public static void Run(){using(var process=Process.Start(Command())){if(process==null)throw new IOException("Windows did not start the shutdown command.");if(!process.WaitForExit(5000))throw new IOException("Windows did not acknowledge the shutdown command.");if(process.ExitCode!=0)throw new IOException(process.StandardError.ReadToEnd()+process.StandardOutput.ReadToEnd()+" ("+process.ExitCode+")");}}
}
/// <summary>
/// Keeps GUI tests off the user's visible desktop by running them in a child process attached to a
/// private desktop.
/// </summary>
public static class TestDesktop {
  /// <summary>
  /// Every isolation desktop name starts with this text. IsIsolated relies on it to recognise that
  /// it is running inside one.
  /// </summary>
  const string Prefix="WorkMonitorAudit_";
  /// <summary>
  /// Mirrors the native startup structure field by field, so the order and types must not change.
  /// RunProcess sets only size and desktop and leaves the rest at zero.
  /// </summary>
  [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct StartupInfo{public uint size;public string reserved;public string desktop;public string title;public uint x;public uint y;public uint width;public uint height;public uint xChars;public uint yChars;public uint fill;public uint flags;public ushort show;public ushort reservedBytes;public IntPtr reservedData;public IntPtr input;public IntPtr output;public IntPtr error;}
  /// <summary>
  /// Filled by CreateProcess with the child's process and thread handles. RunProcess's finally
  /// block must close both.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] struct ProcessInformation{public IntPtr process;public IntPtr thread;public uint pid;public uint tid;}
  [DllImport("user32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern IntPtr CreateDesktop(string name,IntPtr device,IntPtr mode,uint flags,uint access,IntPtr security);
  [DllImport("user32.dll")] static extern bool CloseDesktop(IntPtr desktop);
  [DllImport("user32.dll")] static extern IntPtr GetThreadDesktop(uint thread);
  [DllImport("user32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool GetUserObjectInformation(IntPtr obj,int index,StringBuilder text,uint bytes,out uint needed);
  [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool CreateProcess(string exe,StringBuilder command,IntPtr processSecurity,IntPtr threadSecurity,bool inherit,uint flags,IntPtr env,string directory,ref StartupInfo startup,out ProcessInformation child);
  [DllImport("kernel32.dll")] static extern uint WaitForSingleObject(IntPtr handle,uint ms);
  [DllImport("kernel32.dll")] static extern bool GetExitCodeProcess(IntPtr process,out uint code);
  [DllImport("kernel32.dll")] static extern bool TerminateProcess(IntPtr process,uint code);
  [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
  /// <summary>
  /// Quotes one argument so that standard Windows command-line parsing gives it back unchanged.
  /// Backslashes are counted and only written out when the next character is known. Before a quote
  /// they are doubled plus one escape, before anything else they stay as they are, and at the end
  /// they are doubled so the closing quote survives. For example, a\"b becomes "a\\\"b", and
  /// C:\dir\ becomes "C:\dir\\".
  /// </summary>
  static string Quote(string text){var b=new StringBuilder("\"");int slashes=0;foreach(var c in text){if(c=='\\'){slashes++;continue;}if(c=='"'){b.Append('\\',slashes*2+1);b.Append(c);} else {b.Append('\\',slashes);b.Append(c);}slashes=0;}b.Append('\\',slashes*2);return b.Append('"').ToString();}
  /// <summary>
  /// The child's working directory is set to the executable's folder, so a relative report path
  /// would resolve somewhere else in the child. It is made absolute here for that reason.
  /// </summary>
  public static int Run(string report) { report=Path.GetFullPath(report); return RunProcess(new[]{"--self-test-worker",report}); }
  /// <summary>
  /// Clones the arguments so the caller's array is left alone. Element 0 is replaced by the worker
  /// flag, and element 1, the output path, is made absolute for the same working-directory reason
  /// as in Run.
  /// </summary>
  public static int RunPreview(string[] args) { var worker=(string[])args.Clone(); worker[0]="--preview-worker"; if(worker.Length<2)throw new ArgumentException("Preview output path is required."); worker[1]=Path.GetFullPath(worker[1]); return RunProcess(worker); }
  /// <summary>
  /// Returns the child's exit code, or throws if the desktop cannot be made, the launch fails, the
  /// wait fails, or the child runs past the limit. The desktop and both child handles are released
  /// on every path.
  /// </summary>
  static int RunProcess(string[] args) {
    // A fresh GUID per run keeps concurrent or leftover audits from sharing a desktop.
    string name=Prefix+Guid.NewGuid().ToString("N");
    // If this fails, nothing has been launched yet, so the error message can truthfully say no
    // window appeared.
    IntPtr desktop=CreateDesktop(name,IntPtr.Zero,IntPtr.Zero,0,0x1ff,IntPtr.Zero);
    if(desktop==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error(),"Cannot isolate GUI audit; no test window was opened on your desktop.");
    // Starts with zero handles, so the finally block closes only handles that CreateProcess
    // actually returned.
    var child=new ProcessInformation();
    try {
      string exe=Process.GetCurrentProcess().MainModule.FileName;
      // The size field must hold the structure's marshalled size. Setting desktop to the new name
      // is what places the child's windows on the isolated desktop.
      var startup=new StartupInfo{size=(uint)Marshal.SizeOf(typeof(StartupInfo)),desktop=name};
      // Relaunches the same executable. Each piece is quoted separately, so paths with spaces or
      // quotes reach the child intact.
      var command=new StringBuilder(Quote(exe));foreach(var arg in args)command.Append(' ').Append(Quote(arg));
      if(!CreateProcess(exe,command,IntPtr.Zero,IntPtr.Zero,false,0x08000000,IntPtr.Zero,Path.GetDirectoryName(exe),ref startup,out child))throw new Win32Exception(Marshal.GetLastWin32Error(),"Cannot launch isolated GUI audit; no test window was opened on your desktop.");
      // Waits up to 600000 ms, which is ten minutes. Only a result of 0 counts as the child having
      // finished. Anything else kills the child with code 1 and allows it 5000 ms to go before
      // throwing.
      uint wait=WaitForSingleObject(child.process,600000); if(wait!=0){TerminateProcess(child.process,1);WaitForSingleObject(child.process,5000);throw new IOException("Isolated audit timed out or could not be awaited.");}
      // The unsigned exit code is cast to int, so Tests.Run's 0 or 1 arrives unchanged.
      uint code; if(!GetExitCodeProcess(child.process,out code))throw new Win32Exception(Marshal.GetLastWin32Error());return (int)code;
    } finally {
      // Runs after success, failure or timeout alike. Handles are closed before the desktop
      // itself.
      if(child.thread!=IntPtr.Zero)CloseHandle(child.thread);
      if(child.process!=IntPtr.Zero)CloseHandle(child.process);
      CloseDesktop(desktop);
    }
  }
  /// <summary>
  /// Reads the name of the current thread's desktop into a 256-character buffer, passed as 512
  /// bytes. It is true only when that query succeeds and the name begins with Prefix, compared
  /// ordinally.
  /// </summary>
  public static bool IsIsolated { get {uint needed;var name=new StringBuilder(256);return GetUserObjectInformation(GetThreadDesktop(GetCurrentThreadId()),2,name,512,out needed)&&name.ToString().StartsWith(Prefix,StringComparison.Ordinal);} }
  /// <summary>
  /// Switches WPF to software rendering for the whole process before any window exists, then hands
  /// over to the test suite.
  /// </summary>
  public static int RunWorker(string report) { if(!IsIsolated)throw new InvalidOperationException("GUI tests refused on the user desktop. Use --self-test, which isolates them automatically.");System.Windows.Media.RenderOptions.ProcessRenderMode=System.Windows.Interop.RenderMode.SoftwareOnly;return Tests.Run(report); }
}
/// <summary>
/// The self-test suite. Each assertion goes through Check, and the first failure ends the run.
/// </summary>
public static class Tests {
  /// <summary>
  /// Check throws on the first false condition, so results always holds exactly the passes recorded
  /// before any failure. The list is static and only ever grows.
  /// </summary>
  static readonly List<string> results=new List<string>(); static void Check(bool condition,string name){if(!condition)throw new Exception("FAIL: "+name);results.Add("PASS: "+name);}
  /// <summary>
  /// Builds a snapshot marked complete, with one conversation per given state. Calling it with no
  /// states gives an empty list.
  /// </summary>
  static Snapshot Data(params Activity[] states){return new Snapshot{Complete=true,Rows=states.Select(s=>new Conversation{State=s}).ToList()};}
  /// <summary>
  /// Produces one newline-terminated JSONL line whose payload type is the given string. Tests trim
  /// the newline to simulate a half-written line.
  /// </summary>
  static string Event(string type){return "{\"type\":\"event_msg\",\"payload\":{\"type\":\""+type+"\"}}\n";}
  public static int Run(string report) {
    // Tests.Run checks isolation again itself, so calling it directly cannot open windows on the
    // user's desktop.
    if(!TestDesktop.IsIsolated)throw new InvalidOperationException("GUI tests require the isolated audit desktop.");
    // Put temporary history beside the report.
    string resultDir=Path.GetDirectoryName(Path.GetFullPath(report));string temp=Path.Combine(resultDir,"test-fixtures-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);
    // Everything below writes only into temp, which the finally block empties and removes.
    try {
      Check(LocalSource.HistoryActivity("inProgress","")==Activity.Active,"paginated running turn is active");
      var epoch=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc);
      // The database turn is stamped at 100 seconds after the epoch. These checks require that a
      // rollout event newer than 100 decides the state and an older one does not. They also
      // require that Unknown on either side, when it applies, stays Unknown.
      Check(LocalSource.ReconcileHistory(Activity.Idle,100,Activity.Active,epoch.AddSeconds(101))==Activity.Active,"new rollout start overrides stale terminal history");
      Check(LocalSource.ReconcileHistory(Activity.Idle,100,Activity.Idle,epoch.AddSeconds(102))==Activity.Idle,"new rollout completion restores idle");
      Check(LocalSource.ReconcileHistory(Activity.Idle,100,Activity.Active,epoch.AddSeconds(99))==Activity.Idle,"old rollout start cannot override newer completion");
      Check(LocalSource.ReconcileHistory(Activity.Active,100,Activity.Idle,epoch.AddSeconds(99))==Activity.Active,"newer running database turn overrides old completion");
      Check(LocalSource.ReconcileHistory(Activity.Active,100,Activity.Idle,epoch.AddSeconds(101))==Activity.Idle,"new completion overrides stale running database turn");
      Check(LocalSource.ReconcileHistory(Activity.Unknown,100,Activity.Idle,epoch.AddSeconds(101))==Activity.Unknown,"ambiguous database turn cannot authorize shutdown");
      Check(LocalSource.ReconcileHistory(Activity.Idle,100,Activity.Unknown,epoch.AddSeconds(101))==Activity.Unknown,"partial new terminal event suspends shutdown");
      // A terminal status counts as Idle only when its second argument is non-empty. The next
      // checks show that an empty one or an unrecognised status gives Unknown.
      foreach(var state in new[]{"completed","failed","interrupted"})Check(LocalSource.HistoryActivity(state,"100")==Activity.Idle,"paginated terminal turn is idle: "+state);
      Check(LocalSource.HistoryActivity("completed","")==Activity.Unknown,"unfinished terminal database entry blocks shutdown");
      Check(LocalSource.HistoryActivity("newStatus","100")==Activity.Unknown,"unknown database status blocks shutdown");
      ShellIdentity.Test(Check,temp);
      long delay;
      // Arguments are hours, minutes, seconds. All blank means 300 seconds, and 1, 2, 3 combine as
      // 3600 + 120 + 3 = 3723.
      Check(StopController.ParseDelay("","","",out delay)&&delay==300,"blank delay defaults to five minutes");
      Check(StopController.ParseDelay("  ","  ","  ",out delay)&&delay==300,"whitespace delay defaults to five minutes");
      Check(StopController.ParseDelay("1","2","3",out delay)&&delay==3723,"hours minutes seconds combined");
      Check(StopController.ParseDelay("","","1",out delay)&&delay==1,"one second accepted");
      Check(StopController.ParseDelay("24","0","0",out delay)&&delay==86400,"24 hours accepted");
      Check(StopController.ParseDelay("24","0","1",out delay)&&delay==86401,"more than 24 hours accepted");
      Check(!StopController.ParseDelay("0","0","0",out delay),"explicit zero delay rejected");
      // Only plain ASCII digits are accepted. Signs, exponents, separators, decimals, words and
      // non-Latin digits are all rejected, and minutes must stay below 60.
      foreach(var bad in new[]{"-1","NaN","Infinity","60","oops","1e2","1,2","0.1","+1","١"})Check(!StopController.ParseDelay("0",bad,"0",out delay),"invalid minute component rejected: "+bad);
      Check(!StopController.ParseDelay("0","0","60",out delay),"seconds limited to 59");
      Check(StopController.ParseDelay("1000","59","59",out delay)&&delay==3603599,"1000 hours with minutes and seconds accepted");
      // 1000000000 hours × 3600 is 3,600,000,000,000 seconds, well beyond int. A value too large
      // even for that must be rejected rather than wrap around.
      Check(StopController.ParseDelay("1000000000","0","0",out delay)&&delay==3600000000000L,"large hour count uses 64-bit arithmetic");
      Check(!StopController.ParseDelay("9999999999999999999999999999","0","0",out delay),"unrepresentable hour count rejected without overflow");
      Check(Shutdown.Command().FileName==Path.Combine(Environment.SystemDirectory,"shutdown.exe"),"shutdown uses trusted Windows executable");Check(!Shutdown.Command().Arguments.Contains("/f"),"shutdown is immediate only after monitored delay and never forced");
      // Exhaustive low-time boundary sweep; all three integer fields are inclusive
      // and independent. This is 96,746 exact cases, not a sample.
      for(var hours=0;hours<=25;hours++)for(var minutes=0;minutes<=60;minutes++)for(var seconds=0;seconds<=60;seconds++){
        // Every field goes through the string parser exactly as typed, so this exercises the same
        // path the UI uses.
        bool parsed=StopController.ParseDelay(hours.ToString(),minutes.ToString(),seconds.ToString(),out delay);
        var total=hours*3600+minutes*60+seconds;
        // A combination is valid exactly when minutes and seconds are each at most 59 and the
        // total is positive. There is no upper limit on hours.
        bool expected=minutes<=59&&seconds<=59&&total>0;
        if(parsed!=expected||(parsed&&delay!=total))throw new Exception("Duration boundary sweep failed");
      }
      Check(true,"96746 duration boundary combinations checked");
      var stop=new StopController();
      // Arm takes minutes, so Arm(1) is 60 seconds. While any agent is active, no deadline exists.
      stop.Arm(1); Check(!stop.Tick(0,Data(Activity.Active))&&stop.Deadline==null,"active agent prevents countdown");
      // An idle reading at 1 and another at 4 show three seconds of stable inactivity. Only then
      // does the deadline start, at 4 + 60 = 64.
      Check(!stop.Tick(1,Data(Activity.Idle))&&stop.Deadline==null,"stable inactivity required");stop.Tick(4,Data(Activity.Idle));Check(stop.Deadline==64,"delay starts after all agents are idle");
      // Firing disarms the controller, so a later tick returns false even when everything is idle.
      Check(!stop.Tick(63,Data(Activity.Idle)),"does not fire before deadline");Check(stop.Tick(64,Data(Activity.Idle))&&stop.Fired&&!stop.Armed,"fires exactly at deadline");Check(!stop.Tick(65,Data(Activity.Idle)),"popup fires once");
      stop.Arm(1);stop.Tick(0,Data(Activity.Idle));stop.Tick(3,Data(Activity.Idle));stop.Cancel();Check(!stop.Tick(100,Data(Activity.Idle))&&stop.Deadline==null,"cancel clears timer");
      stop.Arm(1);stop.Tick(0,Data(Activity.Idle));stop.Tick(3,Data(Activity.Idle));stop.Tick(10,Data(Activity.Active));Check(stop.Deadline==null,"new activity resets timer");
      stop.Tick(20,Data(Activity.Idle));stop.Tick(23,Data(Activity.Idle));Check(stop.Deadline==83,"full delay restarts after resumed work ends");
      // Unknown, an incomplete inventory, an error, null and an empty list all leave the deadline
      // null. Only a complete, error-free and non-empty all-idle snapshot counts.
      stop.Tick(30,Data(Activity.Unknown));Check(stop.Deadline==null,"unknown state suspends countdown");
      var partial=Data(Activity.Idle);partial.Complete=false;Check(!stop.Tick(100,partial)&&stop.Deadline==null,"incomplete inventory blocks countdown");
      var errored=Data(Activity.Idle);errored.Error="fixture error";Check(!stop.Tick(101,errored)&&stop.Deadline==null,"error-bearing snapshot blocks countdown even if marked complete");
      Check(!stop.Tick(102,null),"null snapshot blocks countdown");
      Check(!stop.Tick(200,Data()),"empty list cannot trigger test");
      // Deterministic local-clock anchor at the day boundary.
      var local=new DateTime(2026,10,9,23,59,0);
      // Arm(5) is 300 seconds. Before any countdown, the estimate is now + 300 + the 3-second
      // inactivity check, which gives 303.
      stop.Arm(5);Check(stop.EstimatedTime(0,local)==local.AddSeconds(303),"provisional time includes delay and inactivity verification");
      Check(stop.EstimatedTime(10,local.AddSeconds(10))==local.AddSeconds(313),"provisional time moves while work remains active");
      stop.Tick(10,Data(Activity.Idle));stop.Tick(13,Data(Activity.Idle));
      // Idle at 10 and 13 fixes the deadline at 313. From then on the estimate comes from that
      // deadline rather than from the current time.
      Check(stop.EstimatedTime(13,local.AddSeconds(13))==local.AddSeconds(313),"countdown fixes the shutdown time");
      Check(stop.EstimatedTime(20,local.AddSeconds(20))==local.AddSeconds(313),"fixed shutdown time does not slide during countdown");
      stop.Tick(21,Data(Activity.Active));
      // Activity at 21 returns to a provisional estimate of 21 + 303 = 324.
      Check(stop.EstimatedTime(21,local.AddSeconds(21))==local.AddSeconds(324),"resumed work makes shutdown time provisional again");
      stop.Cancel();Check(stop.EstimatedTime(30,local)==null,"cancellation clears estimated time");
      // Arm(0.01) is 0.6 seconds, so idle ticks at 0 and 3 give a deadline of 3.6.
      stop.Cancel();stop.Arm(0.01);stop.Tick(0,Data(Activity.Idle));stop.Tick(3,Data(Activity.Idle));
      Check(stop.Tick(3.6,Data(Activity.Idle)),"fractional-minute test works");
      // One reader is reused across writes, so these checks test its incremental state: only
      // newline-terminated lines count, and a shrunk or rewritten file resets it.
      var rollout=Path.Combine(temp,"rollout.jsonl");var reader=new RolloutReader();
      File.WriteAllText(rollout,Event("task_started"),new UTF8Encoding(false));
      Check(reader.Read(rollout)==Activity.Active,"real task_started event sets active");Check(reader.Read(rollout)==Activity.Active,"no new data preserves active status");
      // A trailing unterminated start yields Unknown instead of falling back to the earlier
      // completion. An unterminated completion leaves the last proven Active in place until its
      // newline arrives.
      File.WriteAllText(rollout,Event("task_complete")+Event("task_started").TrimEnd('\n'),new UTF8Encoding(false));Check(reader.Read(rollout)==Activity.Unknown,"unfinished task start cannot reuse an earlier idle event");File.WriteAllText(rollout,Event("task_started"),new UTF8Encoding(false));File.AppendAllText(rollout,Event("task_complete").TrimEnd('\n'),new UTF8Encoding(false));Check(reader.Read(rollout)==Activity.Active,"unfinished completion keeps proven active status and blocks shutdown");File.AppendAllText(rollout,"\n",new UTF8Encoding(false));
      Check(reader.Read(rollout)==Activity.Idle,"completed JSON line marks idle");Check(reader.Read(rollout)==Activity.Idle,"no new data preserves idle status");
      File.AppendAllText(rollout,Event("task_started")+Event("error"),new UTF8Encoding(false));Check(reader.Read(rollout)==Activity.Active,"error does not imply inactive");File.AppendAllText(rollout,Event("turn_aborted"),new UTF8Encoding(false));Check(reader.Read(rollout)==Activity.Idle,"aborted turn becomes idle");
      File.WriteAllText(rollout,"{}\n",new UTF8Encoding(false));Check(reader.Read(rollout)==Activity.Unknown,"truncated file invalidates previous state");
      Check(reader.Read(Path.Combine(temp,"missing"))==Activity.Unknown,"missing rollout is unknown");File.AppendAllText(rollout,"{broken\n",new UTF8Encoding(false));Check(reader.Read(rollout)==Activity.Unknown,"malformed rollout blocks scheduling");
      var extended=@"\\?\"+rollout;File.WriteAllText(rollout,Event("task_complete"),new UTF8Encoding(false));Check(new RolloutReader().Read(extended)==Activity.Idle,"extended Windows path format supported");
      File.WriteAllText(rollout,Event("task_started"),new UTF8Encoding(false));Check(reader.Read(rollout)==Activity.Active,"active state before history rewrite");
      File.WriteAllText(rollout,Event("task_complete"),new UTF8Encoding(false));Check(reader.Read(rollout)==Activity.Idle,"rewritten larger history clears stale active state");
      File.WriteAllText(rollout,Event("task_started")+" \n",new UTF8Encoding(false));Check(reader.Read(rollout)==Activity.Active,"restarted work after history rewrite remains active");
      // One JSON line of about 12 MB follows the start marker. The reader must still report
      // Active, and must go on to see the completion appended after it.
      File.WriteAllText(rollout,Event("task_started")+"{\"type\":\"response_item\",\"payload\":\""+new string('x',12*1024*1024)+"\"}\n",new UTF8Encoding(false));
      Check(reader.Read(rollout)==Activity.Active,"active marker beyond 8 MB still detected");
      File.AppendAllText(rollout,Event("task_complete"),new UTF8Encoding(false));Check(reader.Read(rollout)==Activity.Idle,"large active history becomes idle after completion");
      File.AppendAllText(rollout,Event("task_started")+"{\"type\":",new UTF8Encoding(false));Check(reader.Read(rollout)==Activity.Active,"unfinished write preserves proven active status");
      QuotaTests.Run(Check);
      ChatGptTests.Run(Check,temp);
      ChatGptRelayTests.Run(Check, temp);
      // Progress lines go to a side file, so a run that hangs or crashes still shows how far it
      // got.
      File.AppendAllText(report+".progress","Quota and core checks passed.\n");
      UpdateTests.Run(Check,temp);File.AppendAllText(report+".progress","Updater checks passed.\n");
      // Windows are built with fixed constructor flags and closed one at a time. Each fresh window
      // after this isolates its scenario from state left by earlier checks.
      var win=new MainWindow(true,false,false);File.AppendAllText(report+".progress","Fixture window created.\n");win.VerifyResponsiveLayout(Check,Path.GetDirectoryName(Path.GetFullPath(report)));win.VerifyTransparentBedFiles(Check,temp);win.VerifyUi(Check);File.AppendAllText(report+".progress","UI checks passed.\n");win.VerifyFullscreen(Check);win.VerifyFullscreenAudit(Check);File.AppendAllText(report+".progress","Fullscreen checks passed.\n");win.VerifyLifecycleAudit(Check);win.VerifyCompactScrollbars(Check);win.Close();
      var recovered=new MainWindow(true,false,false);recovered.VerifyScreenRecovery(Check);recovered.Close();
      var blocked=new MainWindow(true,false,false);blocked.VerifyBlockedShutdownExplanation(Check);blocked.Close();
      var chat=new MainWindow(true,false,false);chat.VerifyChatGptCatalog(Check);chat.Close();
      var relay=new MainWindow(true,false,false);relay.VerifyChatGptRelay(Check);relay.Close();
      // The report is the list of passes, a blank line, and the count. The 0 returned here becomes
      // the child's exit code seen by RunProcess.
      File.WriteAllText(report,string.Join("\n",results)+"\n\n"+results.Count+" tests passed.\n",Encoding.UTF8);return 0;
    } catch(Exception ex) {File.WriteAllText(report,string.Join("\n",results)+"\n"+ex,Encoding.UTF8);return 1;} finally {foreach(var file in Directory.GetFiles(temp))File.Delete(file);Directory.Delete(temp);}
  }
}
/// <summary>
/// Holds release details as plain properties with no behaviour. The property names are lower-case
/// as written.
/// </summary>
public sealed class Release { public string version { get; set; } public long bytes { get; set; } public string sha256 { get; set; } public string download { get; set; } }
/// <summary>
/// Holds the details of one update job as plain data, including a name-to-name files map and the
/// parent as an int.
/// </summary>
public sealed class UpdateJob { public string target { get; set; } public string stage { get; set; } public string version { get; set; } public Dictionary<string,string> files { get; set; } public int parent { get; set; } public long started { get; set; } public bool english { get; set; } }
}
