using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using D = System.Drawing;

namespace WorkMonitor {
public sealed partial class MainWindow : Window {
  void InitTray() {
    if (redBed != null) {
      trayRed = BedIcon(redBed, Forms.SystemInformation.SmallIconSize); trayGreen = BedIcon(greenBed, Forms.SystemInformation.SmallIconSize);
      taskRedSmall = BedIcon(redBed, Forms.SystemInformation.SmallIconSize); taskRedBig = BedIcon(redBed, Forms.SystemInformation.IconSize);
      taskGreenSmall = BedIcon(greenBed, Forms.SystemInformation.SmallIconSize); taskGreenBig = BedIcon(greenBed, Forms.SystemInformation.IconSize);
    }
    trayOpen = new Forms.ToolStripMenuItem(); trayOpen.Click += delegate { RestoreFromTray(); };
    // Fixture windows flip the option in memory only, like the language box.
    trayMinimize = new Forms.ToolStripMenuItem(); trayMinimize.Click += delegate { minimizeToTray = !minimizeToTray; if (!fixture) SaveSettings(); RenderTray(); };
    trayQuit = new Forms.ToolStripMenuItem(); trayQuit.Click += delegate { QuitFromTray(); };
    var menu = new Forms.ContextMenuStrip(); menu.Items.AddRange(new Forms.ToolStripItem[] { trayOpen, trayMinimize, new Forms.ToolStripSeparator(), trayQuit });
    tray = new Forms.NotifyIcon { ContextMenuStrip = menu };
    tray.DoubleClick += delegate { RestoreFromTray(); };
    RenderTray();
    tray.Visible = !fixture;
  }

  /// <summary>
  /// GetHicon hands out a GDI handle that Icon.FromHandle does not own. The clone owns a copy of
  /// its own, so the original is destroyed at once and repeated icon swaps do not leak handles.
  /// </summary>
  static D.Icon BedIcon(ImageSource bed, D.Size size) {
    var source = (BitmapSource)bed;
    var scaled = new FormatConvertedBitmap(new TransformedBitmap(source, new ScaleTransform((double)size.Width / source.PixelWidth, (double)size.Height / source.PixelHeight)), PixelFormats.Bgra32, null, 0);
    int stride = scaled.PixelWidth * 4; byte[] pixels = new byte[stride * scaled.PixelHeight]; scaled.CopyPixels(pixels, stride, 0);
    using (var bitmap = new D.Bitmap(scaled.PixelWidth, scaled.PixelHeight, D.Imaging.PixelFormat.Format32bppArgb)) {
      // Format32bppArgb keeps its bytes as blue, green, red, alpha, the same order as Bgra32.
      var data = bitmap.LockBits(new D.Rectangle(0, 0, bitmap.Width, bitmap.Height), D.Imaging.ImageLockMode.WriteOnly, D.Imaging.PixelFormat.Format32bppArgb);
      Marshal.Copy(pixels, 0, data.Scan0, pixels.Length); bitmap.UnlockBits(data);
      IntPtr handle = bitmap.GetHicon();
      try { return (D.Icon)D.Icon.FromHandle(handle).Clone(); } finally { DestroyIcon(handle); }
    }
  }

  /// <summary>
  /// The close box only hides the window, so a scheduled shutdown keeps running from the tray.
  /// </summary>
  void HandleClose(CancelEventArgs e) {
    if (allowExit) return;
    e.Cancel = true; Hide();
  }

  public void QuitFromTray() { allowExit = true; Close(); }

  public void AllowSessionExit() { allowExit = true; }

  void RestoreFromTray() {
    if (closed) return;
    Opacity = 1; ShowInTaskbar = true; Show();
    if (WindowState == WindowState.Minimized) WindowState = restoreState;
    Activate(); SyncTaskbarIcon();
  }

