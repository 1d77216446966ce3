/*
 * Holds the shared state of the partial MainWindow WPF class: a stop controller and dispatcher
 * timers, quota display state, tray and taskbar icons, fullscreen restore values, settings and
 * update fields, and the window's controls. It also imports three user32 functions for window
 * messages, icon handles and GUI resource counts.
 */
using System;
using System.ComponentModel.Design;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Clipboard = System.Windows.Clipboard;
using GridLength = System.Windows.GridLength;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using DataGridCheckBoxColumn = System.Windows.Controls.DataGridCheckBoxColumn;
using DataGridRow = System.Windows.Controls.DataGridRow;
using DataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using TextBox = System.Windows.Controls.TextBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Forms = System.Windows.Forms;

namespace WorkMonitor {
    public sealed partial class MainWindow : Window {
        /// <summary>
        /// This is the Windows Run key, whose values name programs that start at sign-in.
        /// </summary>
        const string StartupKey="Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        /// <summary>
        /// The value name under the Run key that identifies this program's startup entry.
        /// </summary>
        const string StartupName="Bramevex.WorkMonitor";
        /// <summary>
        /// Stopwatch.StartNew starts counting at construction, so clock measures time since the
        /// window object was created.
        /// </summary>
        readonly StopController stop=new StopController();readonly Stopwatch clock=Stopwatch.StartNew();readonly DispatcherTimer timer=new DispatcherTimer();
    readonly DispatcherTimer quotaTimer=new DispatcherTimer(),updateTimer=new DispatcherTimer();
    ScrollViewer pageScroll;StackPanel page;FrameworkElement pageHeader,pageToolbar,pageStop,pageFooter;bool responsiveQueued;
    ScrollViewer quotaScroll;WrapPanel quotaCards;TextBlock quotaTitle,quotaStamp;QuotaSource quotaSource=QuotaSource.Official;QuotaSnapshot quotas=new QuotaSnapshot();
    TextBlock quotaSummary;Button quotaButton,quotaRefresh;Window quotaWindow;StackPanel quotaContent;ImageSource redBed,greenBed;bool? iconActive;double lastShellActivity=-1;
    string shellGreenIcon,shellRedIcon;bool? shellAppliedState;string shellIconError="";
        Forms.NotifyIcon tray;Icon trayRed,trayGreen,taskRedSmall,taskRedBig,taskGreenSmall,taskGreenBig;
        Forms.ToolStripMenuItem trayOpen,trayQuit,trayMinimize;CheckBox startupOption;
        bool minimizeToTray=true,startHidden,startupInitialized,auditLifecycle,allowExit;WindowState restoreState;
        /// <summary>
        /// chatCatalog starts with the CHATGPT_LOADING error, so before any data arrives it reads
        /// as a loading state rather than as an empty result.
        /// </summary>
        LocalSource local;Snapshot latest=new Snapshot();Snapshot chatCatalog=new Snapshot{Error="CHATGPT_LOADING"};bool english;bool updatePrompt;bool fixture;
        ChatGptRelayResult chatRelay;Action shutdownAction;string shutdownError="";
        /// <summary>
        /// The settings path is resolved once, at construction, under the user's local application
        /// data folder, for example LocalApplicationData\WorkMonitor\settings.txt.
        /// </summary>
        string updateMessage,updateVersion;readonly List<Conversation> samples=new List<Conversation>();string root,settings=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WorkMonitor","settings.txt"),errors="";
        // Controls
        TextBlock subtitle,badge,state,estimated,count,coverage,footer;TextBlock labelMinutes,labelHours,labelSeconds,delayError;
    TextBox hours,minutes,seconds,search;Button arm,cancel,folder,open,update,fullscreenButton,traySettingsButton;
    /// <summary>
    /// These hold the window's bounds, state, style and resize mode from before fullscreen, so the
    /// window can be put back as it was.
    /// </summary>
    bool fullscreen;Rect previousBounds;WindowState previousState;WindowStyle previousStyle;ResizeMode previousResize;
        TextBlock updateStatus;ComboBox language;
        DataGrid table,chatTable;TabControl conversationTabs;TabItem localTab,chatTab;TextBlock chatNote;
#region Messaging
        /// <summary>
        /// The Win32 SendMessage call, with both message parameters passed as IntPtr.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr window,uint message,IntPtr type,IntPtr value);
        /// <summary>
        /// DestroyIcon releases a native icon handle; a handle made by Icon.GetHicon stays
        /// allocated until it is destroyed.
        /// </summary>
        [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr icon);
        /// <summary>
        /// GetGuiResources returns this process's count of GDI or USER objects, depending on the
        /// flag.
        /// </summary>
        [DllImport("user32.dll")] static extern uint GetGuiResources(IntPtr process,uint flag);
        #endregion
    }
}
