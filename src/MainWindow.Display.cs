/*
 * Handles the window's display side: it refreshes taskbar, tray and pinned-shortcut icons from
 * whether any row in the latest snapshot is active, builds the quota summary, cards and detail
 * window, and applies French or English text through T. It also reads and writes the per-user Run
 * registry entry and the three-line settings file. ProcessSnapshot is the per-snapshot entry
 * point: it stores the snapshot, lets the stop timer decide whether the shutdown is due,
 * re-renders, and runs the shutdown action when it is. Fields such as latest, quotas, english and
 * the tray objects are shared by these methods, and DisposeTray nulls them so later render calls
 * return early.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Threading.Tasks;
namespace WorkMonitor
{
public sealed partial class MainWindow : Window
{
    void SyncTaskbarIcon()
    {
        // The early return covers a closed window and icons already released by DisposeTray, which
        // sets taskRedSmall to null.
        if (closed || taskRedSmall == null) return;
        // The handle is zero until the window has been created, so calls made before then are
        // skipped rather than sent to a null window.
        IntPtr window=new System.Windows.Interop.WindowInteropHelper(this).Handle;
                            if (window == IntPtr.Zero) return;
        bool active = latest.Rows.Any(r=>r.State==Activity.Active);
                            // Message 128 is sent twice with wParam 0 and then 1, passing the
                            // small icon handle first and the big one second; both pairs switch
                            // together between green and red.
                            SendMessage(window, 128, IntPtr.Zero, (active ? taskGreenSmall : taskRedSmall).Handle);
                            SendMessage(window, 128, new IntPtr(1), (active ? taskGreenBig : taskRedBig).Handle);
    }
    void SyncPinnedActivity(bool active)
    {
            // Calls are throttled to one every 3 seconds of clock time. The timestamp is updated
            // before the try block, so a failing attempt also waits 3 seconds before the next one.
            if (fixture || taskGreenBig == null || (clock.Elapsed.TotalSeconds-lastShellActivity)<3) return;
            lastShellActivity=clock.Elapsed.TotalSeconds;
        try
        {
                var iconDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WorkMonitor","activity-icons");
                Directory.CreateDirectory(iconDir);
                            var green=Path.Combine(iconDir,"bed-green.ico"); var red=Path.Combine(iconDir,"bed-red.ico");
                            // The green and red icon files are rebuilt when no cached path exists
                            // yet or when either file has been deleted from disk.
                            if (shellGreenIcon==null || !File.Exists(green) || !File.Exists(red))
                            {
                                var paths = ShellIdentity.EnsureActivityIcons(iconDir, p => WriteBedIcon((BitmapSource)greenBed, p), p => WriteBedIcon((BitmapSource)redBed, p));
                                shellGreenIcon = paths[0]; shellRedIcon = paths[1];
                            }
                var baseIcon=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","minecraft-bed.ico");
                var result = ShellIdentity.WriteActivityIcon(baseIcon, Path.Combine(iconDir,"bed-status.ico"), File.ReadAllBytes(active ? shellGreenIcon : shellRedIcon));
                ShellIdentity.UpdateActivityShortcuts(result.Path);
                // The icon resource is refreshed only when the status file changed or the state
                // differs from the last applied one. After a failure shellAppliedState is null, so
                // the next successful call always refreshes because null never equals true or
                // false.
                if (result.Changed || shellAppliedState!=active) ShellIdentity.RefreshIconResource(result.Path);
                shellAppliedState=active;
                shellIconError="";
        }
        catch(Exception ex) { shellAppliedState=null; shellIconError=ex.GetType().Name; }
    }
    void RenderTray()
    {
        // Returns while no tray exists, for example after DisposeTray has run.
        if (tray == null) return;
        bool active = latest.Rows.Any(r=>r.State==Activity.Active);
        tray.Icon = active ? trayGreen : trayRed;
        // Any active row gives the active text. Otherwise "no active" is shown only when the
        // snapshot is complete and no row is Unknown; an incomplete snapshot or one Unknown row
        // gives the unknown-status text.
        tray.Text = "Work Monitor · " + (active ? T("Work actifs","Active Work") : latest.Complete && !latest.Rows.Any(r=>r.State==Activity.Unknown) ? T("Aucun Work actif","No active Work") : T("État inconnu","Unknown status"));
        trayMinimize.Text = T("Réduire dans la zone de notification","Minimize to notification area");
        trayMinimize.Checked = minimizeToTray;
        trayOpen.Text = T("Ouvrir Work Monitor","Open Work Monitor");
        trayQuit.Text = T("Quitter (annule l’arrêt)","Quit (cancels shutdown)");
    }
    void DisposeTray()
    {
        // Icons are disposed before their fields are cleared, so SyncTaskbarIcon sees null
        // afterwards and stops sending handles.
        foreach (var icon in new[]{taskRedSmall,taskRedBig,taskGreenSmall,taskGreenBig}) if (icon!=null) icon.Dispose();
        taskRedSmall=taskRedBig=taskGreenSmall=taskGreenBig=null;
        // The menu is read before the tray is disposed so it can still be disposed afterwards, and
        // the tray is hidden first.
        if (tray != null) { tray.Visible=false; var menu=tray.ContextMenuStrip; tray.Dispose(); if (menu!=null) menu.Dispose(); tray=null; }
        if (trayRed != null) { trayRed.Dispose(); trayRed=null; }
        if (trayGreen != null) { trayGreen.Dispose(); trayGreen=null; }
    }
    static string StartupCommand()
    {
        // The executable path is quoted so paths containing spaces stay one argument, and --tray
        // is appended.
        return "\""+Assembly.GetExecutingAssembly().Location+"\" --tray";
    }
    static bool StartupEnabled(string runKey=StartupKey,string name=StartupName)
    {
        // A missing key, a missing value or any registry error all report disabled.
        try { using (var key=Registry.CurrentUser.OpenSubKey(runKey)) return key!=null&&key.GetValue(name)!=null; } catch { return false; }
    }
    static void WriteStartup(bool enabled,string runKey=StartupKey,string name=StartupName)
    {
        var desired=StartupCommand();
        // The length check applies only when enabling; disabling never throws here.
        if(enabled && desired.Length>260) throw new IOException("Startup command exceeds the Windows Run limit (260 characters).");
        // CreateSubKey opens the key or creates it when absent. DeleteValue with false does
        // nothing when the value is already gone.
        using (var key=Registry.CurrentUser.CreateSubKey(runKey))
            if(enabled) key.SetValue(name,desired,RegistryValueKind.String); else key.DeleteValue(name,false);
    }
    void SaveSettings()
    {
        // Writes three lines: language code, root, then tray or taskbar. The directory is created
        // first, and any failure is discarded so settings are simply not saved.
        try { Directory.CreateDirectory(Path.GetDirectoryName(settings)); File.WriteAllText(settings,(english?"en":"fr")+"\n"+root+"\n"+(minimizeToTray?"tray":"taskbar"),System.Text.Encoding.UTF8); }
        catch {}
    }
    string Number(long? value)
    {
        if (!value.HasValue) return T("indisponible","unavailable");
        // Null gives the "unavailable" text; otherwise N0 groups thousands with no decimals, so
        // 1234567 becomes 1,234,567 under en-US and uses fr-FR grouping in French.
        return value.Value.ToString("N0",english?CultureInfo.GetCultureInfo("en-US"):CultureInfo.GetCultureInfo("fr-FR"));
    }
    string QuotaLabel(QuotaWindow w)
    {
        // Remaining uses "0.#" with invariant culture, so 40 shows as 40 and 42.5 as 42.5; a null
        // remaining shows the unavailable text instead.
        return w.Bucket+" · "+QuotaParser.WindowName(w.Minutes,english)+" : "+(w.Remaining.HasValue?w.Remaining.Value.ToString("0.#",CultureInfo.InvariantCulture)+T(" % restant","% remaining"):T("quota indisponible","quota unavailable"));
    }
    void RenderQuotas()
    {
        if (quotaSummary == null) return;
        var plan=QuotaParser.PlanName(quotas.Plan,english);
        // Only the window with the lowest remaining percentage is summarised. Null counts as 101,
        // so unknown values sort after any real 0–100 value: with 60, null and 15, the 15 window
        // is chosen.
        var windows=string.Join(" · ", quotas.Windows.OrderBy(w=>w.Remaining??101).Take(1).Select(QuotaLabel));
        // With three windows this appends the other-quotas text followed by 2.
        var extra=quotas.Windows.Count>1?T(" · autres quotas : "," · other quotas: ")+(quotas.Windows.Count-1):"";
        // The trailing status follows a fixed priority: stale first, then an error, then the read
        // time, and finally the loading text.
        quotaSummary.Text=plan+(windows.Length>0?" · "+windows:"")+extra+"\n"+T("Tokens consommés — aujourd’hui (UTC) : ","Tokens used — today (UTC): ")+Number(quotas.TodayTokens)+T(" · total du compte : "," · account total: ")+Number(quotas.TotalTokens)+
            (quotas.Stale?T(" · dernières valeurs connues, connexion indisponible"," · last known values, connection unavailable"):quotas.Error.Length>0?T(" · quotas indisponibles"," · quotas unavailable"):quotas.ReadAt.HasValue?T(" · actualisation : "," · updated: ")+quotas.ReadAt.Value.ToString("HH:mm:ss"):T(" · lecture en cours…"," · loading…"));
        RenderQuotaCards();
        // The summary and cards are always refreshed; the detail panel only while its window is
        // open.
        if (quotaWindow == null) return;
        quotaWindow.Title=T("Quotas et tokens — Work Monitor","Quotas and tokens — Work Monitor");
        // The panel is emptied and rebuilt on every call, so repeated refreshes do not stack
        // entries.
        quotaContent.Children.Clear();
        Action<string,bool> Add=(text,heading)=>quotaContent.Children.Add(new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,FontSize=heading?18:14,FontWeight=heading?FontWeights.SemiBold:FontWeights.Normal,Margin=new Thickness(0,0,0,12),Foreground=B(heading?"#f7e7c8":"#b6c4ce")});
        Add(plan,true);
        foreach(var window in quotas.Windows)
        {
            Add(QuotaLabel(window),true);
            // A progress bar is added only when a remaining value exists, so windows without one
            // show text alone.
            if (window.Remaining.HasValue) quotaContent.Children.Add(new ProgressBar{Minimum=0,Maximum=100,Value=window.Remaining.Value,Height=10,Foreground=B("#d8bb88"),Background=B("#24343f"),Margin=new Thickness(0,0,0,12)});
            Add((window.Used.HasValue?window.Used.Value.ToString("0.#",CultureInfo.InvariantCulture)+T(" % consommé · ","% used · "):"")+QuotaParser.ResetText(window.Reset,english),false);
        }
        if (quotas.Windows.Count==0) Add(T("Aucune fenêtre de quota n’est disponible pour ce compte.","No quota window is available for this account."),false);
        foreach(var credit in quotas.Credits) Add(T("Crédits : ","Credits: ")+credit.Replace("unlimited",T("illimités","unlimited")).Replace("unavailable",T("indisponibles","unavailable")),false);
        Add(T("Tokens consommés","Tokens used"),true);
        Add(T("Aujourd’hui (UTC) : ","Today (UTC): ")+Number(quotas.TodayTokens)+T("\nTotal du compte : ","\nAccount total: ")+Number(quotas.TotalTokens),false);
        Add(T("OpenAI ne fournit pas ici le plafond ou les tokens restants de l’abonnement. Les tokens consommés ne sont pas une conversion du pourcentage de quota.","OpenAI does not provide a subscription token cap or remaining token count here. Used tokens are not a conversion of the quota percentage."),false);
        Add(T("Lecture du service toutes les 30 secondes. Les statistiques de tokens peuvent arriver avec du retard. Les journées sont celles du service, en UTC.","Service checked every 30 seconds. Token statistics may be delayed. Days follow the service’s UTC calendar."),false);
        if (quotas.Error.Length>0 || quotas.TokenError.Length>0) Add(T("Données indisponibles : connectez-vous dans l’application officielle ChatGPT/Codex, puis actualisez. Le suivi et l’arrêt programmé restent indépendants des quotas.","Data unavailable: sign in to the official ChatGPT/Codex app, then refresh. Monitoring and scheduled shutdown are independent of quotas."),false);
        if (quotas.Stale) Add(T("Connexion indisponible : les valeurs affichées sont anciennes.","Connection unavailable: displayed values are stale."),false);
        Add(T("Historique des tokens par jour (UTC)","Daily token history (UTC)"),true);
        // Days are ordered descending by Item1 and capped at 30 lines.
        foreach(var day in quotas.Days.OrderByDescending(d=>d.Item1).Take(30)) Add(day.Item1+" : "+Number(day.Item2),false);
    }
    static string QuotaColor(double? remaining)
    {
        // Null is neutral; 10 or less is the first warning band, above 10 up to 25 the second,
        // anything higher the normal band, so 25 is warned while 25.1 is not.
        return remaining==null?"#b6c4ce":remaining<=10?"#ff8585":remaining<=25?"#e3b568":"#69e6ae";
    }
    void RenderQuotaCards()
    {
        quotaTitle.Text=T("Quotas et tokens","Quotas and tokens")+" · "+QuotaParser.PlanName(quotas.Plan,english);
        quotaStamp.Text=quotas.Stale?T("Valeurs anciennes · nouvelle tentative automatique","Stale values · automatic retry"):quotas.Error.Length>0?T("Indisponible · nouvelle tentative automatique","Unavailable · automatic retry"):T("Automatique · 30 s","Automatic · 30 s")+(quotas.ReadAt.HasValue?" · "+quotas.ReadAt.Value.ToString("HH:mm:ss"):T(" · lecture…"," · loading…"));
        quotaCards.Children.Clear();
        Action<string,string,string,string,double?> Add=(title,value,note,color,percent)=>{
            var text=new StackPanel(); text.Children.Add(new TextBlock{Text=title,Foreground=B("#b6c4ce"),TextWrapping=TextWrapping.Wrap,FontSize=12});
            // Values longer than 16 characters drop from size 23 to 16 so they fit the fixed
            // 225-wide card.
            text.Children.Add(new TextBlock{Text=value,ToolTip=value,TextWrapping=TextWrapping.Wrap,Foreground=B(color),FontSize=value.Length>16?16:23,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,4,0,3)});
            if (percent.HasValue) text.Children.Add(new ProgressBar{Minimum=0,Maximum=100,Value=percent.Value,Height=7,Foreground=B(color),Background=B("#34424c"),Margin=new Thickness(0,2,0,6)});
            text.Children.Add(new TextBlock{Text=note,Foreground=B("#b6c4ce"),FontSize=11,TextWrapping=TextWrapping.Wrap});
            quotaCards.Children.Add(new Border{Background=B("#101b24"),BorderBrush=B(color),BorderThickness=new Thickness(2,0,0,0),CornerRadius=new CornerRadius(7),Padding=new Thickness(12,8,12,8),Margin=new Thickness(0,0,10,8),Width=225,Child=text});
        };
        // One card per quota window, with its bar and border coloured by QuotaColor.
        foreach (var w in quotas.Windows)
            Add(w.Bucket+" · "+QuotaParser.WindowName(w.Minutes,english),w.Remaining.HasValue?w.Remaining.Value.ToString("0.#",CultureInfo.InvariantCulture)+T(" % restant","% remaining"):T("Indisponible","Unavailable"),QuotaParser.ResetText(w.Reset,english),QuotaColor(w.Remaining),w.Remaining);
        // Without any window a single placeholder card is shown; the two token cards that follow
        // are always added.
        if (quotas.Windows.Count==0) Add(T("Quota du compte","Account quota"),T("Indisponible","Unavailable"),T("Connexion dans Codex requise","Sign in to Codex required"),"#b6c4ce",null);
        Add(T("Tokens · aujourd’hui (UTC)","Tokens · today (UTC)"),Number(quotas.TodayTokens),T("Consommation quotidienne","Daily consumption"),"#8bc6ff",null);
        Add(T("Tokens · total du compte","Tokens · account total"),Number(quotas.TotalTokens),T("Consommation cumulée","Lifetime consumption"),"#c7a3ff",null);
        // The card set changed size, so the responsive layout is queued to run again.
        QueueResponsiveLayout();
    }
    void ShowQuotas()
    {
        // A second request brings the existing window forward instead of opening another one.
        if (quotaWindow != null) { quotaWindow.Activate(); return; }
        quotaContent=new StackPanel{Margin=new Thickness(24)};
        // Every size is clamped to the work area so the window fits small screens.
        quotaWindow=new Window{Owner=this,Width=Math.Min(820,SystemParameters.WorkArea.Width),Height=Math.Min(660,SystemParameters.WorkArea.Height),MinWidth=Math.Min(320,SystemParameters.WorkArea.Width),MinHeight=Math.Min(240,SystemParameters.WorkArea.Height),Background=B("#101b24"),Foreground=B("#f7e7c8"),WindowStartupLocation=WindowStartupLocation.CenterOwner,Content=new ScrollViewer{Content=quotaContent,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}};
        // The main window's ScrollBar style is copied so the new window's scroll bar matches it.
        quotaWindow.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)]=((FrameworkElement)Content).Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)];
        // Clearing both fields lets RenderQuotas skip the detail panel and lets the next
        // ShowQuotas build a fresh window.
        quotaWindow.Closed+=delegate{quotaWindow=null; quotaContent=null;};
        // The panel is filled before Show so the window never opens empty.
        RenderQuotas(); quotaWindow.Show();
    }
    void SetUpdateStatus(string message, string version)
    {
        updateMessage=message; updateVersion=version; RefreshUpdateStatus();
    }
    void RefreshUpdateStatus()
    {
        if (updateStatus==null) return;
        bool ready=updateMessage=="available";
        // Only the "available" state highlights the update button.
        update.Background=ready?B("#d8bb88"):Brushes.Transparent; update.Foreground=ready?B("#101b24"):B("#b6c4ce"); update.FontWeight=ready?FontWeights.SemiBold:FontWeights.Normal;
        // Unrecognised states give an empty status line.
        updateStatus.Text = updateMessage=="checking"?T("Recherche d’une mise à jour…","Checking for updates…"):updateMessage=="current"?T("Version à jour : ","Up to date: ")+updateVersion:updateMessage=="available"?T("Version disponible : ","Available version: ")+updateVersion:updateMessage=="downloading"?T("Téléchargement et vérification…","Downloading and verifying…"):updateMessage=="failed"?T("Mise à jour indisponible. Réessayez avec le bouton.","Update unavailable. Retry with the button."):"";
    }
    string T(string fr,string en) { return english ? en : fr; }
    /// <summary>
    /// The colour string is parsed by BrushConverter; a string it cannot parse makes it throw.
    /// </summary>
    public static Brush B(string color) { return (Brush)new BrushConverter().ConvertFromString(color); }
    void InitFixtures()
    {
        // Clearing first keeps repeated calls from duplicating the three sample rows, whose titles
        // use the language active at the time of the call.
        samples.Clear();
        samples.Add(new Conversation{Id="d1",Title=T("Préparer le rapport du projet","Prepare the project report"),Project="Marketing",State=Activity.Active,Source="local"});
        samples.Add(new Conversation{Id="d2",Title=T("Créer la présentation","Create the presentation"),Project="Studio",State=Activity.Active,Source="local"});
        samples.Add(new Conversation{Id="d3",Title=T("Vérifier les données","Check the data"),Project="Analyse",State=Activity.Idle,Source="local"});
    }
    void Translate()
    {
        subtitle.Text = T("Suivez les agents. Attendez leur fin. Programmez l’arrêt.","Follow your agents. Wait for completion. Schedule shutdown.");
        badge.Text = T("ARRÊT RÉEL DU PC","REAL PC SHUTDOWN");
        startupOption.Content=T("Lancer au démarrage de Windows","Launch at Windows startup"); startupOption.ToolTip=T("Démarre directement dans la zone de notification, sans programmer d’arrêt.","Starts directly in the notification area, without scheduling shutdown.");
        RenderFullscreenButton();
        traySettingsButton.Content=T("Icône près de l’heure","Tray icon settings"); traySettingsButton.ToolTip=TrayInstructions();
        // RefreshUpdateStatus and RenderQuotas are called again so texts already shown switch to
        // the new language.
        folder.Content=T("Dossier local","Local folder"); update.Content=T("Mettre à jour","Update software"); RefreshUpdateStatus(); quotaButton.Content=T("Quotas et tokens","Quotas and tokens"); quotaRefresh.Content=T("Actualiser les quotas","Refresh quotas"); RenderQuotas(); labelHours.Text=T("Heures","Hours"); labelMinutes.Text=T("Minutes","Minutes");labelSeconds.Text=T("Secondes","Seconds");
        hours.ToolTip=T("Entier positif ou nul","Non-negative integer");minutes.ToolTip=seconds.ToolTip=T("Entier de 0 à 59","Integer from 0 to 59");arm.Content=T("Stop PC","Stop PC");cancel.Content=T("Annuler l’arrêt","Cancel shutdown");open.Content=T("Ouvrir la conversation ↗","Open conversation ↗");search.ToolTip=T("Rechercher une conversation","Search conversations");
        var headers=english?new[]{"Active","Conversation","Project","Source","Status"}:new[]{"Actif","Conversation","Projet","Source","État"};
        // The same five headers go to both tables, so each must have at least five columns.
        for(int i=0;i<headers.Length;i++) { table.Columns[i].Header=headers[i]; chatTable.Columns[i].Header=headers[i]; }
    }
    void ProcessSnapshot(Snapshot data,double now)
    {
        latest=data; errors=data.Error??"";
        // Render runs before the shutdown attempt, so the screen matches this snapshot even if
        // shutdown starts.
        bool due=stop.Tick(now,data); Render(); if(due)
        {
            // In fixture mode the real shutdown delegate is refused by throwing, which sends it
            // down the same catch path as a real failure.
            try { if(fixture&&shutdownAction==new Action(Shutdown.Run))throw new InvalidOperationException("Fixture cannot shut down the PC.");shutdownAction(); }
            catch(Exception e) { shutdownError=e.Message;stop.Cancel(); }
            // Rendering again shows the error and the cancelled state.
            Render();
        }
    }
}
}
