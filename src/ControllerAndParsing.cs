/*
 * Holds the shared row and snapshot types and three separate parts. The first is a countdown that
 * fires once every conversation has stayed idle long enough. The second is a read-only SQLite
 * query helper, and the third infers activity from the tail of a JSON-lines rollout file.
 * StopController needs Arm or ArmSeconds before Tick, and any snapshot that is not fully idle
 * restarts its wait.
 */
using System; using System.IO; using System.Text; using System.Collections.Generic; using System.Linq; using System.Globalization; using System.Runtime.InteropServices; using System.Web.Script.Serialization;
namespace WorkMonitor { public sealed class Conversation { public string Id; public string Title; public string Project; public string Source; public string Url; public Activity State = Activity.Unknown; public double Updated; public string StateReason; } public sealed class Snapshot { public List<Conversation> Rows = new List<Conversation>(); public bool Complete; public string Error; }

/// <summary>
/// The countdown starts only after Tick has seen complete, all-idle snapshots for 3 unbroken
/// seconds. It then fires once and disarms itself.
/// </summary>
public sealed class StopController {
/// <summary>Arm from whole hours, minutes and seconds only. Empty fields mean zero.</summary>
public static bool ParseDelay(string hours,string minutes,string seconds,out long total){total=300;if(string.IsNullOrWhiteSpace(hours)&&string.IsNullOrWhiteSpace(minutes)&&string.IsNullOrWhiteSpace(seconds))return true;long h,m,s;if(!Part(hours,out h)||!Part(minutes,out m)||!Part(seconds,out s))return false;if(m>59||s>59||h>2501999792983L)return false;total=h*3600+m*60+s;return total>0 && total<=9007199254740991L;}
/// <summary>
/// After trimming only ASCII digits pass, so signs and inner spaces fail, and TryParse fails on
/// values beyond long.
/// </summary>
static bool Part(string input,out long value){value=0;if(string.IsNullOrWhiteSpace(input))return true;string text=input.Trim();return text.All(c=>c>='0'&&c<='9')&&long.TryParse(text,NumberStyles.None,CultureInfo.InvariantCulture,out value);}
public bool Armed {get;private set;} public bool Fired {get;private set;} public double Duration {get;private set;} public double? Deadline {get;private set;} double? quietSince;
public void Arm(double minutes) {
// 0x1FFFFFFFFFFFFF is 2^53−1. NaN fails every comparison before IsNaN, so only IsNaN rejects it.
if(minutes<=0 || double.IsInfinity(minutes) || minutes*60>0x1FFFFFFFFFFFFFL || double.IsNaN(minutes))throw new ArgumentOutOfRangeException("minutes");
Duration=minutes*60;Armed=true;Fired=false;Deadline=null;quietSince=null;
}
public void ArmSeconds(long seconds){
if(seconds<=0 || seconds>0x1FFFFFFFFFFFFFL)throw new ArgumentOutOfRangeException("seconds");
Duration=seconds;Armed=true;Fired=false;Deadline=null;quietSince=null;
}
public void Cancel(){Armed=false;Fired=false;Deadline=null;quietSince=null;}
public DateTime? EstimatedTime(double now,DateTime localTime){
if(!Armed)return null;
// Before a deadline exists, the estimate adds what is left of the 3-second quiet window. For
// example, Duration 300 with quiet starting 1 second ago gives 302.
double remaining=Deadline.HasValue?Math.Max(0,Deadline.Value-now):Duration+(quietSince.HasValue?Math.Max(0,3-(now-quietSince.Value)):3);
// A result beyond DateTime's range gives null.
try{return localTime.AddSeconds(remaining);}catch(ArgumentOutOfRangeException){return null;}
}
public bool Tick(double now,Snapshot data){
if(!Armed)return false;
// An empty row list never counts, and neither does a snapshot with an error or without Complete.
bool complete=data!=null&&data.Complete&&String.IsNullOrEmpty(data.Error)&&data.Rows!=null&&data.Rows.Count>0&&data.Rows.All(r=>r!=null&&r.State==Activity.Idle);
// Any snapshot that fails this test restarts the whole wait.
if(!complete){Deadline=null;quietSince=null;return false;}
if(!quietSince.HasValue)quietSince=now;
// With Duration 300 and the first complete tick at 10, the tick at 13 sets the deadline to 313.
if(!Deadline.HasValue && now-quietSince.Value>=3)Deadline=now+Duration;
if(Deadline.HasValue && now>=Deadline.Value){Armed=false;Fired=true;Deadline=null;return true;}
return false;
}
}

public static class Sqlite { [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)]static extern int sqlite3_open_v2(byte[] filename,out IntPtr db,int flags,IntPtr vfs); [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)]static extern int sqlite3_prepare_v2(IntPtr db,byte[] sql,int count,out IntPtr statement,IntPtr tail); [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)]static extern int sqlite3_step(IntPtr statement); [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)]static extern IntPtr sqlite3_column_text(IntPtr statement,int index); [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)]static extern int sqlite3_column_bytes(IntPtr statement,int index); [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)]static extern int sqlite3_finalize(IntPtr statement); [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)]static extern int sqlite3_close(IntPtr db); [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl)]static extern int sqlite3_busy_timeout(IntPtr db,int ms);
static byte[] Utf8(string value){return Encoding.UTF8.GetBytes(value+"\0");}
/// <summary>
/// Flag 1 opens the database read-only, and locks are waited on for up to 1500 ms. Step code 100 is
/// a row and 101 is done, and any other ending throws. NULL columns become empty strings, and other
/// values are copied by their byte length and decoded as UTF-8.
/// </summary>
public static List<string[]> Query(string path,string sql,int columns){IntPtr db=IntPtr.Zero,statement=IntPtr.Zero;try{if(sqlite3_open_v2(Utf8(path),out db,1,IntPtr.Zero)!=0)throw new IOException("DATABASE_UNAVAILABLE");sqlite3_busy_timeout(db,1500);if(sqlite3_prepare_v2(db,Utf8(sql),-1,out statement,IntPtr.Zero)!=0)throw new IOException("DATABASE_SCHEMA");var rows=new List<string[]>();int state;while((state=sqlite3_step(statement))==100){var row=new string[columns];for(int i=0;i<columns;i++){IntPtr pointer=sqlite3_column_text(statement,i);int bytes=sqlite3_column_bytes(statement,i);if(pointer==IntPtr.Zero){row[i]="";}else{var data=new byte[bytes];Marshal.Copy(pointer,data,0,bytes);row[i]=Encoding.UTF8.GetString(data);}}rows.Add(row);}if(state!=101)throw new IOException("DATABASE_READ");return rows;}finally{if(statement!=IntPtr.Zero)sqlite3_finalize(statement);if(db!=IntPtr.Zero)sqlite3_close(db);}}}

