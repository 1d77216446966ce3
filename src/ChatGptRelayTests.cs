/*
 * Runs the ChatGPT relay through Parse, Publish and Read inside a temporary folder under the
 * scratch path, and reports each case through check. One fixture dictionary is changed between
 * cases and then restored, so later cases rely on earlier ones resetting their fields. The account
 * file's bytes are saved first and compared at the end.
 */
using System.IO; using System.Linq; using System.Collections.Generic; using System.Web.Script.Serialization;
namespace WorkMonitor { public static class ChatGptRelayTests { private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
/// <summary>
/// Passes only if the action throws, and any exception type counts.
/// </summary>
static void Reject(System.Action<bool,string> check, System.Action action, string name){bool ok=false;try{action();}catch{ok=true;}check(ok,name);}
/// <summary>
/// Builds a valid payload with partial coverage, a 15-second validity and one active and one idle
/// conversation, stamped with the given time in round-trip format.
/// </summary>
public static Dictionary<string,object> Fixture(string principal,System.DateTime now){return new Dictionary<string,object>{{"schemaVersion",1},{"source","codex_app.list_threads"},{"coverage","app_current_thread_listing"},{"completeAccountCoverage",false},{"principalKey",principal},{"exportedAtUtc",now.ToString("o")},{"validForSeconds",15},{"unavailableSources",new object[0]},{"unavailableHosts",new object[0]},{"conversations",new object[]{new {id="11111111-1111-1111-1111-111111111111",title="Work actif",status="active"},new {id="22222222-2222-2222-2222-222222222222",title="Work terminé",status="idle"}}}};}
/// <summary>
/// The finally block deletes the relay folder only after checking that its full path lies under the
/// scratch directory, and throws instead if it does not.
/// </summary>
public static void Run(System.Action<bool,string> check,string scratch){string root=Path.Combine(scratch,"chatgpt-relay");Directory.CreateDirectory(root);try{string global=Path.Combine(root,".codex-global-state.json");File.WriteAllText(global,Json.Serialize(new Dictionary<string,object>{{"environment-catalog-cache-v1",new{accountId="fixture-account",userId="fixture-user"}}}));byte[] accountBefore=File.ReadAllBytes(global);string principal=ChatGptRelay.PrincipalKey(root);var now=System.DateTime.UtcNow;
// The key must be 64 characters and must not contain the raw account or user values written above.
check(principal.Length==64 && !principal.Contains("fixture"),"relay binds a non-secret account fingerprint");
var data=Fixture(principal,now);var parsed=ChatGptRelay.Parse(Json.Serialize(data),principal,now);check(parsed.Fresh(now) && parsed.Data.Rows[0].State==Activity.Active && parsed.Data.Rows[1].State==Activity.Idle,"relay reads actual explicit active and idle statuses");check(!parsed.Data.Complete && parsed.Data.Error=="CHATGPT_RELAY_FRESH","relay never certifies exhaustive account coverage");
check(parsed.Data.Rows.All(x=>x.Source=="chatgpt" && x.Url.StartsWith("https://chatgpt.com/c/")),"relay creates only validated ChatGPT conversation links");
// Freshness ends at export time plus 15 seconds and excludes that moment, so Fresh at now+15 is
// already false. Parsing at now+16 reports expired and sets every state to Unknown.
check(!parsed.Fresh(now.AddSeconds(15)),"relay expires exactly at its deadline without another file read");var expired=ChatGptRelay.Parse(Json.Serialize(data),principal,now.AddSeconds(16));check(expired.Status=="expired" && expired.Data.Rows.All(x=>x.State==Activity.Unknown),"expired relay keeps titles but clears all activity states");
// Reading at now minus 3 seconds places the export 3 seconds in the future.
Reject(check,()=>ChatGptRelay.Parse(Json.Serialize(data),principal,now.AddSeconds(-3)),"future-dated relay is rejected");Reject(check,()=>ChatGptRelay.Parse(Json.Serialize(data),new string('0',64),now),"relay from another account is rejected");
data["completeAccountCoverage"]=true;Reject(check,()=>ChatGptRelay.Parse(Json.Serialize(data),principal,now),"relay cannot falsely promote global coverage");data["completeAccountCoverage"]=false;
// Zero, 31, fractional, boolean and string durations must all throw, and 15 is restored afterward.
foreach(object duration in new object[]{0,31,1.5,true,"15"}){data["validForSeconds"]=duration;Reject(check,()=>ChatGptRelay.Parse(Json.Serialize(data),principal,now),"invalid relay expiry rejected: "+duration);}data["validForSeconds"]=15;
data["conversations"]=new object[]{new {id="11111111-1111-1111-1111-111111111111",title="Unknown",status="unread"}};check(ChatGptRelay.Parse(Json.Serialize(data),principal,now).Data.Rows[0].State==Activity.Unknown,"unread or unsupported relay status is never invented as idle");
// Serializing one row twice produces two entries with the same id.
var row=((object[])data["conversations"])[0];data["conversations"]=new object[]{row,row};Reject(check,()=>ChatGptRelay.Parse(Json.Serialize(data),principal,now),"duplicate relay rows rejected");
data["conversations"]=new object[]{new {id="file:///unsafe",title="Invalid link",status="active"}};Reject(check,()=>ChatGptRelay.Parse(Json.Serialize(data),principal,now),"invalid relay identifiers rejected");
// Rebuilding from Fixture undoes every earlier change. Listing chatgpt as unavailable makes the
// result stale.
data=Fixture(principal,now);data["unavailableSources"]=new object[]{"chatgpt"};parsed=ChatGptRelay.Parse(Json.Serialize(data),principal,now);check(!parsed.Fresh(now) && parsed.Data.Rows.All(x=>x.State==Activity.Unknown),"unavailable native source clears all activity states");
// A timestamp with no Z and no offset must throw rather than be taken as UTC.
data=Fixture(principal,now);data["exportedAtUtc"]="2026-10-14T10:00:00";Reject(check,()=>ChatGptRelay.Parse(Json.Serialize(data),principal,now),"relay timestamp requires explicit UTC");
data=Fixture(principal,System.DateTime.UtcNow);string input=Path.Combine(scratch,"relay-input.json");File.WriteAllText(input,Json.Serialize(data));ChatGptRelay.Publish(root,input,System.DateTime.UtcNow);
// Equal text shows that exportedAtUtc is passed through unchanged.
check(File.ReadAllText(ChatGptRelay.FeedPath(root))==File.ReadAllText(input),"relay publisher preserves the original timestamp instead of restamping old statuses");
var catalog=new Snapshot{Error="CHATGPT_STATUS_UNAVAILABLE",Rows=new List<Conversation>{new Conversation{Id="chatgpt:33333333-3333-3333-3333-333333333333",Title="Catalogue uniquement",Source="chatgpt"}}};
// The two relay rows plus the catalog-only row make three, and the catalog-only row has no
// reported status.
parsed=ChatGptRelay.Read(root,catalog,System.DateTime.UtcNow);check(parsed.Data.Rows.Count==3 && parsed.Data.Rows[2].State==Activity.Unknown,"relay merges new titles while retaining unreported inventory rows as unknown");
data["conversations"]=new object[]{new {id="11111111-1111-1111-1111-111111111111",title="Terminé",status="idle"}};File.WriteAllText(input,Json.Serialize(data));ChatGptRelay.Publish(root,input,System.DateTime.UtcNow);check(ChatGptRelay.Read(root,catalog,System.DateTime.UtcNow).Data.Rows[0].State==Activity.Idle,"atomic relay replacement carries active-to-idle updates");
string previous=File.ReadAllText(ChatGptRelay.FeedPath(root));data["exportedAtUtc"]=System.DateTime.UtcNow.AddMinutes(-1).ToString("o");File.WriteAllText(input,Json.Serialize(data));
// An export one minute old is past the 15-second window, so Publish must throw and the previous
// feed must remain.
Reject(check,()=>ChatGptRelay.Publish(root,input,System.DateTime.UtcNow),"expired export cannot be republished as current");check(File.ReadAllText(ChatGptRelay.FeedPath(root))==previous,"failed publication leaves the previous feed unchanged");
// A truncated feed gives status invalid but still returns the catalog rows, all Unknown.
File.WriteAllText(ChatGptRelay.FeedPath(root),"{partial");parsed=ChatGptRelay.Read(root,catalog,System.DateTime.UtcNow);check(parsed.Status=="invalid" && parsed.Data.Rows.All(x=>x.State==Activity.Unknown),"malformed relay fails closed without losing catalog availability");
// The input is 2 MiB plus one byte.
File.WriteAllText(input,new string('x',2*1024*1024+1));Reject(check,()=>ChatGptRelay.Publish(root,input,System.DateTime.UtcNow),"oversized relay publication rejected");
check(File.ReadAllBytes(global).SequenceEqual(accountBefore),"relay never modifies account metadata");}finally{string deleteRoot=Path.GetFullPath(root),parent=Path.GetFullPath(scratch).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;if(!deleteRoot.StartsWith(parent,System.StringComparison.OrdinalIgnoreCase)) throw new IOException("Unexpected relay test directory.");if(Directory.Exists(deleteRoot))Directory.Delete(deleteRoot,true);}}}}
