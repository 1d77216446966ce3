/*
 * Tests the ChatGPT catalog reader against a real SQLite file built through the Windows system
 * SQLite library. It checks first with no database, then with six crafted rows while the account
 * file is varied, to show which rows Read returns and which error codes it reports.
 */
using System; using System.IO; using System.Text; using System.Collections.Generic; using System.Linq; using System.Runtime.InteropServices; using System.Web.Script.Serialization;
namespace WorkMonitor { public static class ChatGptTests { [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_open_v2(byte[] file,out IntPtr db,int flags,IntPtr vfs); [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_exec(IntPtr db,byte[] sql,IntPtr callback,IntPtr arg,IntPtr error); [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_close(IntPtr db);
/// <summary>
/// Flags 6 mean read-write plus create in SQLite's open flags. A nonzero code from open or exec
/// throws, and any handle that was returned is closed.
/// </summary>
public static void Create(string path,string sql){IntPtr db;int opened=sqlite3_open_v2(Encoding.UTF8.GetBytes(path+"\0"),out db,6,IntPtr.Zero);try{if(opened!=0||sqlite3_exec(db,Encoding.UTF8.GetBytes(sql+"\0"),IntPtr.Zero,IntPtr.Zero,IntPtr.Zero)!=0)throw new IOException("Catalog fixture creation failed");}finally{if(db!=IntPtr.Zero)sqlite3_close(db);}}
/// <summary>
/// Writes the account and user, and the rows that should match use host_id chatgpt:account:user
/// built from them.
/// </summary>
static void Account(string root,string account,string user){File.WriteAllText(Path.Combine(root,".codex-global-state.json"),new JavaScriptSerializer().Serialize(new Dictionary<string,object>{{"environment-catalog-cache-v1",new{accountId=account,userId=user}}}));}
/// <summary>
/// The rows are a valid match with status running, another account's host, a removed entry, a local
/// codex row, a non-GUID id, and a blank title with NULL missing_candidate.
/// </summary>
public static void Run(System.Action<bool,string> check,string scratch){string root=Path.Combine(scratch,"chatgpt-fixtures");Directory.CreateDirectory(root);try{check(ChatGptCatalog.Read(root).Error=="CHATGPT_CATALOG_UNAVAILABLE","missing ChatGPT catalog reports unavailable without throwing");Directory.CreateDirectory(Path.Combine(root,"sqlite"));string db=Path.Combine(root,"sqlite","codex-dev.db");Create(db,"CREATE TABLE local_thread_catalog(thread_id TEXT,display_title TEXT,source_updated_at REAL,source_kind TEXT,host_id TEXT,missing_candidate INTEGER,chatgpt_async_status TEXT);INSERT INTO local_thread_catalog VALUES('11111111-1111-1111-1111-111111111111','Retirer le bandeau bleu',100,'chatgpt','chatgpt:account:user',0,'running');INSERT INTO local_thread_catalog VALUES('22222222-2222-2222-2222-222222222222','Other account',200,'chatgpt','chatgpt:other:user',0,'idle');INSERT INTO local_thread_catalog VALUES('33333333-3333-3333-3333-333333333333','Removed',200,'chatgpt','chatgpt:account:user',1,NULL);INSERT INTO local_thread_catalog VALUES('44444444-4444-4444-4444-444444444444','Local',200,'codex','chatgpt:account:user',0,NULL);INSERT INTO local_thread_catalog VALUES('not-a-guid','Invalid',200,'chatgpt','chatgpt:account:user',0,NULL);INSERT INTO local_thread_catalog VALUES('55555555-5555-5555-5555-555555555555','  ',50,'chatgpt','chatgpt:account:user',NULL,NULL);");
// No account file exists yet, so Read must still report unavailable even though the database is
// present.
check(ChatGptCatalog.Read(root).Error=="CHATGPT_CATALOG_UNAVAILABLE","missing account metadata does not expose other cached accounts");Account(root,"account","user");var snapshot=ChatGptCatalog.Read(root);
// Only the running row and the blank-title row remain, because a NULL missing_candidate is not
// treated as removed.
check(snapshot.Rows.Count==2 && snapshot.Rows.Any(r=>r.Title=="Retirer le bandeau bleu"),"ChatGPT conversation appears from real SQLite catalog");
// A running status in the catalog still yields Unknown.
check(snapshot.Rows.All(r=>r.State==Activity.Unknown) && !snapshot.Complete,"catalog never certifies execution state or complete account coverage");
check(snapshot.Rows.All(r=>r.Source=="chatgpt" && r.Id.StartsWith("chatgpt:")),"ChatGPT rows remain distinct from local shutdown rows");
// The whitespace-only title must come back as ChatGPT.
check(snapshot.Rows.All(r=>r.Url.StartsWith("https://chatgpt.com/c/")) && snapshot.Rows.Any(r=>r.Title=="ChatGPT"),"ChatGPT links use validated conversation IDs and blank titles have fallback");
check(snapshot.Rows.All(r=>r.Title!="Other account" && r.Title!="Removed" && r.Title!="Local" && r.Title!="Invalid"),"account isolation, removed entries, local rows and invalid IDs respected");
// An account value containing quotes must match no rows.
Account(root,"account' OR 1=1 --","user");check(ChatGptCatalog.Read(root).Rows.Count==0,"account identifiers cannot inject catalog SQL");
File.WriteAllText(Path.Combine(root,".codex-global-state.json"),"{}");check(ChatGptCatalog.Read(root).Error=="CHATGPT_ACCOUNT_UNKNOWN","unknown account is explicitly reported");
// Identical bytes before and after show that the read does not write to the file.
Account(root,"account","user");byte[] before=File.ReadAllBytes(db);ChatGptCatalog.Read(root);check(before.SequenceEqual(File.ReadAllBytes(db)),"ChatGPT catalog reads do not change database bytes");}
finally{Directory.Delete(root,true);}}}}