public sealed class RolloutReader { readonly JavaScriptSerializer json=new JavaScriptSerializer(){MaxJsonLength=int.MaxValue};
/// <summary>
/// marker gets the timestamp of the event that decided the result, or MinValue if none did.
/// Extended-length prefixes are stripped first.
/// </summary>
public Activity Read(string path){DateTime ignored;return Read(path,out ignored);} public Activity Read(string path,out DateTime marker){marker=DateTime.MinValue;try{if(path.StartsWith(@"\\?\UNC\",StringComparison.OrdinalIgnoreCase))path=@"\\"+path.Substring(8);else if(path.StartsWith(@"\\?\"))path=path.Substring(4);
// The write time and length taken here are used later to detect appends made during the read. The
// first window is the last 8 MiB, or the whole file if it is smaller.
DateTime before=File.GetLastWriteTimeUtc(path);using(var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)){long length=file.Length;int window=(int)Math.Min(8388608,length);while(true){long start=length-window;file.Seek(start,SeekOrigin.Begin);byte[] bytes=new byte[window];int filled=0,n;while(filled<window && (n=file.Read(bytes,filled,window-filled))>0)filled+=n;
if(filled==0)return Activity.Unknown;int lastNewline=Array.LastIndexOf(bytes,(byte)10,filled-1,filled);if(lastNewline>=0){
// Non-whitespace after the last newline means a line is still being written.
bool nonblankTail=false;for(int i=lastNewline+1;i<filled;i++)if(bytes[i]!=32&&bytes[i]!=9&&bytes[i]!=13&&bytes[i]!=10)nonblankTail=true;
// Lines are scanned from newest to oldest. A window that does not start at byte 0 may cut its
// first line, so that line is skipped. Unparsable JSON ends in the catch and returns Unknown.
string[] lines=Encoding.UTF8.GetString(bytes,0,lastNewline+1).Split('\n');for(int i=lines.Length-1;i>=(start>0?1:0);i--){string line=lines[i];if(String.IsNullOrWhiteSpace(line))continue;var data=json.DeserializeObject(line) as Dictionary<string,object>;if(data==null||Value(data,"type")!="event_msg"||!data.TryGetValue("payload",out object shape)||!(shape is Dictionary<string,object> payload))continue;string kind=Value(payload,"type");DateTime parsedMarker;if((kind=="task_complete"||kind=="turn_aborted"||kind=="task_started")&&DateTime.TryParse(Value(data,"timestamp"),CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out parsedMarker))marker=parsedMarker;
// A completion or abort counts as Idle only if the file did not change during the read.
if(kind=="task_complete"||kind=="turn_aborted")return nonblankTail||file.Length!=length||File.GetLastWriteTimeUtc(path)!=before?Activity.Active:Activity.Idle;if(kind=="task_started")return Activity.Active;}}
// When no event decides the result, the window doubles, up to the file length and int.MaxValue,
// until the whole file has been read.
if(start==0||window==int.MaxValue)return Activity.Unknown;window=(int)Math.Min(length,Math.Min((long)int.MaxValue,(long)window*2));}}}catch{return Activity.Unknown;}}
public static string Value(Dictionary<string,object> data,string key){object value;return data.TryGetValue(key,out value)&&value!=null?Convert.ToString(value,CultureInfo.InvariantCulture):"";}}}
