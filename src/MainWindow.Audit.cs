/*
 * Runs UI, icon, startup and lifecycle audits against live WPF windows and reports each result by
 * calling the supplied check delegate with a pass flag and a message. The audits build real
 * windows, set the `latest` snapshot, call Render and UpdateLayout, and then read what came out:
 * visual-tree scrollbars, native icon handles, tray icon references, registry values and button
 * text. VerifyUi works on the current instance and changes its state along the way: language,
 * shutdown schedule, `samples` and window size. Its later checks depend on the earlier steps, so
 * the order of its steps matters. The other audits build their own windows and close them with
 * QuitFromTray.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace WorkMonitor {
    public sealed partial class MainWindow : System.Windows.Window {
        /// <summary>
        /// Checks that the vertical scrollbar thumb and its grip stay inside the bar for every
        /// pairing of three window sizes with 20, 100 and 1000 idle rows. That is 9 layouts, each
        /// measured at the top, middle and bottom offsets, so 27 thumb checks in all. It uses a
        /// separate window, so this instance is not affected.
        /// </summary>
        public void VerifyCompactScrollbars(Action<bool, string> check) {
            var window = new MainWindow(true, false, false);
            window.Show();
            System.Windows.Size[] sizes = { new System.Windows.Size(920, 680), new System.Windows.Size(1100, 860), new System.Windows.Size(1280, 720) };
            foreach (System.Windows.Size size in sizes) {
                foreach (int rows in new[] { 20, 100, 1000 }) {
                    window.Width = size.Width;
                    window.Height = size.Height;
                    // A fresh complete snapshot of N idle rows titled "Conversation 0" to
                    // "Conversation N-1" replaces the data before each layout. Render and
                    // UpdateLayout must both run before the visual tree is searched, or the
                    // scrollbar metrics would still belong to the previous row count.
                    window.latest = new Snapshot {
                        Complete = true,
                        Rows = Enumerable.Range(0, rows).Select(i => new Conversation {
                            Title = "Conversation " + i, State = Activity.Idle
                        }).ToList()
                    };
                    window.Render();
                    window.UpdateLayout();
                    ScrollViewer scroller = VisualChildren(window.table).OfType<ScrollViewer>().First();
                    // Only a vertical bar with Maximum > 0 counts, which skips the horizontal bar
                    // and any vertical bar that has nothing to scroll. First throws if no such bar
                    // is found.
                    System.Windows.Controls.Primitives.ScrollBar bar = VisualChildren(window.table)
                        .OfType<System.Windows.Controls.Primitives.ScrollBar>()
                        .First(b => b.Orientation == System.Windows.Controls.Orientation.Vertical &&
                                    b.Maximum > 0);
                    // PART_Track is the template part that holds the Thumb. Its Thumb is read
                    // again after each scroll, because the thumb's size and position change with
                    // the offset.
                    var track = (System.Windows.Controls.Primitives.Track)bar.Template.FindName("PART_Track", bar);
                    // The three offsets are 0, half of ScrollableHeight and all of it. For
                    // example, a ScrollableHeight of 900 gives 0, 450 and 900.
                    foreach (double offset in new[] { 0, scroller.ScrollableHeight / 2,
                        scroller.ScrollableHeight }) {
                        scroller.ScrollToVerticalOffset(offset);
                        window.UpdateLayout();
                        System.Windows.Controls.Primitives.Thumb thumb = track.Thumb;
                        // The thumb's own rectangle is mapped into the bar's coordinate space.
                        // This lets its edges be compared directly with the bar's ActualWidth and
                        // ActualHeight, with a half-pixel tolerance for sub-pixel layout rounding.
                        System.Windows.Rect bounds = thumb.TransformToAncestor(bar)
                            .TransformBounds(new System.Windows.Rect(thumb.RenderSize));
                        check(bounds.Top >= -0.5 && bounds.Bottom <= bar.ActualHeight + 0.5 &&
                              bounds.Left >= -0.5 && bounds.Right <= bar.ActualWidth + 0.5,
                              "compact scrollbar cursor stays inside its track " + size + " / " +
                              rows + " rows / " + offset + " bounds=" + bounds +
                              " bar=" + bar.RenderSize + " table=" + window.table.RenderSize);
                        // "grip" is a named Border inside the thumb template. Its height must be
                        // positive and at most the thumb's height plus half a pixel, so the drawn
                        // grip is neither collapsed nor clipped.
                        var grip = (System.Windows.Controls.Border)thumb.Template.FindName("grip", thumb);
                        check(grip.ActualHeight > 0 && grip.ActualHeight <= thumb.ActualHeight + 0.5,
                            "compact scrollbar gold grip is fully drawn within thumb");
                    }
                    // The last offset tried was ScrollableHeight, so a positive VerticalOffset
                    // shows that the list actually scrolled away from the top.
                    check(scroller.VerticalOffset > 0, "compact scrollbar reaches final rows");
                }
            }
            window.QuitFromTray();
        }

        /// <summary>
        /// Writes the red and green bed images to .ico files in the scratch folder, decodes them
        /// again, and checks every frame for transparent corners and for the expected dominant
        /// colour. The file for each state is checked separately, so a failure message names the
        /// colour.
        /// </summary>
        public void VerifyTransparentBedFiles(Action<bool, string> check, string scratch) {
            foreach (bool active in new[] { false, true }) {
                string path = System.IO.Path.Combine(
                    scratch, active ? "bed-green.ico" : "bed-red.ico");
                WriteBedIcon((BitmapSource)(active ? greenBed : redBed), path);
                // OnLoad caching makes the decoder read the whole file at once instead of keeping
                // it open. PreservePixelFormat keeps each frame's stored format until it is
                // converted below.
                var decoder = new IconBitmapDecoder(new Uri(path, UriKind.Absolute), BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad);
                check(decoder.Frames.Count == 7,
                    "persisted bed icon contains seven sizes for Windows scaling");
                foreach (var frame in decoder.Frames) {
                    // Every frame is converted to Bgra32 so that each pixel is exactly 4 bytes in
                    // blue, green, red, alpha order. The index arithmetic below relies on that
                    // layout, and stride is then width × 4.
                    var converted = new FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                    int stride = converted.PixelWidth * 4;
                    byte[] pixels = new byte[stride * converted.PixelHeight];
                    converted.CopyPixels(pixels, stride, 0);
                    // With 4 bytes per pixel, index 3 is the alpha of the top-left pixel. stride -
                    // 1 is the alpha of the last pixel in the first row (top-right), and Length -
                    // 1 is the alpha of the bottom-right pixel. All three must be 0.
                    check(pixels[3] == 0 && pixels[stride - 1] == 0 && pixels[pixels.Length - 1] == 0,
                        "persisted " + (active ? "green" : "red") + " bed retains transparent corners at " + frame.PixelWidth + " px");
                    int colored = 0;
                    // A pixel counts as coloured when its alpha is above 128 and the expected
                    // channel beats both other channels by 30 %. For green, a pixel with B=40,
                    // G=200, R=50 passes, since 200 > 52 and 200 > 65. For red, R must exceed both
                    // G × 1.3 and B × 1.3.
                    for (int off = 0; off < pixels.Length; off += 4)
                        if (pixels[off + 3] > 128 && (active
                                ? pixels[off + 1] > pixels[off + 2] * 1.3 && pixels[off + 1] > pixels[off] * 1.3
                                : pixels[off + 2] > pixels[off + 1] * 1.3 && pixels[off + 2] > pixels[off] * 1.3))
                            colored++;
                    check(colored > 0, "persisted bed retains correct activity color at " + frame.PixelWidth + " px");
                }
            }
        }

        /// <summary>
        /// Covers three areas in turn: startup registration against a throwaway registry key,
        /// hiding and restoring a window started in hidden mode across 20 tray cycles, and polling,
        /// minimize modes, translation and final disposal on that same hidden window.
        /// </summary>
        public void VerifyLifecycleAudit(Action<bool, string> check) {
            // A new GUID in "N" format gives a per-run subkey under the current user hive. This
            // keeps StartupEnabled and WriteStartup away from the real startup key while they are
            // exercised.
            string audit = "Software\\Bramevex\\WorkMonitorAudit\\" + Guid.NewGuid().ToString("N");
            using (var original = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StartupKey)) {
                // The real startup value is captured first, or null if the key is missing. The
                // check after the finally block compares against it with object.Equals, which also
                // treats two nulls as equal.
                object before = original == null ? null : original.GetValue(StartupName);
                try {
                    check(!StartupEnabled(audit, StartupName), "startup audit starts with disabled isolated preference");
                    WriteStartup(true, audit, StartupName);
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(audit, true)) {
                        check(Convert.ToString(key.GetValue(StartupName)) == StartupCommand(),
                            "startup preference persists exact quoted hidden-mode command");
                        // An unrelated value is planted beside the startup entry. Disabling
                        // startup must then delete only StartupName and leave this value alone.
                        key.SetValue("unrelated", "preserve");
                    }
                    check(StartupEnabled(audit, StartupName), "startup registration readback is enabled");
                    WriteStartup(false, audit, StartupName);
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(audit)) {
                        check(key.GetValue(StartupName) == null && Convert.ToString(key.GetValue("unrelated")) == "preserve",
                            "disabling startup preserves unrelated registry entries");
                    }
                    // The second disable runs when the value is already absent. It must complete
                    // and still read back as disabled.
                    WriteStartup(false, audit, StartupName);
                    check(!StartupEnabled(audit, StartupName), "disabling startup twice is harmless");
                } finally {
                    // The isolated subkey tree is removed even when a check or call throws. The
                    // false argument makes this step quiet if the key was never created.
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(audit, false);
                }
                using (var actual = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StartupKey))
                    check(object.Equals(before, actual == null ? null : actual.GetValue(StartupName)),
                        "audit leaves actual Windows startup preference untouched");
            }

            var hidden = new MainWindow(true, false, true) { auditLifecycle = true };
            hidden.Show();
            // On the first call, InitializeStartupWindow must return true, hide the window and
            // leave the shutdown schedule unarmed. After RestoreFromTray, a second call must
            // return false and keep the window visible.
            check(hidden.InitializeStartupWindow() && !hidden.IsVisible && !hidden.stop.Armed,
                "startup hides window without arming shutdown");
            hidden.RestoreFromTray();
            check(hidden.IsVisible && hidden.WindowState == System.Windows.WindowState.Normal,
                "startup notification icon restores a normal window");
            check(!hidden.InitializeStartupWindow() && hidden.IsVisible,
                "startup initialization does not hide a restored window again");
            // With the tray disposed before the window is shown, startup initialization has no
            // notification icon to fall back to. The window must therefore stay fully opaque and
            // remain in the taskbar.
            var visibleWithoutTray = new MainWindow(true, false, true);
            visibleWithoutTray.DisposeTray();
            visibleWithoutTray.Show();
            visibleWithoutTray.InitializeStartupWindow();
            check(visibleWithoutTray.IsVisible && visibleWithoutTray.Opacity == 1 && visibleWithoutTray.ShowInTaskbar,
                "startup without notification icon stays visible instead of disappearing");
            visibleWithoutTray.QuitFromTray();

            // The native handle is taken once and reused in every cycle, so all the icon queries
            // below target the same hidden window.
            var handle = new System.Windows.Interop.WindowInteropHelper(hidden).Handle;
            uint firstGraphics = 0;
            for (int cycle = 0; cycle < 20; cycle++) {
                // The baseline is the sum of the GetGuiResources counts for flags 0 and 1 for this
                // process. It is sampled at cycle 2 rather than 0, so handles created on the first
                // active and idle renders are part of the baseline.
                if (cycle == 2) firstGraphics = GetGuiResources(System.Diagnostics.Process.GetCurrentProcess().Handle,
                    0u) + GetGuiResources(System.Diagnostics.Process.GetCurrentProcess().Handle,
                    1u);
                // Even cycles render an active row and odd cycles an idle row. Cycles divisible by
                // 3 start maximized and the others start normal, so cycle 0 is active and
                // maximized, cycle 1 idle and normal, and cycle 3 idle and maximized.
                bool active = cycle % 2 == 0;
                hidden.latest = new Snapshot {
                    Complete = true,
                    Rows = new List<Conversation> { new Conversation {
                        Title = "Audit", State = active ? Activity.Active : Activity.Idle
                    } }
                };
                hidden.Render();
                hidden.WindowState = cycle % 3 == 0 ? System.Windows.WindowState.Maximized
                    : System.Windows.WindowState.Normal;
                var previous = hidden.WindowState;
                hidden.WindowState = System.Windows.WindowState.Minimized;
                check(!hidden.IsVisible && !hidden.closed, "cycle " + cycle + ": minimizing keeps window alive and hidden");
                hidden.RestoreFromTray();
                check(hidden.IsVisible && hidden.WindowState == previous, "cycle " + cycle + ": restoration preserves prior window state");
                // The window is queried with message 127 and wParam 0 and 1. The returned handles
                // must equal the small and big native task icons for the current state, and the
                // tray must hold the matching icon object.
                check(SendMessage(handle, 127u, IntPtr.Zero, IntPtr.Zero) == (active ? hidden.taskGreenSmall : hidden.taskRedSmall).Handle &&
                      SendMessage(handle, 127u, new IntPtr(1), IntPtr.Zero) == (active ? hidden.taskGreenBig : hidden.taskRedBig).Handle &&
                      ReferenceEquals(hidden.tray.Icon, active ? hidden.trayGreen : hidden.trayRed),
                    "cycle " + cycle + ": window, taskbar and notification icons agree");
                // The close button is pressed while a 300-second shutdown is armed. The window
                // must only hide, keep `closed` false and keep the schedule armed. The schedule is
                // then cancelled so the next cycle starts unarmed.
                hidden.stop.ArmSeconds(300);
                hidden.Close();
                check(!hidden.closed && !hidden.IsVisible && hidden.stop.Armed, "cycle " + cycle + ": cross hides while preserving shutdown");
                hidden.stop.Cancel(); hidden.RestoreFromTray();
            }
            // Two collections with pending finalizers in between release icons that are only
            // reachable from finalizers, before the final handle count is taken. Up to 20 extra
            // handles over the baseline are allowed.
            GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
            uint lastGraphics = GetGuiResources(System.Diagnostics.Process.GetCurrentProcess().Handle, 0u) +
                                GetGuiResources(System.Diagnostics.Process.GetCurrentProcess().Handle, 1u);
            check(lastGraphics <= firstGraphics + 20, "repeated tray cycles do not grow Windows graphics handles unexpectedly (" +
                                                     firstGraphics + " → " + lastGraphics + ")");

            // A nested dispatcher frame runs for about 250 ms. The finish timer checks the
            // stopwatch every 25 ms and ends the frame, so the window's own timer, set to 10 ms,
            // can tick while the window is hidden.
            int pulses = 0;
            var frame = new System.Windows.Threading.DispatcherFrame();
            var finish = new System.Windows.Threading.DispatcherTimer {
                Interval = TimeSpan.FromMilliseconds(25) };
            var wait = System.Diagnostics.Stopwatch.StartNew();
            hidden.stop.ArmSeconds(300); hidden.Hide();
            hidden.timer.Interval = TimeSpan.FromMilliseconds(10);
            hidden.timer.Tick += delegate { pulses++; };
            hidden.timer.Start();
            finish.Tick += delegate { if (wait.ElapsedMilliseconds > 250) { finish.Stop();
                frame.Continue = false; } };
            finish.Start();
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            hidden.timer.Stop();
            // At least 3 ticks must have fired. The last cycle rendered an idle row, so a green
            // tray icon here shows that polling refreshed the data while hidden. An armed schedule
            // with no Deadline means it is still waiting for work to end.
            check(pulses >= 3 && !hidden.IsVisible && hidden.stop.Armed && !hidden.stop.Deadline.HasValue &&
                  ReferenceEquals(hidden.tray.Icon, hidden.trayGreen), "hidden window keeps polling, updates green icon and waits for active work");

            // With minimizeToTray off, minimizing must leave the window visible and in the
            // taskbar. Turning it back on must make the next minimize hide the window again.
            hidden.stop.Cancel(); hidden.minimizeToTray = false;
            hidden.RestoreFromTray(); hidden.WindowState = System.Windows.WindowState.Normal;
            hidden.WindowState = System.Windows.WindowState.Minimized;
            check(hidden.IsVisible && hidden.ShowInTaskbar && !hidden.closed, "disabled minimize-to-tray keeps application in Windows taskbar");
            hidden.RestoreFromTray();
            check(hidden.IsVisible && hidden.WindowState == System.Windows.WindowState.Normal,
                "taskbar minimize mode restores normally");
            hidden.minimizeToTray = true; hidden.WindowState = System.Windows.WindowState.Minimized;
            check(!hidden.IsVisible, "enabled minimize-to-tray hides window again");
            // An incomplete snapshot with an Unknown row must give the red tray icon and a French
            // tooltip containing "inconnu". The window is still in French at this point.
            hidden.latest = new Snapshot { Complete = false, Rows = new List<Conversation> {
                new Conversation { State = Activity.Unknown } } };
            hidden.Render();
            check(hidden.tray.Text.Contains("inconnu") && ReferenceEquals(hidden.tray.Icon, hidden.trayRed),
                "unknown state has red icon with explicit unknown tooltip");
            // Setting english and calling Translate and Render must update the tray menu items and
            // the startup checkbox together, as the next check reads all three.
            hidden.english = true; hidden.Translate(); hidden.Render();
            check(hidden.trayOpen.Text == "Open Work Monitor" && hidden.trayQuit.Text.Contains("cancels") &&
                  Convert.ToString(hidden.startupOption.Content) == "Launch at Windows startup",
                "notification menu and startup option translate together");
            hidden.stop.ArmSeconds(300);
            // QuitFromTray with a shutdown armed must cancel the shutdown, mark the window closed
            // and set the tray and both big task icons to null.
            hidden.QuitFromTray();
            check(hidden.closed && !hidden.stop.Armed && hidden.tray == null &&
                  hidden.taskRedBig == null && hidden.taskGreenBig == null,
                "quit cancels shutdown and disposes all notification and native icons");
        }

        /// <summary>
        /// Runs on this instance and expects it to start in French with active sample rows. Later
        /// steps change the language, the shutdown schedule, `shutdownAction`, the window size and
        /// `samples`, so each check depends on the state left by the steps before it.
        /// </summary>
        public void VerifyUi(Action<bool, string> check) {
            check(traySettingsButton != null && Convert.ToString(traySettingsButton.Content) == "Icône près de l’heure" &&
                  TrayInstructions().Contains("Afficher l’icône et les notifications") && TrayInstructions().Contains("Windows 11"),
                "French tray settings button explains both Windows versions");
            check(((System.Windows.FrameworkElement)Content).FindName("scope") == null, "no scope selector remains");
            check(((System.Windows.FrameworkElement)Content).FindName("pair") == null, "web connector button removed");
            check(((System.Windows.FrameworkElement)Content).FindName("connect") == null, "web sign-in button removed");
            check(Convert.ToString(update.Content) == "Mettre à jour",
                "manual update button displayed in French");
            check(quotaCards.Children.Count == 3 && quotaTitle.Text.Contains("ChatGPT Plus"),
                "Quota dashboard displays quota and token cards");
            // QuotaColor is sampled at 8, 20 and 65 and must return three distinct colours, one
            // for each band of remaining capacity.
            check(QuotaColor(8) == "#ff8585" && QuotaColor(20) == "#e3b568" && QuotaColor(65) == "#69e6ae",
                "Quota dashboard thresholds distinguish remaining capacity");
            check(Convert.ToString(quotaButton.Content) == "Quotas et tokens" && quotaSummary.Text.Contains("65 % restant"),
                "French quota controls display remaining percentage");
            check(!(startupOption.IsChecked ?? true) && startupOption.IsChecked.HasValue && Convert.ToString(startupOption.Content) == "Lancer au démarrage de Windows",
                "startup option is opt-in and translated");
            // The startup command must start with a quote and end with a closing quote followed by
            // " --tray". This keeps an executable path that contains spaces as a single argument.
            check(StartupCommand().StartsWith("\"") && StartupCommand().EndsWith("\" --tray"),
                "startup command quotes executable path and requests notification mode");
            check(Icon != null, "Minecraft bed icon loads");
            MainWindow visual = new MainWindow(true, false, false);
            // SyncTaskbarIcon is called after Show, and again after Hide and Show. A re-shown
            // window must get the green big icon back.
            visual.Show(); visual.SyncTaskbarIcon();
            var visualHandle = new System.Windows.Interop.WindowInteropHelper(visual).Handle;
            check(SendMessage(visualHandle, 127u, IntPtr.Zero, IntPtr.Zero) == visual.taskGreenSmall.Handle &&
                  SendMessage(visualHandle, 127u, new IntPtr(1), IntPtr.Zero) == visual.taskGreenBig.Handle,
                "native Windows taskbar icons are green during activity");
            visual.Hide(); visual.Show(); visual.SyncTaskbarIcon();
            check(SendMessage(visualHandle, 127u, new IntPtr(1), IntPtr.Zero) == visual.taskGreenBig.Handle,
                "restore from notification area reapplies green taskbar icon");
            visual.QuitFromTray();
            check(((BitmapSource)redBed).PixelWidth == 256 && ((BitmapSource)greenBed).PixelWidth == 256,
                "both taskbar icons use full resolution");
            check(ReferenceEquals(Icon, greenBed), "active Work selects green bed icon");
            // HandleClose gets a CancelEventArgs directly. Without allowExit it must set Cancel
            // and keep the shutdown and tray. With allowExit it must leave Cancel false. allowExit
            // is reset at once so later steps still hide on close.
            stop.ArmSeconds(300);
            var closing = new System.ComponentModel.CancelEventArgs(); HandleClose(closing);
            check(closing.Cancel && stop.Armed && !closed && tray != null,
                "close button hides window and preserves scheduled shutdown");
            allowExit = true; closing = new System.ComponentModel.CancelEventArgs(); HandleClose(closing);
            check(!closing.Cancel, "explicit quit permits actual closing"); allowExit = false;
            stop.Cancel();
            check(tray != null && ReferenceEquals(tray.Icon, trayGreen) && tray.Text.Contains("Work actifs"),
                "notification icon is green during work");
            // The active rows are kept aside, replaced by an empty list and restored afterwards.
            // The search check that follows then shows that the icon follows the monitored rows,
            // not the filtered display.
            var activeRows = latest.Rows; latest.Rows = new List<Conversation>(); RenderRows();
            check(ReferenceEquals(Icon, redBed), "no active Work selects red bed icon");
            check(ReferenceEquals(tray.Icon, trayRed), "notification icon is red without active work");
            latest.Rows = activeRows; RenderRows();
            search.Text = "no-match-icon";
            check(ReferenceEquals(Icon, greenBed), "search filter does not hide active icon");
            search.Text = "";
            check(((System.Windows.FrameworkElement)Content).FindName("demoButton") == null, "no demonstration button exists");
            check(((System.Windows.FrameworkElement)Content).FindName("popupTest") == null, "no popup test button exists");
            // Three displayed rows are expected from the current data, with an active "En cours"
            // row first.
            check(table.Items.Count == 3 && ((DisplayRow)table.Items[0]).Status == "En cours",
                "active rows sorted first");
            // The update button is driven through the states current, available, failed, checking
            // and current. Only "available" may give a gold background with semibold text, and the
            // last "current" must clear any highlight left before it.
            SetUpdateStatus("current", "0.4.28");
            check(update.Background == System.Windows.Media.Brushes.Transparent && ((System.Windows.Media.SolidColorBrush)update.Foreground).Color == System.Windows.Media.Color.FromRgb(182, 196, 206),
                "up-to-date button is muted without highlighting");
            SetUpdateStatus("available", "0.4.28");
            check(((System.Windows.Media.SolidColorBrush)update.Background).Color == System.Windows.Media.Color.FromRgb(216, 187, 136) && update.FontWeight == System.Windows.FontWeights.SemiBold,
                "new release highlights update button in gold");
            SetUpdateStatus("failed", "");
            check(update.Background == System.Windows.Media.Brushes.Transparent,
                "failed update check does not highlight button");
            if (updateMessage != "available") SetUpdateStatus("checking", "");
            check(update.Background == System.Windows.Media.Brushes.Transparent, "checking does not highlight button");
            SetUpdateStatus("current", "0.4.28");
            check(update.Background == System.Windows.Media.Brushes.Transparent,
                "current release clears prior highlight");

            int deliveries = 0;
            // The real shutdown is replaced by a counter, so the schedule checks below count
            // dispatches instead of shutting the machine down.
            shutdownAction = delegate { deliveries++; };
            hours.Text = ""; minutes.Text = ""; seconds.Text = "1";
            // Arming is triggered by raising Click on the button, so the same handler runs as for
            // a user click, with only seconds set to 1.
            arm.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            check(stop.Armed && !hours.IsEnabled && !seconds.IsEnabled, "arming locks all delay fields");
            check(estimated.Text.Contains("Arrêt prévu") && estimated.Text.Contains("provisoire"), "provisional shutdown time displayed");
            // Selecting index 1 switches the interface to English while a shutdown is armed. The
            // following checks need the countdown and update status to survive the switch.
            language.SelectedIndex = 1;
            check(Convert.ToString(update.Content) == "Update software", "manual update button translated into English");
            check(Convert.ToString(traySettingsButton.Content) == "Tray icon settings" && TrayInstructions().Contains("turn on Work Monitor"),
                "English tray settings button and instructions translated");
            check(Convert.ToString(quotaButton.Content) == "Quotas and tokens" && quotaSummary.Text.Contains("today (UTC)"),
                "English quota controls preserve official token scope");
            check(updateStatus.Text == "Up to date: 0.4.28", "update status follows language switch");
            check(stop.Armed && Convert.ToString(cancel.Content) == "Cancel shutdown", "translation preserves pending shutdown");
            cancel.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            check(!stop.Armed && hours.IsEnabled && estimated.Text == "Shutdown time: —", "cancel clears countdown and unlocks fields");

            hours.Text = "1000"; minutes.Text = "0"; seconds.Text = "0";
            arm.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            // 1000 hours is 1000 × 3600 = 3,600,000, which is the value Duration must hold after
            // arming.
            check(stop.Armed && stop.Duration == 3600000, "UI schedules 1000 hours");
            cancel.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            // 1,000,000,000 hours is 3.6 × 10^12 seconds, beyond the 32-bit int range. The
            // schedule must still arm, and the estimate must say "too distant" instead of failing.
            hours.Text = "1000000000";
            arm.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            Render();
            check(stop.Armed && estimated.Text.Contains("too distant"), "distant estimate handled without overflow");
            cancel.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            // 60 minutes must be rejected, so the arm button has to stay disabled. Minutes is
            // reset to 0 afterwards.
            hours.Text = ""; seconds.Text = "1"; minutes.Text = "60";
            check(!arm.IsEnabled, "invalid minutes prevent arming");
            minutes.Text = "0";

            // A title that matches nothing must empty the table while the monitored rows stay at
            // 3.
            search.Text = "no-such-title-123456";
            check(table.Items.Count == 0 && latest.Rows.Count == 3, "display filter preserves monitored inventory");
            search.Text = "";
            // The inactive snapshot has one idle row for each sample, with the same count but no
            // activity.
            var inactive = new Snapshot { Complete = true, Rows = samples.Select(x => new Conversation { State = Activity.Idle }).ToList() };
            // A short schedule is armed and idle snapshots are fed with the second argument at 0,
            // 3 and 4. By the third call the action must have run exactly once, and a later call
            // at 5 must not run it again.
            stop.Arm(1.0 / 60); ProcessSnapshot(inactive, 0); ProcessSnapshot(inactive, 3); ProcessSnapshot(inactive, 4);
            check(deliveries == 1, "deadline dispatches exactly one shutdown action");
            ProcessSnapshot(inactive, 5);
            check(deliveries == 1, "shutdown action never repeats");
            stop.Cancel();

            // The same sequence is used, but the call at 4 carries an active row. The deadline
            // must be cleared with no dispatch, and idle calls at 5 and 8 followed by a cancel
            // must not dispatch either.
            stop.Arm(1.0 / 60); ProcessSnapshot(inactive, 0); ProcessSnapshot(inactive, 3);
            ProcessSnapshot(new Snapshot { Complete = true, Rows = new List<Conversation> {
                new Conversation { State = Activity.Active } } }, 4);
            check(deliveries == 1 && !stop.Deadline.HasValue, "activity at deadline prevents shutdown dispatch");
            ProcessSnapshot(inactive, 5); ProcessSnapshot(inactive, 8);
            cancel.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            ProcessSnapshot(inactive, 9);
            check(deliveries == 1, "cancel at final second prevents shutdown dispatch");

            // The window is shrunk to its minimum size and its content is measured and arranged by
            // hand. The table must still be more than 80 pixels tall.
            this.Width = this.MinWidth; this.Height = this.MinHeight;
            var minimumContent = (System.Windows.FrameworkElement)Content;
            minimumContent.Measure(new System.Windows.Size(Width, Height));
            minimumContent.Arrange(new System.Windows.Rect(0, 0, Width, Height));
            minimumContent.UpdateLayout();
            check(table.ActualHeight > 80, "minimum window size keeps conversation list visible (" + table.ActualHeight + ")");

            // The action now throws. After the deadline passes, the schedule must be disarmed and
            // the exception message must appear in the state text.
            shutdownAction = delegate { throw new System.IO.IOException("fixture failure"); };
            stop.Arm(1.0 / 60); ProcessSnapshot(inactive, 0); ProcessSnapshot(inactive, 3); ProcessSnapshot(inactive, 4);
            check(!stop.Armed && state.Text.Contains("fixture failure"), "shutdown errors visible and schedule cancelled");
            stop.Cancel();

            this.Width = 1100; this.Height = 790;
            // Forty idle rows are appended to `samples` itself, so the table overflows at 1100 ×
            // 790 and has a real vertical scrollbar for the checks below.
            for (int i = 0; i < 40; i++)
                samples.Add(new Conversation { Id = "scroll-test-" + i, Title = "Scroll row " + i, State = Activity.Idle, Source = "local" });
            latest = new Snapshot { Complete = true, Rows = samples.ToList() };
            Render();
            minimumContent.Measure(new System.Windows.Size(Width, Height));
            minimumContent.Arrange(new System.Windows.Rect(0, 0, Width, Height));
            minimumContent.UpdateLayout();
            var scroller = VisualChildren(table).OfType<ScrollViewer>().First();
            System.Windows.Controls.Primitives.ScrollBar scrollBar = VisualChildren(table)
                .OfType<System.Windows.Controls.Primitives.ScrollBar>()
                .First(bar => bar.Orientation == System.Windows.Controls.Orientation.Vertical && bar.Maximum > 0);
            var track = (System.Windows.Controls.Primitives.Track)scrollBar.Template.FindName("PART_Track", scrollBar);
            check(track != null && ((System.Windows.Media.SolidColorBrush)track.Thumb.Background).Color == System.Windows.Media.Color.FromRgb(216, 187, 136),
                "visible scrollbar has gold thumb");
            // A programmatic scroll of 5 must move the viewer, and the track and scrollbar Value
            // must agree within 0.001.
            scroller.ScrollToVerticalOffset(5);
            minimumContent.UpdateLayout();
            double scrollerMove = scroller.VerticalOffset;
            check(scrollerMove > 0 && Math.Abs(track.Value - scrollBar.Value) < 0.001, "scrollbar follows programmatic and wheel-style scrolling");

            // A start, delta and complete sequence with a vertical change of 40 is raised on the
            // thumb, as a mouse drag would produce. The offset must end past its earlier position.
            track.Thumb.RaiseEvent(new System.Windows.Controls.Primitives.DragStartedEventArgs(0, 0));
            track.Thumb.RaiseEvent(new System.Windows.Controls.Primitives.DragDeltaEventArgs(0, 40));
            track.Thumb.RaiseEvent(new System.Windows.Controls.Primitives.DragCompletedEventArgs(0, 40, false));
            minimumContent.UpdateLayout();
            check(scroller.VerticalOffset > scrollerMove, "dragging gold thumb scrolls conversations");
            scrollerMove = scroller.VerticalOffset;

            // Running PageDownCommand on the bar, as a click on the empty track does, must move
            // the offset further down.
            System.Windows.Controls.Primitives.ScrollBar.PageDownCommand.Execute(null, scrollBar);
            minimumContent.UpdateLayout();
            check(scroller.VerticalOffset > scrollerMove, "clicking scrollbar track scrolls one page");
        }

        /// <summary>
        /// Alternates five times between UpdateLayout, ApplyResponsiveLayout and a dispatcher frame
        /// that ends at ContextIdle priority. Work queued at higher priorities runs first, so
        /// layout changes made by the responsive pass can settle before the final UpdateLayout.
        /// </summary>
        static void SettleResponsive(MainWindow w) {
            for (int i = 0; i < 5; i++) {
                w.UpdateLayout();
                w.ApplyResponsiveLayout();
                var frame = new System.Windows.Threading.DispatcherFrame();
                w.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
                    new Action(() => frame.Continue = false));
                System.Windows.Threading.Dispatcher.PushFrame(frame);
            }
            w.UpdateLayout();
        }

        /// <summary>
        /// Maps the element's own render rectangle into the coordinate space of `parent`, giving
        /// its position and size as seen there. `parent` must be a visual ancestor of the element.
        /// </summary>
        static System.Windows.Rect BoundsIn(System.Windows.FrameworkElement element, System.Windows.Media.Visual parent) {
            return element.TransformToAncestor(parent).TransformBounds(
                new System.Windows.Rect(element.RenderSize));
        }
    }
}
