/*
 * Event handlers and a layout self-test for the main window. Most button, text and tab handlers
 * end in Render or RenderRows, and the timers drive SampleAsync, RefreshQuotas and UpdateNow.
 * Several size and load handlers only queue a responsive layout pass. VerifyResponsiveLayout
 * drives a separate window through languages, sizes and scales, reports each assertion to the
 * caller's check delegate, and saves selected PNG snapshots through CaptureLayout. Closing stops
 * the timers, tray and quota source and sets the closed flag, which the window hook reads before
 * repositioning the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WpfControls = System.Windows.Controls;
using WpfMedia = System.Windows.Media;
using WpfShapes = System.Windows.Shapes;
using WpfApplication = System.Windows.Application;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
using Microsoft.Win32;

namespace WorkMonitor {
public sealed partial class MainWindow : Window {
  /// <summary>
  /// Renders the window content at 96 DPI into a Pbgra32 PNG, overwriting any existing file at
  /// path.
  /// </summary>
  void CaptureLayout(string path) {
    var element = (FrameworkElement)Content;
    // Sizes are rounded up to whole pixels and kept at least 1, so an element not yet measured
    // (ActualWidth 0) still yields a valid bitmap; a width of 919.4 becomes 920.
    var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(element.ActualWidth)), Math.Max(1, (int)Math.Ceiling(element.ActualHeight)), 96, 96, PixelFormats.Pbgra32);
    bitmap.Render(element);
    var encoder = new PngBitmapEncoder();
    encoder.Frames.Add(BitmapFrame.Create(bitmap));
    using (var output = File.Create(path)) encoder.Save(output);
  }

  /// <summary>
  /// Throws before creating any window unless the test desktop is isolated. It runs 2 languages × 6
  /// sizes × 4 scales = 48 combinations on a new window, not on this instance. Half-pixel
  /// tolerances absorb rounding from scaling, and the finally block quits the window even when a
  /// check throws.
  /// </summary>
  public void VerifyResponsiveLayout(Action<bool, string> check, string folder) {
    if (!TestDesktop.IsIsolated) throw new InvalidOperationException("Private desktop required");
    var window = new MainWindow(true, false, false);
    window.Show();
    try {
      foreach (bool inEnglish in new[] { false, true }) {
        foreach (Size size in new[] { new Size(540, 340), new Size(640, 480), new Size(920, 680), new Size(1100, 650), new Size(1100, 860), new Size(1600, 900) }) {
          foreach (double scale in new[] { 1, 1.25, 1.5, 2 }) {
            window.english = inEnglish; window.Width = size.Width; window.Height = size.Height;
            ((FrameworkElement)window.Content).LayoutTransform = new ScaleTransform(scale, scale);
            // Translate runs before Render so measurements use the strings of the chosen language.
            window.Translate(); window.Render(); SettleResponsive(window);
            string label = (inEnglish ? "en " : "fr ") + size + " scale=" + scale;
            // A ScrollableHeight under half a pixel means the quota cards fit without their own
            // scrolling.
            check(window.quotaScroll.ScrollableHeight < .5 && window.quotaScroll.ActualHeight > 90, "quota cards retain full natural height " + label);
            foreach (Border card in window.quotaCards.Children) {
              Rect cardBounds = BoundsIn(card, window.quotaScroll);
              check(cardBounds.Top >= -.5 && cardBounds.Bottom <= window.quotaScroll.ActualHeight + .5 && cardBounds.Right <= window.quotaScroll.ActualWidth + .5, "complete quota tile without nested clipping " + label);
            }
            foreach (FrameworkElement item in new FrameworkElement[] { window.fullscreenButton, window.traySettingsButton, window.language, window.startupOption, window.quotaButton, window.quotaRefresh, window.arm, window.cancel, window.open, window.search }) {
              Rect bounds = BoundsIn(item, window.page);
              check(bounds.Left >= -.5 && bounds.Right <= window.page.ActualWidth + .5, "controls remain inside page width " + item.Name + " " + label + " bounds=" + bounds + " page=" + window.page.RenderSize);
            }
            check(window.conversationTabs.ActualHeight >= 199 && window.table.ActualHeight > 80, "conversation viewport remains usable " + label);
            // Scrolls the page so the open button is in view before its bounds are read relative
            // to the page viewport.
            window.open.BringIntoView(); SettleResponsive(window);
            Rect footer = BoundsIn(window.open, window.pageScroll);
            check(footer.Top >= -1 && footer.Bottom <= window.pageScroll.ActualHeight + 1, "footer reachable through page scrolling " + label);
            // One French snapshot at scale 1 and 1100x650 is taken while scrolled to the footer,
            // before the tab switch.
            if (!inEnglish && scale == 1 && size.Width == 1100 && size.Height == 650) window.CaptureLayout(Path.Combine(folder, "layout-short-bottom.png"));
            window.conversationTabs.SelectedIndex = 1; window.Render(); SettleResponsive(window);
            check(window.chatTable.ActualHeight > 80, "ChatGPT explanatory text never consumes the list viewport " + label);
            window.conversationTabs.SelectedIndex = 0; window.Render(); SettleResponsive(window);
            // The page returns to the top so the 1100x650, 1100x860 and 540x340 snapshots show the
            // page header.
            window.pageScroll.ScrollToTop(); SettleResponsive(window);
            if (!inEnglish && scale == 1 && (size.Width == 1100 || size.Width == 540)) window.CaptureLayout(Path.Combine(folder, "layout-" + (int)size.Width + "x" + (int)size.Height + ".png"));
          }
        }
      }

      ((FrameworkElement)window.Content).LayoutTransform = Transform.Identity;
      window.Width = 920; window.Height = 680; window.english = false;
      // Six windows are appended to whatever quotas already holds, so the card count depends on
      // that earlier state too.
      for (int i = 0; i < 6; i++) window.quotas.Windows.Add(new QuotaWindow { Bucket = "Quota supplémentaire " + i, Used = 85 - i, Minutes = 10080 });
      window.RenderQuotas(); window.Render(); SettleResponsive(window);
      check(window.quotaCards.Children.Count >= 8 && window.quotaScroll.ScrollableHeight < .5, "multiple plan quota windows wrap into fully visible rows");
      window.conversationTabs.SelectedIndex = 1; window.Render(); SettleResponsive(window);
      check(window.chatTable.ActualHeight > 80, "ChatGPT tab has a bounded viewport in compact layouts");
      window.ShowQuotas();
      window.quotaWindow.Width = window.quotaWindow.MinWidth; window.quotaWindow.Height = window.quotaWindow.MinHeight;
      SettleResponsive(window);
      var quotaContent = (ScrollViewer)window.quotaWindow.Content;
      // The first UpdateLayout computes ScrollableHeight, and the second applies the offset from
      // ScrollToBottom before it is read.
      window.quotaWindow.UpdateLayout(); quotaContent.ScrollToBottom(); window.quotaWindow.UpdateLayout();
      check(quotaContent.ScrollableHeight > 0 && quotaContent.VerticalOffset > 0, "quota details remain scrollable at minimum dialog dimensions");
      window.quotaWindow.Close();
      // A 400-character prompt forces the dialog content to overflow at its minimum size.
      var dialog = window.Input("Dossier local", new string('x', 400), "/test/fixture");
      dialog.Show();
      dialog.Width = dialog.MinWidth; dialog.Height = dialog.MinHeight; dialog.UpdateLayout();
      var dialogContent = (ScrollViewer)dialog.Content;
      dialogContent.ScrollToBottom(); dialog.UpdateLayout();
      check(dialogContent.ScrollableHeight > 0 && dialogContent.VerticalOffset > 0, "folder dialog keeps its input and confirmation accessible after resizing");
      dialog.Close();
      window.conversationTabs.SelectedIndex = 0; window.Render(); SettleResponsive(window);
      // Toggling twice should return to the normal layout, which the next check verifies.
      window.ToggleFullscreen(); SettleResponsive(window);
      window.ToggleFullscreen(); SettleResponsive(window);
      check(!window.fullscreen && window.quotaScroll.ScrollableHeight < .5, "fullscreen return recomputes complete quota layout");
    } finally { window.QuitFromTray(); }
  }

  static int FrameWidth(BitmapFrame f) {
    return f.PixelWidth;
  }

  async void CheckUpdateClick(object sender, RoutedEventArgs e) {
    await UpdateNow(true, false);
  }

  void QuotaInfoClick(object sender, RoutedEventArgs e) { ShowQuotas(); }

  async void QuotaRefreshClick(object sender, RoutedEventArgs e) {
    await RefreshQuotas();
  }

  void StartupClick(object sender, RoutedEventArgs e) {
    // In fixture mode the startup setting is never written.
    if (fixture) return;
    bool enabled = startupOption.IsChecked == true;
    try { WriteStartup(enabled, StartupKey, StartupName); }
    catch (Exception x) {
      // On failure the checkbox is reverted so it matches the setting that is still in effect.
      startupOption.IsChecked = !enabled;
      MessageBox.Show(this, T("Le lancement automatique n’a pas pu être modifié : ", "Could not change automatic startup: ") + x.Message, "Work Monitor", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
  }

  /// <summary>
  /// SelectionChanged is routed, so selection changes in inner lists also reach this handler; the
  /// Source check limits rendering to tab switches.
  /// </summary>
  void TabSelected(object sender, WpfControls.SelectionChangedEventArgs e) { if (ReferenceEquals(e.Source, conversationTabs)) Render(); }

  void RowsFilterChanged(object sender, WpfControls.TextChangedEventArgs e) { RenderRows(); }

  void FilterChanged(object sender, WpfControls.TextChangedEventArgs e) { Render(); }

  void SearchChanged(object sender, WpfControls.TextChangedEventArgs e) { Render(); }

  void ExpandedChanged(object sender, WpfControls.TextChangedEventArgs e) { Render(); }

  void ArmClick(object sender, RoutedEventArgs e) {
    // If the fields do not parse, nothing changes and no shutdown is armed.
    long total; if (!StopController.ParseDelay(hours.Text, minutes.Text, seconds.Text, out total)) return;
    // Any earlier shutdown error is cleared before arming, and Render then shows the new
    // countdown.
    shutdownError = ""; stop.ArmSeconds(total); Render();
  }

  void CancelClick(object sender, RoutedEventArgs e) { stop.Cancel(); Render(); }

  void FolderClick(object sender, RoutedEventArgs e) {
    Window dialog = Input(T("Dossier de l’application", "Application folder"), T("Dossier .codex contenant state_5.sqlite :", ".codex folder containing state_5.sqlite:"), root);
    if (dialog.ShowDialog() == true) {
      // Changing the root discards every per-folder state. The quota source is disposed before
      // being replaced, a pending shutdown is cancelled, and the chat catalog goes back to its
      // loading marker. Setting lastChatPoll to -100 lets the next chat poll run at once.
      root = ((TextBox)dialog.Tag).Text; local = new LocalSource(root); quotaSource.Dispose(); quotaSource = new QuotaSource(root); quotas = new QuotaSnapshot(); SaveSettings(); stop.Cancel(); latest = new Snapshot(); chatCatalog = new Snapshot { Error = "CHATGPT_LOADING" }; chatRelay = null; lastChatPoll = -100; Render();
    }
  }

  void OpenClick(object sender, RoutedEventArgs e) {
    // Index 1 is the ChatGPT tab, so its selection comes from chatTable; otherwise it comes from
    // table.
    DisplayRow row = (conversationTabs.SelectedIndex == 1 ? chatTable : table).SelectedItem as DisplayRow;
    // UseShellExecute hands the URL to the default handler. Launch failures are swallowed, and
    // fixtures never launch anything.
    if (row != null && !fixture) { try { Process.Start(new ProcessStartInfo(row.Url) { UseShellExecute = true }); } catch { } }
  }

  void OpenControlDoubleClick(object sender, MouseButtonEventArgs e) {
    // Raising Click only while the button is enabled keeps the double click on the same path and
    // rules as OpenClick.
    if (open.IsEnabled) open.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
  }

  void HandlePreviewMouseDown(object sender, MouseButtonEventArgs e) {
    // Any mouse press seen in the preview phase opens the selected row if the open button is
    // enabled.
    if (open.IsEnabled) open.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
  }

  /// <summary>
  /// Fixture windows skip close handling unless auditLifecycle is set.
  /// </summary>
  void OnClosing(object sender, System.ComponentModel.CancelEventArgs e) { if (!fixture || auditLifecycle) HandleClose(e); }

  void OnClosed(object sender, EventArgs e) {
    // Combines the bundled asset with the bytes of shellRedIcon into bed-status.ico beside it,
    // then points shortcuts and the icon resource at the result. Errors are ignored so that
    // closing continues.
    if (!fixture && shellRedIcon != null) { try { ShellIdentity.IconWriteResult status = ShellIdentity.WriteActivityIcon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "minecraft-bed.ico"), Path.Combine(Path.GetDirectoryName(shellRedIcon), "bed-status.ico"), File.ReadAllBytes(shellRedIcon)); ShellIdentity.UpdateActivityShortcuts(status.Path); ShellIdentity.RefreshIconResource(status.Path); } catch { } }
    // closed is set first so the deferred callback in WindowHook skips EnsureOnScreen once the
    // window has closed.
    closed = true; DisposeTray(); stop.Cancel(); timer.Stop(); quotaTimer.Stop(); updateTimer.Stop(); quotaSource.Dispose();
    if (quotaWindow != null) quotaWindow.Close();
  }

  void FullscreenClick(object sender, RoutedEventArgs e) { ToggleFullscreen(); }

  void TraySettingsClick(object sender, RoutedEventArgs e) { OpenTraySettings(); }

  void WindowStateChanged(object sender, EventArgs e) {
    // Minimizing hides the window only when minimizeToTray is on; any other state is remembered in
    // restoreState.
    if (WindowState == WindowState.Minimized) { if (minimizeToTray && (!fixture || auditLifecycle)) Hide(); }
    else restoreState = WindowState;
  }

  void CommandLayoutChanged(object sender, RoutedEventArgs e) { if (!fixture) EnsureOnScreen(); }

  void FocusLayoutChanged(object sender, SizeChangedEventArgs e) { QueueResponsiveLayout(); }
  void PageResized(object sender, SizeChangedEventArgs e) { QueueResponsiveLayout(); }
  void CommandRowLoaded(object sender, RoutedEventArgs e) { QueueResponsiveLayout(); }
  void QuotaCardsResized(object sender, SizeChangedEventArgs e) { QueueResponsiveLayout(); }
  void ConversationTabChanged(object sender, WpfControls.SelectionChangedEventArgs e) { QueueResponsiveLayout(); }
  void CardResized(object sender, SizeChangedEventArgs e) { QueueResponsiveLayout(); }

  async void WindowLoaded(object sender, RoutedEventArgs e) {
    // Stops here if the startup window setup reports failure.
    if (!InitializeStartupWindow()) return;
    // The quota refresh starts without being awaited, so it overlaps sampling and the update
    // check; it is awaited last so its exceptions still surface here.
    Task quotaPoll = RefreshQuotas();
    await SampleAsync();
    await UpdateNow(false, startHidden);
    await quotaPoll;
  }

  async void TimerTick(object sender, EventArgs e) { await SampleAsync(); }

  async void QuotaTimerTick(object sender, EventArgs e) { await RefreshQuotas(); }

  async void UpdateTimerTick(object sender, EventArgs e) { await UpdateNow(false, true); }

  /// <summary>
  /// Returns zero for every message, and only the restore message is marked handled.
  /// </summary>
  IntPtr WindowHook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled) {
    if (message == InstanceWindow.RestoreMessage) {
      handled = true;
      // BeginInvoke defers the restore until after the hook has returned.
      Dispatcher.BeginInvoke(new Action(RestoreFromTray));
    } else if (message == 0x7E || message == 0x1A || message == 0x2E0) {
      // display, setting or DPI change
      Dispatcher.BeginInvoke(new Action(() => { if (!closed && IsVisible && WindowState != WindowState.Minimized) EnsureOnScreen(); }));
    }
    return IntPtr.Zero;
  }

  /// <summary>
  /// Runs the update check through Updater.Check and returns its result unchanged.
  /// </summary>
  static Release CheckReleaseCore() { return Updater.Check(); }
}
}
