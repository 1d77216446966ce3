/*
 * Reads local task state from two SQLite files, a session index and rollout files under a root
 * folder, and turns each top-level thread into a Conversation whose state also reflects its
 * subagent threads. It also brings an already running instance's window to the front. Quota data
 * comes from a codex "app-server" child process that exchanges line-delimited JSON requests over
 * its standard input and output. QuotaSource starts that process lazily, serializes reads under a
 * lock and restarts it after failures. QuotaParser turns the three raw responses into a
 * QuotaSnapshot and formats plan, window and reset text in English or French.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
namespace WorkMonitor
{
 public sealed class LocalSource
 {
  public readonly string Root;
  /// <summary>
  /// One reader is reused for every thread row that Read processes.
  /// </summary>
  readonly RolloutReader reader = new RolloutReader();
  public LocalSource(string root) { Root = root; }
  /// <summary>
  /// "inProgress" maps to Active. A finished status maps to Idle only with a positive numeric
  /// completion time. For example, "completed" with "0" or "" gives Unknown.
  /// </summary>
  public static Activity HistoryActivity(string status, string completed)
  {
   if (status == "inProgress") return Activity.Active;
   long endedAt;
   return (status == "completed" || status == "failed" || status == "interrupted") && long.TryParse(completed, out endedAt) && endedAt > 0 ? Activity.Idle : Activity.Unknown;
  }
  /// <summary>
  /// An Unknown history is promoted only to Active, and only when the rollout says Active.
  /// Otherwise the rollout wins when its time, in Unix seconds, is later than the history marker.
  /// For example, a marker of 1000 and a rollout time of 1500 s gives the rollout's state. The
  /// marker may be a start time, see the Read loop.
  /// </summary>
  public static Activity ReconcileHistory(Activity history, long completed, Activity rollout, DateTime marker)
  {
   return history == Activity.Unknown ? (rollout == Activity.Active ? Activity.Active : Activity.Unknown) : (marker.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds > completed ? rollout : history;
  }
  public Snapshot Read()
  {
   var s = new Snapshot();
   try
   {
    var db = Path.Combine(Root, "state_5.sqlite");
    // Without the state database, Complete stays false and no rows are returned.
    if (!File.Exists(db)) { s.Error = "NO_STATE_DB"; return s; }
    // Column 1 of table_info is the column name. Older schemas lack history_mode, so column 8
    // becomes the literal 'legacy'.
    bool historyMode = Sqlite.Query(db, "PRAGMA table_info(threads)", 6).Any(c => c[1] == "history_mode");
    // Each row holds, in order: id, title, rollout path, source, archived flag, updated_at,
    // project name, thread_source and history mode.
    var rows = Sqlite.Query(db, "SELECT t.id,t.title,t.rollout_path,t.source,t.archived,t.updated_at,coalesce(p.name,''),coalesce(t.thread_source,'')" + (historyMode ? ",t.history_mode" : ",'legacy'") + " FROM threads t LEFT JOIN projects p ON p.id=t.project_id", 9);
    var history = new Dictionary<string, Activity>();
    var markers = new Dictionary<string, long>();
    // The history database is opened only if some thread is paginated. The subquery keeps each
    // thread's turn with the highest rollout_ordinal, so ties yield several rows for one thread.
    if (rows.Any(r => r[8] == "paginated")) foreach (var r in Sqlite.Query(Path.Combine(Root, "thread_history_1.sqlite"), "SELECT t.thread_id,t.status,coalesce(t.completed_at,''),t.rollout_ordinal,coalesce(t.started_at,'') FROM thread_turns t WHERE NOT EXISTS (SELECT 1 FROM thread_turns newer WHERE newer.thread_id=t.thread_id AND newer.rollout_ordinal>t.rollout_ordinal)", 5))
    {
     // A second row for the same thread, from tied ordinals, makes its state Unknown but keeps the
     // marker from the first row.
     if (history.ContainsKey(r[0])) history[r[0]] = Activity.Unknown; else
     {
      history[r[0]] = HistoryActivity(r[1], r[2]);
      long marker;
      // The marker is started_at for an in-progress turn and completed_at otherwise. A non-numeric
      // value stores no marker, so that thread skips reconciliation.
      if (long.TryParse(r[1] == "inProgress" ? r[4] : r[2], out marker)) markers[r[0]] = marker;
     }
    }
    var all = new Dictionary<string, Activity>();
    var links = new Dictionary<string, string>();
    var chats = new Dictionary<string, Conversation>();
    var archived = new HashSet<string>();
    var promptTitles = new Dictionary<string, string>();
    // Unparsable lines are skipped one by one, and a missing index file is skipped whole. A later
    // line for the same id overwrites an earlier title.
    try { foreach (var line in File.ReadLines(Path.Combine(Root, "session_index.jsonl"), UTF8Encoding.UTF8)) try { var entry = new JavaScriptSerializer().DeserializeObject(line) as Dictionary<string, object>; var id = RolloutReader.Value(entry, "id"); var name = RolloutReader.Value(entry, "thread_name"); if (id.Length > 0 && name.Length > 0) promptTitles[id] = name; } catch { } } catch { }
    var serializer = new JavaScriptSerializer();
    foreach (var row in rows)
    {
     // Guardian-review threads are never shown or linked.
     if (row[7] == "guardian_review" || row[3].Contains("guardian")) continue;
     Activity a;
     if (row[8] == "paginated")
     {
      // A paginated thread with no marker keeps the history state alone, even if that state is
      // Unknown.
      if (!history.TryGetValue(row[0], out a)) a = Activity.Unknown;
      long marker;
      if (markers.TryGetValue(row[0], out marker))
      {
       DateTime rolloutTime;
       var fromRollout = reader.Read(row[2], out rolloutTime);
       a = ReconcileHistory(a, marker, fromRollout, rolloutTime);
      }
     }
     else a = reader.Read(row[2]);
     if (row[4] == "1") archived.Add(row[0]);
     string parent = null;
     // The parent id comes from subagent.thread_spawn.parent_thread_id in the source JSON. Any
     // exception here, such as a missing "subagent" key, records SOURCE_SCHEMA but the row is
     // still processed.
     if (row[3].StartsWith("{")) try { var source = serializer.DeserializeObject(row[3]) as Dictionary<string, object>; var subagent = source["subagent"] as Dictionary<string, object>; object spawn; if (subagent.TryGetValue("thread_spawn", out spawn)) parent = RolloutReader.Value((Dictionary<string, object>)spawn, "parent_thread_id"); } catch { s.Error = "SOURCE_SCHEMA"; }
     all[row[0]] = a;
     // Children are only recorded here and attached after all rows are read. A subagent with no
     // parent raises ORPHAN_AGENT only when it is not Idle.
     if (!string.IsNullOrEmpty(parent)) links[row[0]] = parent;
     else if (row[7] != "subagent") { double t; double.TryParse(row[5], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out t); chats[row[0]] = new Conversation { Id = row[0], Title = promptTitles.ContainsKey(row[0]) ? promptTitles[row[0]] : row[1], State = a, StateReason = a == Activity.Unknown ? "LOCAL_HISTORY_UNAVAILABLE" : null, Updated = t, Project = row[6], Source = "local", Url = "codex://threads/" + row[0] }; }
     else if (a != Activity.Idle) s.Error = "ORPHAN_AGENT";
    }
    foreach (var child in links)
    {
     // Follows links up to the top-most ancestor. The seen set stops the walk if links form a
     // cycle.
     var parentId = child.Value; var seen = new HashSet<string> { child.Key }; while (links.ContainsKey(parentId) && seen.Add(parentId)) parentId = links[parentId];
     // A child whose chain ends outside the chats, for example at another subagent or a skipped
     // guardian thread, raises ORPHAN_AGENT unless it is Idle.
     Conversation parent; if (!chats.TryGetValue(parentId, out parent)) { if (all[child.Key] != Activity.Idle) s.Error = "ORPHAN_AGENT"; }
     else if (all[child.Key] < parent.State) { parent.State = all[child.Key]; parent.StateReason = parent.State == Activity.Unknown ? "AGENT_HISTORY_UNAVAILABLE" : null; }
    }
    // Archived chats stay listed only while not Idle. Complete requires no error and at least one
    // row, and an empty result reports NO_LOCAL_TASKS.
    s.Rows = chats.Values.Where(r => !archived.Contains(r.Id) || r.State != Activity.Idle).ToList(); s.Complete = s.Error == null && s.Rows.Count > 0; if (s.Rows.Count == 0) s.Error = "NO_LOCAL_TASKS";
   }
   catch { s.Error = "LOCAL_UNAVAILABLE"; s.Complete = false; }
   return s;
  }
 }
 internal static class InstanceWindow
 {
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterWindowMessage(string name);
  [DllImport("user32.dll")] static extern bool EnumWindows(EnumCallback callback, IntPtr value);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder text, int count);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder text, int count);
  [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint process);
  [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(uint process);
  [DllImport("user32.dll")] static extern bool PostMessage(IntPtr h, uint message, IntPtr wp, IntPtr lp);
  [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
  [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
  [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr h, int command);
  [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
  /// <summary>
  /// RegisterWindowMessage returns the same id for the same string in every process, so both
  /// instances agree on this message number.
  /// </summary>
  internal static readonly int RestoreMessage = unchecked((int)RegisterWindowMessage("Bramevex.WorkMonitor.Restore.v1"));
  delegate bool EnumCallback(IntPtr window, IntPtr value);
  /// <summary>
  /// Returns false when no matching window exists. Otherwise it posts the restore message to the
  /// first match and tries to show and focus it.
  /// </summary>
  internal static bool RestoreExisting()
  {
   IntPtr target = IntPtr.Zero; uint owner = 0;
   EnumWindows(delegate(IntPtr h, IntPtr unused)
   {
    var title = new StringBuilder(256); var type = new StringBuilder(256); GetWindowText(h, title, 256); GetClassName(h, type, 256);
    // Returning true continues the enumeration. A match needs the title prefix and a class name
    // starting with "HwndWrapper", the WPF window class.
    if (!title.ToString().StartsWith("Work Monitor · ", StringComparison.Ordinal) || !type.ToString().StartsWith("HwndWrapper", StringComparison.Ordinal)) return true;
    uint process; GetWindowThreadProcessId(h, out process);
    // A process that cannot be opened, for example one that has already exited, is skipped rather
    // than matched.
    try { using (var p = Process.GetProcessById((int)process)) if (!p.ProcessName.Equals("WorkMonitor", StringComparison.OrdinalIgnoreCase)) return true; } catch { return true; }
    target = h; owner = process; return false;
   }, IntPtr.Zero);
   if (target == IntPtr.Zero) return false;
   // AllowSetForegroundWindow lets the owning process bring itself forward when it handles the
   // posted message.
   AllowSetForegroundWindow(owner); PostMessage(target, (uint)RestoreMessage, IntPtr.Zero, IntPtr.Zero);
   // 9 is SW_RESTORE for a minimized window and 5 is SW_SHOW for a hidden one.
   if (!IsWindowVisible(target) || IsIconic(target)) ShowWindowAsync(target, IsIconic(target) ? 9 : 5);
   SetForegroundWindow(target);
   return true;
  }
 }
 public sealed class QuotaWindow
 {
  public string Bucket, Plan;
  public double? Used;
  /// <summary>
  /// Clamped to 0..100, so Used 130 gives 0 and Used -20 gives 100. It is null when Used is
  /// unknown.
  /// </summary>
  public double? Remaining { get { return Used.HasValue ? Math.Max(0, Math.Min(100, 100 - Used.Value)) : (double?)null; } }
  /// <summary>
  /// Reset is read by ResetText as seconds since the Unix epoch.
  /// </summary>
  public long? Minutes, Reset;
 }
 public sealed class QuotaSnapshot
 {
  /// <summary>
  /// An empty Error or TokenError means no failure of that kind.
  /// </summary>
  public string Plan = "", Error = "", TokenError = "";
  public List<QuotaWindow> Windows = new List<QuotaWindow>();
  public List<string> Credits = new List<string>();
  public DateTime? ReadAt;
  public long? TotalTokens, TodayTokens;
  public List<Tuple<string, long>> Days = new List<Tuple<string, long>>();
  public bool Stale;
  public string AccountKey = "";
 }
 public static class QuotaParser
 {
  /// <summary>
  /// Returns null for a non-dictionary or a missing key, so nested Get chains tolerate any missing
  /// level.
  /// </summary>
  static object Get(object data, string key) { var d = data as Dictionary<string, object>; object value; return d != null && d.TryGetValue(key, out value) ? value : null; }
  static string Text(object value) { return value == null ? "" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture); }
  /// <summary>
  /// Accepts only non-negative whole numbers. "12.5" or "-3" gives null.
  /// </summary>
  static long? Integer(object value) { long result; return value != null && long.TryParse(Text(value), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out result) && result >= 0 ? result : (long?)null; }
  public static QuotaSnapshot Parse(object limits, object usage, object account, DateTime today)
  {
   System.Globalization.CultureInfo invariant = System.Globalization.CultureInfo.InvariantCulture;
   var result = new QuotaSnapshot { Plan = Text(Get(Get(account, "account"), "planType")), AccountKey = Text(Get(Get(account, "account"), "email")) };
   var many = Get(limits, "rateLimitsByLimitId") as Dictionary<string, object>;
   // A non-empty rateLimitsByLimitId map is preferred. Otherwise the single rateLimits object is
   // the only family.
   var families = many != null && many.Count > 0 ? (IEnumerable<object>)many.Values : new object[] { Get(limits, "rateLimits") };
   foreach (var family in families)
   {
    if (family == null) continue;
    // The first non-empty family plan fills in Plan only when the account response gave none.
    var plan = Text(Get(family, "planType")); if (result.Plan.Length == 0) result.Plan = plan;
    // The bucket uses limitName, then limitId. An empty value or "codex" becomes "Work/Codex".
    var bucket = Text(Get(family, "limitName")); if (bucket.Length == 0) bucket = Text(Get(family, "limitId")); if (bucket.Length == 0 || bucket == "codex") bucket = "Work/Codex";
    foreach (var key in new[] { "primary", "secondary" })
    {
     var window = Get(family, key); if (window == null) continue;
     // usedPercent is kept only as a finite, non-negative number. "abc", NaN or -1 leave Used
     // null.
     double? used = null; double value; var rawUsed = Get(window, "usedPercent"); if (rawUsed != null && double.TryParse(Text(rawUsed), System.Globalization.NumberStyles.Float, invariant, out value) && !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0) used = value;
     result.Windows.Add(new QuotaWindow { Bucket = bucket, Plan = plan, Used = used, Minutes = Integer(Get(window, "windowDurationMins")), Reset = Integer(Get(window, "resetsAt")) });
    }
    var credits = Get(family, "credits");
    // An unlimited flag must be a real boolean. A missing balance shows as "unavailable".
    if (credits != null) { var unlimited = Get(credits, "unlimited") is bool && (bool)Get(credits, "unlimited"); var value = Text(Get(credits, "balance")); result.Credits.Add(bucket + ": " + (unlimited ? "unlimited" : value.Length == 0 ? "unavailable" : value)); }
   }
   result.TotalTokens = Integer(Get(Get(usage, "summary"), "lifetimeTokens"));
   var days = Get(usage, "dailyUsageBuckets") as System.Collections.IEnumerable;
   // A day is kept only when it has a non-negative integer token count and a yyyy-MM-dd date.
   if (days != null) foreach (var day in days) { var date = Text(Get(day, "startDate")); var tokens = Integer(Get(day, "tokens")); DateTime parsed; if (tokens != null && DateTime.TryParseExact(date, "yyyy-MM-dd", invariant, System.Globalization.DateTimeStyles.None, out parsed)) result.Days.Add(Tuple.Create(date, tokens.Value)); }
   // Today's count is set only when exactly one bucket matches the given date. Read passes UtcNow,
   // so the date is the UTC day.
   var matching = result.Days.Where(d => d.Item1 == today.ToString("yyyy-MM-dd", invariant)).ToList(); if (matching.Count == 1) result.TodayTokens = matching[0].Item2;
   return result;
  }
  /// <summary>
  /// Matching is case-insensitive. Unknown plans are shown with their raw name, and an empty plan
  /// gives a localized "unavailable".
  /// </summary>
  public static string PlanName(string plan, bool en) { switch (plan.ToLowerInvariant()) { case "free": return "ChatGPT Free"; case "go": return "ChatGPT Go"; case "plus": return "ChatGPT Plus"; case "pro": case "prolite": return "ChatGPT Pro"; case "team": case "business": return "ChatGPT Business"; case "enterprise": return "ChatGPT Enterprise"; case "edu": return "ChatGPT Edu"; default: return plan.Length > 0 ? "ChatGPT · " + plan : (en ? "Plan unavailable" : "Forfait indisponible"); } }
  public static string WindowName(long? minutes, bool en)
  {
   if (!minutes.HasValue || minutes.Value == 0) return en ? "Window unavailable" : "Période indisponible";
   // Examples: 10080 gives "7 days", 300 gives "5 h" and 90 gives "90 min".
   var m = minutes.Value; return m % 1440 == 0 ? (m / 1440) + (en ? " days" : " jours") : m % 60 == 0 ? (m / 60) + (en ? " h" : " h") : m + (en ? " min" : " min");
  }
  /// <summary>
  /// A null or out-of-range value throws inside the try and yields the localized "unavailable"
  /// text. Valid times are shown in local time.
  /// </summary>
  public static string ResetText(long? seconds, bool en) { string value; try { value = (en ? "Reset: " : "Remise à zéro : ") + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds.Value).ToLocalTime().ToString("dd/MM HH:mm:ss"); } catch { value = en ? "Reset unavailable" : "Remise à zéro indisponible"; } return value; }
 }
 public sealed class QuotaSource : IDisposable
 {
  /// <summary>
  /// gate serializes Read. nextId numbers requests. pendingLine keeps an unfinished ReadLineAsync
  /// across loop turns so a new read is not started while one is pending.
  /// </summary>
  readonly object gate = new object(); readonly string root; readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8388608 }; Process server; Task<string> pendingLine; int nextId; volatile bool disposed;
  public QuotaSource(string codexRoot) { root = codexRoot; }
  /// <summary>
  /// The source for the default Codex folder, %USERPROFILE%\.codex; the server starts only on the first Read.
  /// </summary>
  public static QuotaSource Official { get { return new QuotaSource(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex")); } }
  /// <summary>
  /// Prefers the most recently written codex.exe among the bin subfolders. It then falls back to
  /// the main module of a running codex process, where inaccessible processes are skipped, and
  /// returns null if neither is found.
  /// </summary>
  public static string FindCodex()
  {
   var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
   var pluginRoot = Path.Combine(local, "OpenAI", "Codex", "bin");
   if (Directory.Exists(pluginRoot)) { var installed = Directory.GetDirectories(pluginRoot).Select(d => Path.Combine(d, "codex.exe")).Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault(); if (installed != null) return installed; }
   foreach (var process in Process.GetProcessesByName("codex")) using (process) { try { var module = process.MainModule; if (Path.GetFileName(module.FileName).Equals("codex.exe", StringComparison.OrdinalIgnoreCase) && File.Exists(module.FileName)) return module.FileName; } catch { } }
   return null;
  }
  void EnsureStarted()
  {
   if (disposed) throw new ObjectDisposedException("QuotaSource");
   // A live server is reused. A dead one is cleaned up before a new one starts.
   if (server != null && !server.HasExited) return;
   StopServer();
   var path = FindCodex(); if (path == null) throw new IOException("CODEX_NOT_INSTALLED");
   var info = new ProcessStartInfo(path, "app-server") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
   // CODEX_HOME points the server at this source's folder rather than its default.
   info.EnvironmentVariables["CODEX_HOME"] = root;
   server = new Process { StartInfo = info }; server.Start();
   // Dispose may have run while Start was in progress. The new process is stopped so it does not
   // outlive the object.
   if (disposed) { StopServer(); throw new ObjectDisposedException("QuotaSource"); }
   // Standard error is drained and discarded so a full pipe cannot block the child.
   server.ErrorDataReceived += delegate { }; server.BeginErrorReadLine(); pendingLine = null;
   // The initialize request and then the initialized notification must finish before any other
   // Call.
   Call("initialize", new { clientInfo = new { name = "work_monitor", title = "Work Monitor", version = Updater.Current }, capabilities = new { experimentalApi = true } });
   Send(new { method = "initialized" });
  }
  void Send(object request) { server.StandardInput.WriteLine(json.Serialize(request)); server.StandardInput.Flush(); }
  /// <summary>
  /// Sends a request with a fresh id and reads lines until one carries that id. Notifications and
  /// other responses are discarded. The whole exchange has a 25-second budget, and failures surface
  /// as IOException codes.
  /// </summary>
  object Call(string method, object parameters)
  {
   var id = ++nextId; Send(new { id, method, @params = parameters });
   var wait = Stopwatch.StartNew();
   while (wait.Elapsed.TotalSeconds < 25)
   {
    if (pendingLine == null) pendingLine = server.StandardOutput.ReadLineAsync();
    // Waits only for the remaining budget, with at least 1 ms. A timed-out read stays in
    // pendingLine until StopServer clears it.
    if (!pendingLine.Wait(Math.Max(1, 25000 - (int)wait.ElapsedMilliseconds))) throw new IOException("QUOTA_TIMEOUT");
    // A null line means the server closed its output.
    var response = pendingLine.Result; pendingLine = null; if (response == null) throw new IOException("QUOTA_DISCONNECTED");
    var data = json.DeserializeObject(response) as Dictionary<string, object>; object value;
    if (data != null && data.TryGetValue("id", out value) && Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) == id.ToString(System.Globalization.CultureInfo.InvariantCulture))
    {
     if (data.ContainsKey("error")) throw new IOException(method == "account/usage/read" ? "TOKENS_UNAVAILABLE" : "QUOTA_UNAVAILABLE");
     object result; if (!data.TryGetValue("result", out result)) throw new IOException("QUOTA_INVALID_RESPONSE"); return result;
    }
   }
   throw new IOException("QUOTA_TIMEOUT");
  }
  public QuotaSnapshot Read()
  {
   lock (gate)
   {
    try
    {
     // Account and rate limits are required. Their failure reaches the outer catch and discards
     // the whole snapshot.
     EnsureStarted(); var account = Call("account/read", new { refreshToken = false }); var limits = Call("account/rateLimits/read", null); object tokens = null; string tokenError = "";
     try { tokens = Call("account/usage/read", null); }
     catch { tokenError = "TOKENS_UNAVAILABLE"; StopServer(); }
     var result = QuotaParser.Parse(limits, tokens, account, DateTime.UtcNow); result.ReadAt = DateTime.Now; result.TokenError = tokenError; return result;
    }
    catch (Exception ex) { StopServer(); return new QuotaSnapshot { Error = ex.Message }; }
   }
  }
  void StopServer()
  {
   // Interlocked.Exchange lets only one caller, Read or Dispose, take and dispose a given process.
   var old = Interlocked.Exchange(ref server, null);
   if (old == null) return;
   try { if (!old.HasExited) old.Kill(); } catch { }
   try { old.Dispose(); } catch { }
   pendingLine = null;   // clear stale pending (possibly faulted) read for next process session
  }
  /// <summary>
  /// The flag is set before stopping so that an EnsureStarted already in progress stops the process
  /// it has just launched.
  /// </summary>
  public void Dispose() { disposed = true; StopServer(); }
 }
}
