/*
 * Turns the window's state into visible text, control states, icons and grid rows. That state is
 * the latest local snapshot, the stop controller, error strings, and the ChatGPT catalog and
 * relay. Render builds the shutdown status, estimate, coverage, count and footer texts and sets
 * which controls are enabled, then calls RenderRows. RenderRows syncs the tray, taskbar and window
 * icons, rebuilds the local grid, and then calls RenderChatCatalog for the ChatGPT tab. Both grids
 * are rebuilt from scratch on each call, and the previous selection is restored by Url. The public
 * Verify methods drive the window through scenarios and report results through a check callback,
 * and SavePreview lays the window out and writes it to a PNG.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using WinMedia = System.Windows.Media;
using D = System.Drawing;
using DialogResult = System.Windows.Forms.DialogResult;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using WpfApplication = System.Windows.Application;
using System.Windows.Media.Animation;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace WorkMonitor {
public sealed partial class MainWindow : Window{

 /// <summary>
 /// Returns early while the status control is null. Every text is recomputed from fields on each
 /// call, and later steps overwrite earlier ones in order: the compact height text, then the
 /// unknown-status explanation while armed, then a shutdown error, which wins over everything.
 /// </summary>
 void Render(){ if(state==null)return;
  double now=clock.Elapsed.TotalSeconds;
  // Active and unknown counts come only from the local snapshot; ChatGPT rows never take part in
  // these shutdown decisions.
  int active=latest.Rows.Count(x=>x.State==Activity.Active), unknown=latest.Rows.Count(x=>x.State==Activity.Unknown);
  string s;
  // A pending deadline shows a countdown. For example, 3661.2 seconds remaining rounds up to 3662,
  // which gives 01:01:02. Math.Max clamps a passed deadline to 00:00:00. Armed without a deadline
  // explains the wait: incomplete or unknown status, then agents still active, then idle
  // confirmation. When not armed, the text says whether the command was sent.
  if(stop.Deadline!=null){ double r=Math.Max(0,Math.Ceiling(stop.Deadline.Value-now)); s=(english?"PC shutdown in ":"Arrêt du PC dans ")+string.Format("{0:00}:{1:00}:{2:00}",Math.Floor(r/3600),Math.Floor(r/60)%60,r%60);}
  else if(stop.Armed){ s=(!latest.Complete||unknown>0)?(english?"Waiting: incomplete coverage or unknown status.":"En attente : suivi incomplet ou état inconnu."):(active>0?(english?"Waiting for agents to finish…":"En attente de la fin des agents…"):(english?"Confirming all agents are idle…":"Vérification de l’inactivité…")); }
  else s=stop.Fired?(english?"Shutdown command sent to Windows.":"Commande d’arrêt envoyée à Windows."):(english?"No shutdown scheduled.":"Aucun arrêt programmé.");
  state.Text=s;
  // While armed, the time is shown as undetermined if the snapshot is incomplete, any row is
  // unknown or any error is present. Otherwise a null estimate means "too distant" when armed and
  // a dash when not. The date is added only when the estimate falls on another day. The suffix
  // marks a fixed countdown, a provisional time that moves with activity, or an indicative time
  // whose trigger is blocked by incomplete monitoring.
  var today=DateTime.Now; var at=stop.EstimatedTime(now,today); estimated.Text=stop.Armed&&!(latest.Complete&&unknown<=0&&errors.Length<=0)?(english?"Shutdown time: undetermined — monitoring needs attention.":("Heure d’arrêt : indéterminée — suivi à vérifier.")):(!at.HasValue?(stop.Armed?(english?"Shutdown at: date too distant to display.":"Arrêt prévu : date trop éloignée pour être affichée."):(english?"Shutdown time: —":"Heure d’arrêt : —")):((english?"Shutdown at: ":"Arrêt prévu : ")+at.Value.ToString(at.Value.Date==today.Date?"HH:mm:ss":"dd/MM/yyyy HH:mm:ss")+(stop.Deadline!=null?(english?" · countdown":" · compte à rebours"):(latest.Complete?(english?" · provisional, moves while Work is running":" · provisoire, décalé tant que les Work travaillent"):(english?" · indicative, incomplete monitoring: trigger blocked":" · indicatif, suivi incomplet : déclenchement bloqué")))));
  coverage.Text=errors.Length>0?(english?"Local monitoring is unavailable or incomplete. Countdown is suspended.":"Suivi local indisponible ou incomplet. Le compte à rebours est suspendu."):(english?"Automatic shutdown: local Work only. ChatGPT conversations are not monitored for shutdown. Resumed local work resets the delay. The close button hides the window.":"Arrêt automatique : Work locaux uniquement. Les conversations ChatGPT ne sont pas surveillées pour l’arrêt. Toute reprise locale remet le délai à zéro. La croix masque la fenêtre.");
  // Below 760 pixels of height the shorter scope text replaces the long one, but only when there
  // is no error text to keep visible.
  if(Height<760&&errors.Length==0) coverage.Text=english?"Shutdown: local Work only. ChatGPT excluded. Resumed local work resets the delay.":"Arrêt : Work locaux uniquement. ChatGPT exclu. Toute reprise locale remet le délai à zéro.";
  // Unknown rows while armed replace both texts. Each affected row is named by the first line of
  // its Title, or its Id, or "Work", cut to 70 characters, and at most seven are listed.
  if(stop.Armed&&unknown>0){state.Text=(english?"Shutdown suspended: ":"Arrêt suspendu : ")+unknown+(english?" local conversations cannot be verified.":" conversations locales non vérifiables.");
   coverage.Text=(english?"Missing or unreadable local history (conversation or subagent). Idle status is never assumed. Affected: ":"Historique local manquant ou illisible (conversation ou sous-agent). Aucun état inactif n’est supposé. Concernées : ")+string.Join(" ; ",latest.Rows.Where(x=>x.State==Activity.Unknown).Select(x=>{string t=(x.Title??x.Id??"Work").Split('\n')[0]; return t.Substring(0,Math.Min(70,t.Length));}).Take(7).ToArray());}
  // Applied last so a failed shutdown command overrides every other status message.
  if(shutdownError.Length>0)state.Text=(english?"Shutdown failed: ":"L’arrêt a échoué : ")+shutdownError;
  count.Text=latest.Rows.Count+(english?" conversations · ":" conversations · ")+active+(english?" active":" actives")+(unknown>0?" · "+unknown+(english?" unknown":" inconnues"):"");
  footer.Text=(english?"Refresh: 1 s + read time · ":"Actualisation : 1 s + temps de lecture · ")+DateTime.Now.ToString("HH:mm:ss")+(shellIconError.Length==0?"":(english?" · Windows icon: retrying synchronization":" · Icône Windows : nouvelle tentative en cours"));
  // The parse result drives both the help text and whether arming is allowed; the parsed delay
  // itself is not used here.
  bool valid=StopController.ParseDelay(hours.Text,minutes.Text,seconds.Text,out long delay);
  delayError.Text=valid?(english?"Blank delay: 5 minutes. Windows shutdown respects apps with unsaved files.":"Délai vide : 5 minutes. L’arrêt Windows respecte les applications ayant des fichiers non enregistrés."):(english?"Non-negative whole hours; minutes and seconds 0–59. Delay must be positive. Values too large to calculate are rejected.":"Heures entières positives ou nulles ; minutes et secondes 0–59. Délai supérieur à zéro. Valeurs trop grandes pour être calculées refusées.");
  // Arming needs no update in progress, no armed stop and a valid delay, and cancel is available
  // only while armed.
  arm.IsEnabled=!updating&&!stop.Armed&&valid; cancel.IsEnabled=stop.Armed;
  // The delay fields and folder choice are locked while armed, so the running delay cannot drift
  // from what is shown.
  hours.IsEnabled=minutes.IsEnabled=seconds.IsEnabled=!stop.Armed; folder.IsEnabled=!updating&&!stop.Armed; RenderRows();}

 /// <summary>
 /// Icon and pinned-activity syncing run before the table check, so they still update when the grid
 /// has not been built.
 /// </summary>
 void RenderRows(){ bool active=latest.Rows.Any(r=>r.State==Activity.Active); RenderTray(); SyncTaskbarIcon(); SyncPinnedActivity(active);
  // iconActive is nullable, so the first call always differs from it and sets the window icon
  // once.
  // The taskbar is synced again after the icon changes so it picks up the new icon.
  if(iconActive!=active){iconActive=active;Icon=active?greenBed:redBed;SyncTaskbarIcon();}
  // The selected Url is captured before ItemsSource is replaced, because replacing the source
  // drops the grid's selection.
  if(table==null)return; string selected=table.SelectedItem is DisplayRow?((DisplayRow)table.SelectedItem).Url:null;
  string filter=search.Text??"";
  // Rows sort by the State enum value, then newest Updated first, then Title. The filter matches
  // Title or Project without regard to case, and an empty filter keeps every row because IndexOf
  // of an empty string returns 0. Line breaks in titles become spaces so each row stays on one
  // line, and an unknown row whose reason is AGENT_HISTORY_UNAVAILABLE gets its own status text.
  var ordered=latest.Rows.OrderBy(x=>x.State).ThenByDescending(x=>x.Updated).ThenBy(x=>x.Title)
   .Where(x=>(x.Title??"").IndexOf(filter,StringComparison.CurrentCultureIgnoreCase)>=0||(x.Project??"").IndexOf(filter,StringComparison.CurrentCultureIgnoreCase)>=0)
   .Select(x=>new DisplayRow{Name=(x.Title??"").Replace('\r',' ').Replace('\n',' '),Project=string.IsNullOrEmpty(x.Project)?"—":x.Project,Url=x.Url,Source=english?"Local Work/Codex":"Work/Codex local",Mark=x.State==Activity.Active?"✓":(x.State==Activity.Idle?"—":"?"),Status=x.State==Activity.Active?(english?"Working":"En cours"):(x.State==Activity.Idle?(english?"Idle":"Inactif"):(x.StateReason=="AGENT_HISTORY_UNAVAILABLE"?(english?"Agent history unavailable":"Historique agent absent"):(english?"History unavailable":"Historique indisponible"))),Color=x.State==Activity.Active?B("#69E6AE"):(x.State==Activity.Idle?B("#b6c4ce"):B("#e3b568"))}).ToList();
  // Find returns null when the selected row was filtered out, which leaves the grid with no
  // selection.
  table.ItemsSource=ordered; if(selected!=null)table.SelectedItem=ordered.Find(r=>r.Url==selected);
  RenderChatCatalog();
  // Opening a conversation is disabled in fixture mode.
  open.IsEnabled=!fixture;}

 /// <summary>
 /// Returns early until both ChatGPT controls exist. The note text depends on the catalog Error:
 /// loading, status unavailable, or any other value, which is treated as an unavailable catalog.
 /// </summary>
 void RenderChatCatalog(){ if(chatTable==null||chatTab==null)return;
  localTab.Header=english?"Local Work":"Work locaux";
  chatTab.Header="ChatGPT · "+chatCatalog.Rows.Count;
  chatNote.Text=chatCatalog.Error=="CHATGPT_LOADING"
   ?(english?"Reading ChatGPT catalog…":"Lecture du catalogue ChatGPT…")
   :(chatCatalog.Error=="CHATGPT_STATUS_UNAVAILABLE"
    ?(english?"Conversations synced by the app · refresh: 1 s. ChatGPT activity is unavailable here. These conversations do not affect automatic shutdown or the bed color.":"Conversations synchronisées par l’application · actualisation : 1 s. L’activité ChatGPT n’est pas disponible ici. Ces conversations sont exclues de l’arrêt automatique et de la couleur du lit.")
    :(english?"ChatGPT catalog unavailable. Open ChatGPT and check the signed-in account. Local Work monitoring continues.":"Catalogue ChatGPT indisponible. Ouvrez l’application ChatGPT et vérifiez le compte connecté. Le suivi des Work locaux continue."));
  // The tooltip is set before the compact shortening below, so the full explanation stays
  // reachable on small windows.
  chatNote.ToolTip=chatNote.Text;
  if(Height<760&&chatCatalog.Error=="CHATGPT_STATUS_UNAVAILABLE")
   chatNote.Text=english?"Activity unavailable: ChatGPT conversations do not affect shutdown or the bed color.":"Activité indisponible : conversations ChatGPT exclues de l’arrêt et de la couleur du lit.";
  // Relay states are trusted only while the relay reports itself fresh at the current UTC time;
  // otherwise every ChatGPT row is shown as status unavailable.
  bool fresh=chatRelay!=null&&chatRelay.Fresh(DateTime.UtcNow);
  // Once a relay exists, its status replaces the catalog note. It is "missing", "invalid", or any
  // other value, which is described as expired or unavailable.
  if(chatRelay!=null){
   chatNote.Text=fresh
    ?((english?"Agent relay valid until ":"Relais agent valide jusqu’à ")+chatRelay.ExpiresUtc.Value.ToLocalTime().ToString("HH:mm:ss")+(english?" · partial list · excluded from shutdown and bed color.":" · liste partielle · exclue de l’arrêt et du lit."))
     :(chatRelay.Status=="missing"
      ?(english?"Relay not supplied: request an agent export. Shutdown and bed color remain local.":"Relais non alimenté : demandez un export à l’agent. Arrêt et lit locaux uniquement.")
      :(chatRelay.Status=="invalid"
       ?(english?"Invalid relay or different account: status unavailable. Shutdown and bed color remain local.":"Relais invalide ou compte différent : états indisponibles. Arrêt et lit locaux uniquement.")
       :(english?"Relay expired or unavailable: request a new agent export. Shutdown and bed color remain local.":"Relais expiré ou indisponible : demandez un nouvel export à l’agent. Arrêt et lit locaux uniquement.")));
   chatNote.ToolTip=chatNote.Text+(english?"\nThe application reads the relay every second. No permanent agent is launched. Exports expire after 15 seconds by default, at most 30. This list does not cover the whole account.":"\nLe logiciel lit le relais toutes les secondes. Aucun agent permanent n’est lancé. L’export expire après 15 secondes par défaut, 30 au maximum. La liste n’est pas un inventaire complet du compte.");
  }
  string selected=chatTable.SelectedItem is DisplayRow?((DisplayRow)chatTable.SelectedItem).Url:null;
  string filter=search.Text??"";
  // Sort key: a fresh active row is 0, a stale or unknown row is 1 and a fresh idle row is 2. With
  // a stale relay every row gets 1, so the order falls back to newest Updated, then Title. Only
  // Title is searched, and Project is always a dash.
  var ordered=chatCatalog.Rows.OrderBy(x=>fresh&&x.State==Activity.Active?0:(fresh&&x.State==Activity.Idle?2:1)).ThenByDescending(x=>x.Updated).ThenBy(x=>x.Title)
   .Where(x=>(x.Title??"").IndexOf(filter,StringComparison.CurrentCultureIgnoreCase)>=0)
   .Select(x=>new DisplayRow{Name=(x.Title??"").Replace('\r',' ').Replace('\n',' '),Project="—",Source="ChatGPT",Url=x.Url,
    Mark=fresh&&x.State==Activity.Active?"✓":(fresh&&x.State==Activity.Idle?"—":"?"),
    Status=fresh&&x.State==Activity.Active?(english?"Running":"En cours"):(fresh&&x.State==Activity.Idle?(english?"Idle":"Inactif"):(english?"Status unavailable":"État indisponible")),
    Color=B(fresh&&x.State==Activity.Active?"#5ff7b9":(fresh&&x.State==Activity.Idle?"#b6c4ce":"#e3b568"))}).ToList();
  // Same selection restore as the local grid: a filtered-out row clears the selection.
  chatTable.ItemsSource=ordered;if(selected!=null)chatTable.SelectedItem=ordered.Find(r=>r.Url==selected);
  // The count line set by Render is overwritten only while the ChatGPT tab, index 1, is selected,
  // so the local count stays when the local tab is shown.
  if(conversationTabs.SelectedIndex==1)
   count.Text=chatCatalog.Rows.Count+(fresh?(english?" ChatGPT · ":" ChatGPT · ")+chatCatalog.Rows.Count(x=>x.State==Activity.Active)+(english?" active · partial list":" actives · liste partielle"):(english?" ChatGPT conversations · activity unavailable":" conversations ChatGPT · activité indisponible"));
 }

 /// <summary>
 /// Arms a 60 second delay and feeds a complete snapshot whose only row is unknown. It then expects
 /// no deadline and French texts naming the blocking row. It repeats the check in English, then
 /// feeds idle snapshots at times 1 and 4 and expects a deadline of 64, which is 4 plus the armed
 /// 60 seconds.
 /// </summary>
 public void VerifyBlockedShutdownExplanation(Action<bool,string> check){
  english=false;
  stop.ArmSeconds(60);
  ProcessSnapshot(new Snapshot{Complete=true,Rows=new List<Conversation>{new Conversation{Id="old",Title="Old unavailable Work",State=Activity.Unknown,StateReason="AGENT_HISTORY_UNAVAILABLE"}}},0);
  check(stop.Deadline==null&&estimated.Text.Contains("indéterminée")&&state.Text.Contains("suspendu")&&coverage.Text.Contains("Old unavailable Work"),"unknown history lists the blocking Work instead of promising a moving shutdown time");
  english=true;Render();
  check(estimated.Text.Contains("undetermined")&&state.Text.Contains("suspended"),"blocked shutdown explanation translates to English");
  english=false;
  var snapshot=new Snapshot{Complete=true,Rows=new List<Conversation>{new Conversation{State=Activity.Idle}}};
  ProcessSnapshot(snapshot,1);ProcessSnapshot(snapshot,4);
  check(stop.Deadline==64,"verified inactivity resumes a fixed full countdown after unknown status");
  // Cancels so the scenario leaves no armed stop behind.
  stop.Cancel();
 }

 /// <summary>
 /// Installs a one-row ChatGPT catalog whose status is unavailable. It renders once, then again
 /// with the ChatGPT tab selected so the tab's count path runs.
 /// </summary>
 public void VerifyChatGptCatalog(Action<bool,string> check){
  chatCatalog=new Snapshot{Complete=false,Error="CHATGPT_STATUS_UNAVAILABLE",Rows=new List<Conversation>{
   new Conversation{Id="chatgpt:test",Title="Retirer le bandeau bleu",Source="chatgpt",State=Activity.Unknown,Url="https://chatgpt.com/c/11111111-1111-1111-1111-111111111111"}}};
  Render();conversationTabs.SelectedIndex=1;Render();
  // A 680 pixel height is below the 760 threshold, so the compact note texts are the ones checked.
  Width=920;Height=680;Show();UpdateLayout();
  check(chatTable.ActualHeight>80,"compact ChatGPT tab keeps its conversation list visible: "+chatTable.RenderSize+" note="+chatNote.RenderSize+" tabs="+conversationTabs.RenderSize);
  check(chatTable.Items.Count==1&&((DisplayRow)chatTable.Items[0]).Status=="État indisponible","ChatGPT has a separate visible inventory with honest unavailable status");
  check(chatNote.Text.Contains("exclues de l’arrêt")&&coverage.Text.Contains("locaux uniquement"),"ChatGPT and shutdown scopes explained explicitly");
  check(latest.Rows.All(r=>r.Source!="chatgpt")&&chatCatalog.Rows.Count==1,"ChatGPT inventory never merges into local activity snapshot");
  search.Text="bandeau";check(chatTable.Items.Count==1,"search finds ChatGPT conversation");search.Text="no-match-chatgpt";check(chatTable.Items.Count==0,"ChatGPT search hides unmatched inventory rows");search.Text="";
  english=true;Translate();Render();
  check(((DisplayRow)chatTable.Items[0]).Status=="Status unavailable"&&chatNote.Text.Contains("do not affect"),"ChatGPT inventory and limitations translate to English");
  // Replaces the shutdown action with a no-op so that firing the stop during the check does not
  // shut down the machine.
  shutdownAction=()=>{};
  var a=new Snapshot{Complete=true,Rows=new List<Conversation>{new Conversation{State=Activity.Idle,Source="local"}}};
  // Arms one second and feeds idle local snapshots at times 0, 3 and 4, then expects the stop to
  // have fired and disarmed while the ChatGPT row stays unknown.
  stop.ArmSeconds(1);ProcessSnapshot(a,0);ProcessSnapshot(a,3);ProcessSnapshot(a,4);
  check(stop.Fired&&!stop.Armed&&chatCatalog.Rows[0].State==Activity.Unknown,"local-only shutdown remains functional while ChatGPT status is unavailable");
  check(chatTable.Items.Count==1&&ReferenceEquals(tray.Icon,trayRed),"ChatGPT inventory never invents an active green notification icon");
 }

 /// <summary>
 /// Builds a relay fixture, serializes it and parses it back with the same 64-character nonce, then
 /// uses the relay's data as the ChatGPT catalog.
 /// </summary>
 public void VerifyChatGptRelay(Action<bool,string> check){
  string nonce=new string('a',64);
  var value=ChatGptRelayTests.Fixture(nonce,DateTime.UtcNow);
  chatRelay=ChatGptRelay.Parse(new JavaScriptSerializer().Serialize(value),nonce,DateTime.UtcNow);
  chatCatalog=chatRelay.Data;
  conversationTabs.SelectedIndex=1;Render();
  Width=920;Height=680;Show();UpdateLayout();
  var rows=chatTable.Items.Cast<DisplayRow>().ToList();
  check(rows.Count==2&&rows[0].Mark=="✓"&&rows[0].Status=="En cours"&&rows[1].Status=="Inactif","fresh relay displays active first and explicit idle in French");
  check(chatNote.Text.Contains("liste partielle")&&chatNote.Text.Contains("exclue de l’arrêt"),"relay scope stays explicit in compact view");
  check(chatTable.ActualHeight>80,"compact relay list remains visible");
  check(ReferenceEquals(tray.Icon,trayGreen),"relay states do not override local active bed icon");
  english=true;Translate();Render();
  check(((DisplayRow)chatTable.Items[0]).Status=="Running"&&chatNote.Text.Contains("partial list"),"relay states and limitations translate to English");
  // Moves the expiry into the past and only re-renders. Freshness is evaluated during Render, so
  // stale states vanish without a new relay read.
  chatRelay.ExpiresUtc=DateTime.UtcNow.AddSeconds(-1);Render();
  check(chatTable.Items.Cast<DisplayRow>().All(x=>x.Mark=="?"&&x.Status=="Status unavailable"),"relay expiration clears stale states without waiting for a file read");
  check(chatNote.Text.Contains("expired"),"expired relay tells user a new agent export is needed");
  check(!chatCatalog.Complete&&latest.Rows.All(x=>x.Source!="chatgpt"),"partial relay never enters local shutdown snapshot");
  // A "missing" status must produce the request-an-export note, and no row may show a state mark.
  chatRelay.Status="missing";Render();
  check(chatNote.Text.Contains("not supplied")&&chatTable.Items.Cast<DisplayRow>().All(x=>x.Mark=="?"),"missing relay explains how to request an export without claiming live activity");
 }

 /// <summary>
 /// Builds, but does not show, a resizable dialog centred on this window, with each size capped to
 /// the screen work area. The TextBox is stored in Tag so the caller can read the entered value. OK
 /// sets DialogResult to true, which closes the dialog when it is shown modally.
 /// </summary>
 Window Input(string title,string description,string value){ var w=new Window{Title=title,Width=Math.Min(660,SystemParameters.WorkArea.Width),Height=Math.Min(245,SystemParameters.WorkArea.Height),MinWidth=Math.Min(320,SystemParameters.WorkArea.Width),MinHeight=Math.Min(240,SystemParameters.WorkArea.Height),ResizeMode=ResizeMode.CanResize,Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=B("#17242e"),Foreground=WinMedia.Brushes.White,FontFamily=FontFamily}; var p=new StackPanel{Margin=new Thickness(24)}; var t=new TextBox{Text=value,Margin=new Thickness(0,16,0,16),Padding=new Thickness(8)}; w.Tag=t;
  p.Children.Add(new TextBlock{Text=description,TextWrapping=TextWrapping.Wrap}); p.Children.Add(t); var ok=new Button{Content="OK",Padding=new Thickness(14,8,14,8),HorizontalAlignment=System.Windows.HorizontalAlignment.Right}; ok.Click+=(_,__)=>{w.DialogResult=true;}; p.Children.Add(ok); w.Content=new ScrollViewer{Content=p,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
  // Reuses the main window root's ScrollBar style, so the dialog's scroll bar looks like the rest
  // of the app.
  w.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)]=((FrameworkElement)Content).Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)];
  return w; }

 /// <summary>
 /// With scrolling, adds 35 idle local sample rows so the preview shows a list long enough to
 /// scroll.
 /// </summary>
 public void SavePreview(string path,bool countdown,bool scrolling,bool chatPreview=false,bool relayPreview=false){ if(scrolling)for(int i=0;i<35;i++)samples.Add(new Conversation{Id="preview-"+i,Title=(english?"Local conversation ":"Conversation locale ")+(i+1),Project="Studio",State=Activity.Idle,Source="local"});
  // Arms a five-second stop. For a countdown preview it sets the samples idle and ticks the
  // controller at 0 and 3 with the latest snapshot. The ChatGPT preview then fills eight
  // illustrative unavailable rows and selects that tab.
  stop.Arm(5);if(countdown){foreach(var conversation in samples)conversation.State=Activity.Idle;stop.Tick(0,latest);stop.Tick(3,latest);}Render();if(chatPreview){chatCatalog=new Snapshot{Error="CHATGPT_STATUS_UNAVAILABLE",Rows=Enumerable.Range(1,8).Select(i=>new Conversation{Id="chatgpt:preview"+i,Title=(english?"Illustrative ChatGPT conversation ":"Conversation ChatGPT illustrative ")+i,Source="chatgpt",State=Activity.Unknown,Url="https://chatgpt.com/c/11111111-1111-1111-1111-111111111111"}).ToList()};conversationTabs.SelectedIndex=1;Render();}
  if(relayPreview){string n=new string('a',64);chatRelay=ChatGptRelay.Parse(new JavaScriptSerializer().Serialize(ChatGptRelayTests.Fixture(n,DateTime.UtcNow)),n,DateTime.UtcNow);chatCatalog=chatRelay.Data;conversationTabs.SelectedIndex=1;Render();}
  var root=(FrameworkElement)Content;
  // The title column width is the window width minus 570, with a floor of 260; for example, a
  // width of 920 gives 350.
  table.Columns[1].Width=new DataGridLength(Math.Max(260,Width-570));
  // Measures and arranges the root at the window's size so the layout is complete before it is
  // captured.
  root.Measure(new System.Windows.Size(Width,Height));root.Arrange(new Rect(0,0,Width,Height));root.UpdateLayout();
  // Renders the root into a 96 DPI Pbgra32 bitmap the size of the window and writes it as a PNG,
  // replacing any existing file at the path.
  var bitmap=new RenderTargetBitmap((int)Width,(int)Height,96,96,WinMedia.PixelFormats.Pbgra32);bitmap.Render(root);var e=new PngBitmapEncoder();e.Frames.Add(BitmapFrame.Create(bitmap));using(var f=File.Create(path))e.Save(f); }
}}
