/*
 * Main turns the command line into one mode: shell registration, an update job, self-tests and
 * previews, diagnostic probes, relay publishing, or the single-instance WPF window. Probes and
 * test modes write a plain key=value report to a file and return 0 or 1 as their exit code.
 * ChatGptCatalog reads conversation rows for the current account from a local SQLite catalog,
 * taking the account from a global-state JSON file. ChatGptRelay checks a JSON relay file against
 * that same account through a SHA-256 principal key and merges its rows over the catalog rows. The
 * readers signal failure through Snapshot.Error codes instead of throwing, while Main's catch
 * turns exceptions into .error files or a message box.
 */
using System;
using System.Linq;
using System.Windows;
namespace WorkMonitor
{
 public static class Program
 {
  /// <summary>
  /// WPF needs a single-threaded apartment on the UI thread. The int result becomes the process
  /// exit code.
  /// </summary>
  [STAThread]public static int Main(string[] args)
  {
   try
   {
    // The flag is true when any argument, at any position, starts with --self-test or --preview.
    ShellIdentity.Initialize(args.Any(a=>a.StartsWith("--self-test",StringComparison.Ordinal)||a.StartsWith("--preview",StringComparison.Ordinal)));
    if(args.Length==2&&args[0]=="--shell-register")
    {
     System.IO.File.WriteAllText(args[1],"AppId="+ShellIdentity.ProcessAppId()+"\nRepairedPins="+ShellIdentity.RegisterInstalled());
     return 0;
    }
    // The progress marker is written before the worker runs, so the report folder shows that the
    // worker started even if RunWorker later throws.
    if(args.Length==2&&args[0]=="--self-test-worker")System.IO.File.WriteAllText(args[1]+".progress","Isolated worker started.\n");
    if(args.Length==2&&args[0]=="--apply-update")return Updater.RunJob(args[1]);
    // This is an exact match, so --self-test-worker is not caught here and reaches the worker
    // branch below.
    if(args.Length>0&&args[0]=="--self-test")return TestDesktop.Run(args.Length>1?args[1]:"tests.txt");
    if(args.Length==2&&args[0]=="--self-test-worker")return TestDesktop.RunWorker(args[1]);
    // Any other --self-test form, such as a worker call with the wrong argument count, throws. The
    // catch then writes the .error file.
    if(args.Length>0&&args[0].StartsWith("--self-test",StringComparison.Ordinal))throw new ArgumentException("Invalid self-test arguments.");
    if(args.Length>0&&args[0]=="--preview")return TestDesktop.RunPreview(args);
    // The exit code is 1 when either the quota error or the token error is non-empty.
    if(args.Length==2&&args[0]=="--quota-probe")
    {
     string h=Environment.GetEnvironmentVariable("CODEX_HOME")??System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".codex");
     using(var source=new QuotaSource(h))
     {
      var probe=source.Read();
      System.IO.File.WriteAllText(args[1],"Plan="+probe.Plan+"\nWindows="+probe.Windows.Count+"\nTokens="+probe.TotalTokens+"\nToday="+probe.TodayTokens+"\nError="+probe.Error+"\nTokenError="+probe.TokenError+"\n"+string.Join("\n",probe.Windows.Select(w=>w.Bucket+" "+w.Remaining+"% remaining")));
      return probe.Error.Length==0&&probe.TokenError.Length==0?0:1;
     }
    }
    // An optional third argument overrides the home folder, and an empty CODEX_HOME falls back to
    // ~/.codex. The exit code follows probe.Complete.
    if(args.Length>0&&args[0]=="--probe")
    {
     string h=Environment.GetEnvironmentVariable("CODEX_HOME");
     if(string.IsNullOrEmpty(h))h=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".codex");
     if(args.Length>2)h=args[2];
     var probe=new LocalSource(h).Read();
     System.IO.File.WriteAllText(args[1],"Complete="+probe.Complete+"\nRows="+probe.Rows.Count+"\nActive="+probe.Rows.Count(x=>x.State==Activity.Active)+"\nUnknown="+probe.Rows.Count(x=>x.State==Activity.Unknown)+"\nError="+probe.Error+"\n"+string.Join("\n",probe.Rows.Select(r=>r.Id+" "+r.State)),System.Text.Encoding.UTF8);
     return probe.Complete?0:1;
    }
    // This branch returns 0 even when the catalog reports an error, because the error is only
    // written into the report.
    if(args.Length>=2&&args[0]=="--chatgpt-probe")
    {
     string h=args.Length>2?args[2]:System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".codex");
     Snapshot chat=ChatGptCatalog.Read(h);
     System.IO.File.WriteAllText(args[1],"Rows="+chat.Rows.Count+"\nError="+chat.Error+"\n"+string.Join("\n",chat.Rows.Select(r=>r.Title+" | "+r.State)),System.Text.Encoding.UTF8);
     return 0;
    }
    // args[1] is the relay input, args[2] the report and the optional args[3] the home folder. If
    // Publish throws, the catch writes args[1]+".error".
    if(args.Length>=3&&args[0]=="--publish-chatgpt-relay")
    {
     string h=args.Length>3?args[3]:System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".codex");
     ChatGptRelay.Publish(h,args[1],DateTime.UtcNow);
     System.IO.File.WriteAllText(args[2],"OK\nRelay="+ChatGptRelay.FeedPath(h));
     return 0;
    }
    if(args.Length>=2&&args[0]=="--chatgpt-relay-probe")
    {
     string h=args.Length>2?args[2]:System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".codex");
     var probe=ChatGptRelay.Read(h,ChatGptCatalog.Read(h),DateTime.UtcNow);
     // Complete is always reported as False, since relay snapshots are never marked complete.
     System.IO.File.WriteAllText(args[1],"Relay="+probe.Status+"\nComplete=False\n"+string.Join("\n",probe.Data.Rows.Select(x=>x.Title+" | "+x.State)));
     return 0;
    }
    // The Application object is created before any MainWindow, including in preview mode.
    var app=new Application();
    bool preview=args.Length>0&&args[0]=="--preview-worker";
    if(preview)
    {
     // The preview worker only runs inside the isolated test desktop, and it forces software
     // rendering there.
     if(!TestDesktop.IsIsolated)throw new InvalidOperationException("Preview worker refused on the user desktop.");
     System.Windows.Media.RenderOptions.ProcessRenderMode=System.Windows.Interop.RenderMode.SoftwareOnly;
    }
    if(preview)
    {
     var window=new MainWindow(true,args.Contains("--en"),false);
     // A third argument of --export-icon exports the icon. Otherwise the flag arguments choose
     // what the saved preview shows.
     if(args.Length==3&&args[2]=="--export-icon")window.ExportBedIcon(args[1]);
     else
     {
      if(args.Contains("--compact")){window.Width=920;window.Height=680;}
      window.SavePreview(args[1],args.Contains("--countdown"),args.Contains("--scrolling"),args.Contains("--chatgpt"),args.Contains("--relay"));
     }
     // QuitFromTray closes the preview window, and app.Run is never called in this mode.
     window.QuitFromTray();return 0;
    }
    bool created;
    // The mutex is requested as initially owned. created is false when another process in this
    // session already holds the same name.
    using(var mutex=new System.Threading.Mutex(true,"Local\\Bramevex.WorkMonitor",out created))
    {
     if(!created)
     {
      // With --tray a second instance exits silently. Otherwise it tries to bring the first window
      // forward and shows a message only if that fails.
      if(!args.Contains("--tray")&&!InstanceWindow.RestoreExisting())MessageBox.Show("Work Monitor est déjà ouvert. La fenêtre ne peut pas être rappelée pour le moment. / Work Monitor is already open; its window could not be restored yet.");
      return 0;
     }
     // A failed shell registration is ignored, so the app still starts.
     try{ShellIdentity.RegisterInstalled();}catch{}
     var window=new MainWindow(false,args.Contains("--en"),args.Contains("--tray"));
     // AllowSessionExit runs when the session ends, so the window can let the logoff proceed.
     app.SessionEnding+=(s,e)=>window.AllowSessionExit();
     // The mutex is released only after the message loop ends, even when Run throws.
     try{app.Run(window);}finally{mutex.ReleaseMutex();}
    }
    return 0;
   }
   catch(Exception error)
   {
    // Unlike the startup flag, this check looks only at the first argument.
    bool selfTest=args.Length>0&&(args[0].StartsWith("--self-test",StringComparison.Ordinal)||args[0].StartsWith("--preview",StringComparison.Ordinal));
    if(selfTest)
    {
     // The error goes next to the report path, or to tests.txt.error, and a failed write is
     // ignored.
     try{System.IO.File.WriteAllText(args.Length>1?args[1]+".error":"tests.txt.error",error.ToString());}catch{}
     return 1;
    }
    // A second argument that does not start with -- is treated as a report path. Otherwise the
    // error is shown in a message box.
    if(args.Length>1&&!args[1].StartsWith("--",StringComparison.Ordinal))System.IO.File.WriteAllText(args[1]+".error",error.ToString());else MessageBox.Show("Work Monitor : "+error.Message);
    return 1;
   }
  }
 }
 public static class ChatGptCatalog
 {
  /// <summary>
  /// Read never throws. Every failure ends as an Error code with Complete false.
  /// </summary>
  public static Snapshot Read(string root)
  {
   // This code stays set even after rows load, because every catalog row has Activity.Unknown.
   var snapshot=new Snapshot{Complete=false,Error="CHATGPT_STATUS_UNAVAILABLE"};
   try
   {
    string db=System.IO.Path.Combine(root,"sqlite","codex-dev.db"); if(!System.IO.File.Exists(db)){snapshot.Error="CHATGPT_CATALOG_UNAVAILABLE";return snapshot;}
    var serializer=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=8*1024*1024};
    // A missing or unreadable state file throws into the catch, which gives
    // CHATGPT_CATALOG_UNAVAILABLE.
    var global=serializer.DeserializeObject(System.IO.File.ReadAllText(System.IO.Path.Combine(root,".codex-global-state.json"))) as System.Collections.Generic.Dictionary<string,object>;
    object catalog; if(global==null||!global.TryGetValue("environment-catalog-cache-v1",out catalog)){snapshot.Error="CHATGPT_ACCOUNT_UNKNOWN";return snapshot;}
    var env=catalog as System.Collections.Generic.Dictionary<string,object>; string account=Text(env,"accountId"),user=Text(env,"userId");
    if(account.Length==0||user.Length==0){snapshot.Error="CHATGPT_ACCOUNT_UNKNOWN";return snapshot;}
    // The host id is "chatgpt:" + account + ":" + user, with single quotes doubled for the SQL
    // literal. Rows where missing_candidate is non-zero are left out, and a null missing_candidate
    // counts as 0.
    string host="chatgpt:"+account+":"+user,sql="SELECT thread_id,display_title,source_updated_at FROM local_thread_catalog WHERE source_kind='chatgpt' AND coalesce(missing_candidate,0)=0 AND host_id='"+host.Replace("'","''")+"'";
    var ids=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach(var r in Sqlite.Query(db,sql,3))
    {
     // Only hyphenated GUIDs are kept. Their lowercase form is the key, so ids that differ only in
     // case are added once.
     Guid id; if(!Guid.TryParseExact(r[0],"D",out id))continue; string key=id.ToString("D"); if(!ids.Add(key))continue;
     // A value that fails to parse, or parses to NaN or Infinity, leaves Updated at 0.
     double local; double.TryParse(r[2],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out local);
     if(double.IsNaN(local)||double.IsInfinity(local))local=0;
     snapshot.Rows.Add(new Conversation{Id="chatgpt:"+key,Title=string.IsNullOrWhiteSpace(r[1])?"ChatGPT":r[1],Project="",Source="chatgpt",State=Activity.Unknown,Updated=local,Url="https://chatgpt.com/c/"+key});
    }
   }
   catch{snapshot.Error="CHATGPT_CATALOG_UNAVAILABLE";}
   return snapshot;
  }
  /// <summary>
  /// Returns "" for a null dictionary, a missing key or a non-string value.
  /// </summary>
  static string Text(System.Collections.Generic.Dictionary<string,object> d,string key){object v;return d==null||!d.TryGetValue(key,out v)||!(v is string)?"":(string)v;}
 }
 public sealed class ChatGptRelayResult
 {
  public string Status="missing";public Snapshot Data;public DateTime? ExpiresUtc;public DateTime? ExportedUtc;
  /// <summary>
  /// With exports at 12:00:00 and 30 seconds of validity, Fresh holds for now from 11:59:58 up to
  /// but not including 12:00:30. ExportedUtc is set whenever Parse sets Status to "fresh".
  /// </summary>
  public bool Fresh(DateTime now){return Status=="fresh"&&ExpiresUtc.HasValue&&now<ExpiresUtc.Value&&now>=ExportedUtc.Value.AddSeconds(-2);}
 }
 public static class ChatGptRelay
 {
  /// <summary>
  /// The 2 MiB limit caps both the bytes read from the file and the JSON length the serializer
  /// accepts.
  /// </summary>
  const int MaxBytes=2*1024*1024;
  public static string FeedPath(string root){return System.IO.Path.Combine(root,"work-monitor","chatgpt-relay.json");}
  /// <summary>
  /// The key is the lowercase hex SHA-256 of the account and user joined by a NUL character, 64
  /// characters long. The NUL keeps ("ab","c") and ("a","bc") distinct.
  /// </summary>
  public static string PrincipalKey(string root)
  {
   var serializer=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=8*1024*1024};
   var global=serializer.DeserializeObject(System.IO.File.ReadAllText(System.IO.Path.Combine(root,".codex-global-state.json"))) as System.Collections.Generic.Dictionary<string,object>;
   object catalog;var env=global!=null&&global.TryGetValue("environment-catalog-cache-v1",out catalog)?catalog as System.Collections.Generic.Dictionary<string,object>:null;
   string account=Text(env,"accountId"),user=Text(env,"userId");
   // A missing account or user throws, unlike the catalog reader, which returns an error code
   // instead.
   if(account.Length==0||user.Length==0)throw new System.IO.InvalidDataException("Current account unavailable.");
   using(var sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(account+"\0"+user))).Replace("-","").ToLowerInvariant();
  }
  /// <summary>
  /// The fallback copies the catalog rows with their state reset to Unknown. With no relay file the
  /// status stays "missing", and any exception gives "invalid". Both cases return the fallback.
  /// </summary>
  public static ChatGptRelayResult Read(string root,Snapshot inventory,DateTime nowUtc)
  {
   var fallback=new Snapshot{Complete=false,Error=inventory.Error,Rows=inventory.Rows.Select(CloneUnknown).ToList()};
   var outcome=new ChatGptRelayResult{Data=fallback};
   try
   {
    string path=FeedPath(root); if(!System.IO.File.Exists(path))return outcome;
    var parsed=Parse(ReadBounded(path),PrincipalKey(root),nowUtc);
    var ids=new System.Collections.Generic.HashSet<string>(parsed.Data.Rows.Select(x=>x.Id),StringComparer.OrdinalIgnoreCase);
    // Relay rows come first. Catalog rows are appended only when no relay row has the same id,
    // compared without case.
    parsed.Data.Rows.AddRange(fallback.Rows.Where(x=>!ids.Contains(x.Id)));
    return parsed;
   }
   catch{outcome.Status="invalid";return outcome;}
  }
  /// <summary>
  /// Every rejection throws InvalidDataException, which Read turns into the "invalid" status.
  /// </summary>
  public static ChatGptRelayResult Parse(string text,string principal,DateTime nowUtc)
  {
   if(System.Text.Encoding.UTF8.GetByteCount(text)>MaxBytes)throw new System.IO.InvalidDataException("Relay too large.");
   var serializer=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=MaxBytes};
   var d=serializer.DeserializeObject(text) as System.Collections.Generic.Dictionary<string,object>;
   object value;
   if(d==null||!d.TryGetValue("schemaVersion",out value)||!(value is int)||(int)value!=1||Text(d,"source")!="codex_app.list_threads")throw new System.IO.InvalidDataException("Unsupported relay.");
   // completeAccountCoverage must be present and false, so a relay claiming full coverage is
   // rejected.
   if(Text(d,"coverage")!="app_current_thread_listing"||!d.TryGetValue("completeAccountCoverage",out value)||!(value is bool)||(bool)value)throw new System.IO.InvalidDataException("Unproved account coverage.");
   if(principal.Length!=64||Text(d,"principalKey")!=principal)throw new System.IO.InvalidDataException("Relay account mismatch.");
   // validForSeconds must be an integer from 1 to 30.
   if(!d.TryGetValue("validForSeconds",out value)||!(value is int)||(int)value<1||(int)value>30)throw new System.IO.InvalidDataException("Invalid freshness limit.");
   int valid=(int)value; string exportedText=Text(d,"exportedAtUtc");
   DateTimeOffset exported;
   // The timestamp text must end in Z or +00:00 and parse to a zero offset.
   if((!exportedText.EndsWith("Z",StringComparison.Ordinal)&&!exportedText.EndsWith("+00:00",StringComparison.Ordinal))||!DateTimeOffset.TryParse(exportedText,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out exported)||exported.Offset!=TimeSpan.Zero)throw new System.IO.InvalidDataException("UTC time required.");
   // Array throws when the key is missing or is not a JSON array, so all three arrays are
   // required.
   object[] rows=Array(d,"conversations");if(rows.Length>1000)throw new System.IO.InvalidDataException("Too many relay rows.");
   DateTime exportedUtc=exported.UtcDateTime; DateTime expires=exportedUtc.AddSeconds(valid);
   bool partial=Array(d,"unavailableSources").Length>0||Array(d,"unavailableHosts").Length>0;
   // An export dated more than two seconds after nowUtc is rejected.
   if(nowUtc<exportedUtc.AddSeconds(-2))throw new System.IO.InvalidDataException("Relay clock inconsistent.");
   // A non-empty unavailable list gives "unavailable" whatever the time. Otherwise the status is
   // "expired" from the expiry moment onward.
   string status=partial?"unavailable":(nowUtc>=expires?"expired":"fresh");
   var outcome=new ChatGptRelayResult{Status=status,ExportedUtc=exportedUtc,ExpiresUtc=expires,Data=new Snapshot{Complete=false,Error="CHATGPT_RELAY_"+status.ToUpperInvariant()}};
   var seen=new System.Collections.Generic.HashSet<Guid>();
   foreach(object o in rows)
   {
    var row=o as System.Collections.Generic.Dictionary<string,object>;Guid id;string t=Text(row,"title");
    // One bad row, such as a duplicate id or a title over 4000 characters, rejects the whole
    // relay.
    if(row==null||!Guid.TryParseExact(Text(row,"id"),"D",out id)||!seen.Add(id)||t.Length>4000)throw new System.IO.InvalidDataException("Invalid relay row.");
    // Text returns "" for a missing title, so the key's presence is checked separately here.
    object title;if(!row.TryGetValue("title",out title)||!(title is string))throw new System.IO.InvalidDataException("Missing title.");
    // Only a fresh relay passes on active or idle. Every other status leaves rows Unknown.
    string raw=Text(row,"status");Activity activity=status!="fresh"?Activity.Unknown:raw=="active"?Activity.Active:raw=="idle"?Activity.Idle:Activity.Unknown;
    // Updated is the export time in Unix seconds, the same for every row.
    outcome.Data.Rows.Add(new Conversation{Id="chatgpt:"+id.ToString("D"),Title=string.IsNullOrWhiteSpace(t)?"ChatGPT":t,Project="",Source="chatgpt",State=activity,Updated=(exportedUtc-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds,Url="https://chatgpt.com/c/"+id.ToString("D")});
   }
   return outcome;
  }
  public static void Publish(string root,string input,DateTime nowUtc)
  {
   // Publishing validates with the given nowUtc and refuses any relay that is not fresh.
   string principal=PrincipalKey(root);string text=ReadBounded(input);ChatGptRelayResult parsed=Parse(text,principal,nowUtc);
   if(!parsed.Fresh(nowUtc))throw new System.IO.InvalidDataException("Relay expired or unavailable; request a new export from the agent.");
   string final=FeedPath(root),dir=System.IO.Path.GetDirectoryName(final);System.IO.Directory.CreateDirectory(dir);
   // The temp file sits in the feed's folder, so Replace or Move stays on the same volume.
   string temp=System.IO.Path.Combine(dir,"relay-"+Guid.NewGuid().ToString("N")+".tmp");
   try
   {
    System.IO.File.WriteAllText(temp,text,new System.Text.UTF8Encoding(false));
    // The account and freshness are checked again against the real clock after the write, before
    // the feed is swapped in.
    if(PrincipalKey(root)!=principal||!parsed.Fresh(DateTime.UtcNow))throw new System.IO.InvalidDataException("Account changed or relay expired during publication.");
    if(System.IO.File.Exists(final))System.IO.File.Replace(temp,final,null);else System.IO.File.Move(temp,final);
   }
   finally{if(System.IO.File.Exists(temp))System.IO.File.Delete(temp);}
  }
  static string ReadBounded(string path)
  {
   // Sharing lets other processes keep writing to or deleting the file while it is read.
   using(var input=new System.IO.FileStream(path,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.ReadWrite|System.IO.FileShare.Delete))
   {
    if(input.Length>MaxBytes)throw new System.IO.InvalidDataException("Relay too large.");
    // The size is counted again while reading, in case the file grows after the length check.
    // Invalid UTF-8 throws, and a leading BOM is removed.
    using(var buffer=new System.IO.MemoryStream()){byte[] chunk=new byte[8192];int n;while((n=input.Read(chunk,0,chunk.Length))>0){if(buffer.Length+n>MaxBytes)throw new System.IO.InvalidDataException("Relay too large.");buffer.Write(chunk,0,n);}return new System.Text.UTF8Encoding(false,true).GetString(buffer.ToArray()).TrimStart('\uFEFF');}
   }
  }
  static object[] Array(System.Collections.Generic.Dictionary<string,object> d,string key){object v;if(!d.TryGetValue(key,out v)||!(v is object[]))throw new System.IO.InvalidDataException("Missing relay array.");return (object[])v;}
  static string Text(System.Collections.Generic.Dictionary<string,object> d,string key){object v;return d==null||!d.TryGetValue(key,out v)||!(v is string)?"":(string)v;}
  /// <summary>
  /// Copies every field except State, which is set to Unknown.
  /// </summary>
  static Conversation CloneUnknown(Conversation row){return new Conversation{Id=row.Id,Title=row.Title,Project=row.Project,Source=row.Source,Updated=row.Updated,Url=row.Url,State=Activity.Unknown};}
 }
}