  /// <summary>
  /// A --tray start is shown transparent and out of the taskbar; the first call after loading hides
  /// it to the notification area. Without a tray icon it could never come back, so it stays visible.
  /// </summary>
  bool InitializeStartupWindow() {
    if (startupInitialized) return false;
    startupInitialized = true;
    if (!startHidden) return false;
    if (tray == null) { Opacity = 1; ShowInTaskbar = true; return false; }
    Hide(); return true;
  }

  /// <summary>
  /// The working areas of the screens in WPF units, and the index of the primary one.
  /// </summary>
  Rect[] ScreenAreas(out int primary) {
    var source = PresentationSource.FromVisual(this);
    Matrix toWpf = source != null && source.CompositionTarget != null ? source.CompositionTarget.TransformFromDevice : Matrix.Identity;
    var screens = Forms.Screen.AllScreens;
    primary = Array.FindIndex(screens, s => s.Primary);
    return screens.Select(s => Rect.Transform(new Rect(s.WorkingArea.X, s.WorkingArea.Y, s.WorkingArea.Width, s.WorkingArea.Height), toWpf)).ToArray();
  }

  void EnsureOnScreen() {
    // A maximised or minimised window is placed by Windows itself.
    if (WindowState != WindowState.Normal) return;
    int primary; Rect[] areas = ScreenAreas(out primary);
    Rect bounds = new Rect(Left, Top, Width, Height), visible = VisibleBounds.Recover(bounds, areas, primary);
    if (visible != bounds) { Left = visible.Left; Top = visible.Top; Width = visible.Width; Height = visible.Height; }
  }

  void ToggleFullscreen() {
    if (!fullscreen) {
      previousBounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
      previousState = WindowState; previousStyle = WindowStyle; previousResize = ResizeMode;
      fullscreen = true;
      // The frame goes before maximising, so Windows sizes the borderless window over the taskbar.
      if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
      WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; WindowState = WindowState.Maximized;
    } else {
      fullscreen = false;
      WindowState = WindowState.Normal; WindowStyle = previousStyle; ResizeMode = previousResize;
      if (!previousBounds.IsEmpty) { Left = previousBounds.Left; Top = previousBounds.Top; Width = previousBounds.Width; Height = previousBounds.Height; }
      WindowState = previousState;
    }
    RenderFullscreenButton(); QueueResponsiveLayout();
  }

  void RenderFullscreenButton() {
    fullscreenButton.Content = fullscreen ? T("Quitter le plein écran", "Exit full screen") : T("Plein écran", "Full screen");
    fullscreenButton.ToolTip = fullscreen ? T("Échap ou F11 : revenir à la fenêtre", "Esc or F11: back to the window") : T("F11 : afficher en plein écran", "F11: show full screen");
  }

  void HandleFullscreenKey(object sender, KeyEventArgs e) {
    if (e.Key == Key.F11 || (e.Key == Key.Escape && fullscreen)) { ToggleFullscreen(); e.Handled = true; }
  }

  void OpenTraySettings() {
    if (fixture) return;
    try { Process.Start(new ProcessStartInfo("ms-settings:taskbar") { UseShellExecute = true }); } catch { }
    MessageBox.Show(this, TrayInstructions(), T("Icône près de l’heure", "Tray icon settings"), MessageBoxButton.OK, MessageBoxImage.Information);
  }

  string TrayInstructions() {
    return T("Pour garder le lit près de l’heure :\nWindows 11 : Paramètres › Personnalisation › Barre des tâches › Autres icônes de la barre d’état système, puis activez Work Monitor.\nWindows 10 : Paramètres › Personnalisation › Barre des tâches › Sélectionner les icônes à afficher dans la barre des tâches, puis activez Work Monitor (ou choisissez « Afficher l’icône et les notifications »).",
      "To keep the bed beside the clock:\nWindows 11: Settings › Personalization › Taskbar › Other system tray icons, then turn on Work Monitor.\nWindows 10: Settings › Personalization › Taskbar › Select which icons appear on the taskbar, then turn on Work Monitor (or choose “Show icon and notifications”).");
  }

  /// <summary>
  /// Many SizeChanged events arrive in one layout pass; they are folded into a single fit that runs
  /// once layout has settled.
  /// </summary>
  void QueueResponsiveLayout() {
    if (responsiveQueued) return;
    responsiveQueued = true;
    Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => { responsiveQueued = false; ApplyResponsiveLayout(); }));
  }

  void ApplyResponsiveLayout() {
    if (closed || page == null || page.ActualWidth <= 0) return;
    double width = page.ActualWidth;
    foreach (FrameworkElement item in new FrameworkElement[] { fullscreenButton, traySettingsButton, language, quotaButton, quotaRefresh, arm, cancel, open })
      item.MaxWidth = Math.Max(0, width - item.Margin.Left - item.Margin.Right);
    search.Width = Math.Min(245, width / 2);
    // The cards narrow to the row but never get a height limit, so they keep their full content.
    foreach (FrameworkElement card in quotaCards.Children) card.Width = Math.Max(0, Math.Min(225, quotaScroll.ActualWidth - card.Margin.Left - card.Margin.Right));
    DataGrid list = conversationTabs.SelectedIndex == 1 ? chatTable : table;
    if (!list.IsVisible) return;
    // Everything in the tabs but the list: headers, the count and search row and, on the ChatGPT
    // tab, the note. The list always keeps 120 below it, so the note cannot push it out.
    double chrome = conversationTabs.ActualHeight - list.ActualHeight;
    double others = page.Margin.Top + page.Margin.Bottom + conversationTabs.Margin.Top + conversationTabs.Margin.Bottom;
    foreach (FrameworkElement part in new[] { pageHeader, pageToolbar, pageStop, pageFooter }) others += part.ActualHeight + part.Margin.Top + part.Margin.Bottom;
    double height = Math.Max(Math.Max(199, chrome + 120), Math.Floor(pageScroll.ViewportHeight - others));
    if (Math.Abs(conversationTabs.Height - height) > .5) conversationTabs.Height = height;
  }

  /// <summary>
  /// The window icon: the largest frame of the bed, centred in a transparent 256-pixel square.
  /// </summary>
  static BitmapSource FitBed(BitmapFrame frame) {
    double scale = Math.Min(256.0 / frame.PixelWidth, 256.0 / frame.PixelHeight), width = frame.PixelWidth * scale, height = frame.PixelHeight * scale;
    var visual = new DrawingVisual();
    RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
    using (var context = visual.RenderOpen()) context.DrawImage(frame, new Rect((256 - width) / 2, (256 - height) / 2, width, height));
    var bed = new RenderTargetBitmap(256, 256, 96, 96, PixelFormats.Pbgra32); bed.Render(visual); bed.Freeze();
    return bed;
  }

  /// <summary>
  /// Writes an .ico of seven PNG frames, one for each size Windows asks for at its scaling levels.
  /// In the directory, a width or height of 0 means 256.
  /// </summary>
  static void WriteBedIcon(BitmapSource bed, string path) {
    int[] sizes = { 16, 20, 24, 32, 48, 64, 256 };
    byte[][] images = sizes.Select(size => {
      var encoder = new PngBitmapEncoder();
      encoder.Frames.Add(BitmapFrame.Create(new TransformedBitmap(bed, new ScaleTransform((double)size / bed.PixelWidth, (double)size / bed.PixelHeight))));
      using (var stream = new MemoryStream()) { encoder.Save(stream); return stream.ToArray(); }
    }).ToArray();
    using (var output = new BinaryWriter(File.Create(path))) {
      output.Write((short)0); output.Write((short)1); output.Write((short)sizes.Length);
      int offset = 6 + 16 * sizes.Length;
      for (int i = 0; i < sizes.Length; i++) {
        output.Write((byte)(sizes[i] % 256)); output.Write((byte)(sizes[i] % 256)); output.Write((short)0);
        output.Write((short)1); output.Write((short)32); output.Write(images[i].Length); output.Write(offset);
        offset += images[i].Length;
      }
      foreach (var image in images) output.Write(image);
    }
  }

  public void ExportBedIcon(string path) { WriteBedIcon((BitmapSource)redBed, path); }

  public void VerifyFullscreen(Action<bool, string> check) {
    Show(); WindowState = WindowState.Normal; Left = 40; Top = 30; Width = 1000; Height = 700;
    Rect bounds = new Rect(Left, Top, Width, Height); WindowStyle style = WindowStyle; ResizeMode resize = ResizeMode;
    ToggleFullscreen();
    check(fullscreen && WindowStyle == WindowStyle.None && ResizeMode == ResizeMode.NoResize && WindowState == WindowState.Maximized && Convert.ToString(fullscreenButton.Content) == T("Quitter le plein écran", "Exit full screen"),
      "fullscreen is borderless and maximised, and its button says how to leave");
    ToggleFullscreen();
    check(!fullscreen && WindowState == WindowState.Normal && WindowStyle == style && ResizeMode == resize && new Rect(Left, Top, Width, Height) == bounds && Convert.ToString(fullscreenButton.Content) == T("Plein écran", "Full screen"),
      "leaving fullscreen restores bounds, state, style and resize mode together");
  }

  public void VerifyFullscreenAudit(Action<bool, string> check) {
    Show();
    Func<Key, bool> press = key => { var e = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this), 0, key) { RoutedEvent = Keyboard.PreviewKeyDownEvent }; HandleFullscreenKey(this, e); return e.Handled; };
    Action settle = () => { var frame = new DispatcherFrame(); Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => frame.Continue = false)); Dispatcher.PushFrame(frame); };
    WindowStyle style = WindowStyle;
    check(!press(Key.Escape) && !fullscreen && WindowStyle == style, "Escape outside fullscreen changes nothing");
    check(press(Key.F11) && fullscreen && WindowStyle == WindowStyle.None, "F11 enters fullscreen");
    check(press(Key.F11) && !fullscreen && WindowStyle == style, "F11 leaves fullscreen");
    press(Key.F11); settle();
    // A height the layout would never choose; only a new fit after leaving can replace it.
    conversationTabs.Height = 100;
    check(press(Key.Escape) && !fullscreen && WindowStyle == style, "Escape leaves fullscreen");
    settle();
    check(conversationTabs.ActualHeight >= 199 && table.ActualHeight > 80, "page layout is fitted again on return from fullscreen");
  }

  public void VerifyScreenRecovery(Action<bool, string> check) {
    Show(); WindowState = WindowState.Normal; Left = -30000; Top = -30000;
    EnsureOnScreen();
    int primary; Rect[] areas = ScreenAreas(out primary); Rect bounds = new Rect(Left, Top, Width, Height);
    // One unit of slack for the rounding of device pixels to WPF units.
    check(areas.Any(a => { a.Inflate(1, 1); return a.Contains(bounds); }), "window placed off every screen comes back onto one");
    Rect[] screens = { new Rect(0, 0, 1920, 1040), new Rect(1920, 0, 1280, 984) };
    check(VisibleBounds.Recover(new Rect(100, 100, 800, 600), screens, 0) == new Rect(100, 100, 800, 600), "bounds inside a screen are kept");
    check(VisibleBounds.Recover(new Rect(2900, 500, 800, 600), screens, 0) == new Rect(2400, 384, 800, 600), "partly visible bounds are clamped into the screen they overlap most");
    check(VisibleBounds.Recover(new Rect(-5000, -5000, 800, 600), screens, 0) == new Rect(560, 220, 800, 600) && VisibleBounds.Recover(new Rect(double.NaN, 0, 800, 600), screens, 0) == new Rect(410, 90, 1100, 860),
      "invalid or wholly off-screen bounds are centred on the primary screen");
  }
}
}
