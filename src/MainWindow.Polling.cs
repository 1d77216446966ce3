/*
 * Runs the window's background work: refreshing quota figures, checking for and installing
 * updates, sampling local activity and polling the chat catalog. Each async method has its own
 * busy flag against re-entry, runs the blocking read in Task.Run, then, back on the UI thread,
 * drops the result if the window closed or the source it captured has been replaced. While an
 * update is being installed or its prompt is open, sampling is skipped. VisualChildren walks the
 * WPF visual tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Json = System.Web.Script.Serialization.JavaScriptSerializer;

namespace WorkMonitor
{
    public sealed partial class MainWindow : Window
    {
        private bool closed;
        private bool quotaBusy;
        /// <summary>
        /// The source is captured before awaiting so that a snapshot from a source the user
        /// switched away from is discarded. A failed read keeps earlier figures (ReadAt set), only
        /// marking them stale with the new error; without earlier figures the error snapshot
        /// replaces them.
        /// </summary>
        private async Task RefreshQuotas()
        {
            if (closed || quotaBusy || fixture) return;
            quotaBusy = true;
            quotaRefresh.IsEnabled = false;
            QuotaSource chosen = quotaSource;
            QuotaSnapshot snapshot;
            try
            {
                snapshot = await Task.Run(() => chosen.Read());
                if (closed || chosen != quotaSource) return;
                if (snapshot.Error.Length > 0 && quotas.ReadAt != null)
                {
                    quotas.Stale = true;
                    quotas.Error = snapshot.Error;
                }
                else quotas = snapshot;
                RenderQuotas();
            }
            finally
            {
                quotaBusy = false;
                if (!closed) quotaRefresh.IsEnabled = true;
            }
        }

        private bool checkingUpdate;
        private bool updating;
        /// <summary>
        /// manual shows a box both for "already current" and for failures; silent stops after
        /// marking the status "available", without prompting. A release whose parsed version is
        /// equal or lower counts as current.
        /// </summary>
        private async Task UpdateNow(bool manual, bool silent)
        {
            if (checkingUpdate || updating || closed || fixture) return;
            checkingUpdate = true;
            update.IsEnabled = false;
            if (updateMessage != "available") SetUpdateStatus("checking", "");
            try
            {
                var release = await Task.Run(() => Updater.Check());
                if (closed) return;
                if (Updater.ParseVersion(release.version) <= Updater.ParseVersion(Updater.Current))
                {
                    SetUpdateStatus("current", Updater.Current);
                    if (manual) MessageBox.Show(this, T("Vous avez la dernière version : ", "You have the latest version: ") + Updater.Current, "Work Monitor", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                SetUpdateStatus("available", release.version);
                if (silent) return;
                // updatePrompt makes SampleAsync skip samples while the modal box is open; the
                // finally clears it even if Show throws.
                updatePrompt = true;
                MessageBoxResult answer;
                try
                {
                    answer = MessageBox.Show(this, T("La version ", "Version ") + release.version + T(" est disponible. Installer la mise à jour ?\n\nLe logiciel redémarrera. Tout arrêt du PC programmé sera annulé.", " is available. Install the update?\n\nThe app will restart. Any scheduled PC shutdown will be cancelled."), "Work Monitor", MessageBoxButton.YesNo, MessageBoxImage.Question);
                }
                finally { updatePrompt = false; }
                if (answer != MessageBoxResult.Yes) return;
                // updating is set before the scheduled stop is cancelled, so sampling and chat
                // polling stop returning results during the install.
                updating = true;
                stop.Cancel();
                Render();
                SetUpdateStatus("downloading", release.version);
                string prepared = await Task.Run(() => Updater.Prepare(release, english));
                // If the window closed during the download, the prepared folder is deleted and any
                // error from that is ignored.
                if (closed) { try { Directory.Delete(System.IO.Path.GetDirectoryName(prepared), true); } catch {} return; }
                // The runner is taken from the prepared file's folder and receives the quoted
                // prepared path after --apply-update.
                var psi = new ProcessStartInfo(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(prepared), "UpdateRunner.exe"), "--apply-update \"" + prepared + "\"");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WorkingDirectory = System.IO.Path.GetDirectoryName(prepared);
                Process.Start(psi);
                allowExit = true;
                Close();
            }
            catch (Exception ex)
            {
                if (updateMessage != "available") SetUpdateStatus("failed", "");
                // A failed background check only changes the status; a box appears for manual
                // checks or once installing has begun.
                if (manual || updating) MessageBox.Show(this, T("La mise à jour n’a pas pu être effectuée. Le logiciel actuel reste utilisable.\n\n", "The update could not be completed. The current application remains usable.\n\n") + ex.Message, "Work Monitor", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Resetting updating here means a failed install leaves sampling working again.
                updating = false;
                checkingUpdate = false;
                if (!closed)
                {
                    update.IsEnabled = true;
                    Render();
                }
            }
        }

        private bool busy;
        private async Task SampleAsync()
        {
            if (busy || closed || updating || updatePrompt) return;
            try
            {
                busy = true;
                // Not awaited: the catalog poll runs alongside, limited by its own flag and
                // one-second throttle.
                if (!fixture) PollChatCatalog();
                LocalSource chosen = local;
                Snapshot next;
                if (fixture)
                {
                    next = new Snapshot { Rows = samples.ToList(), Complete = true };
                }
                else
                {
                    var started = clock.Elapsed.TotalSeconds;
                    next = await Task.Run(() => chosen.Read());
                    // When an armed stop's deadline has passed by the end of the read, the read is
                    // repeated and its timing restarts; for a deadline of 600 s and a read ending
                    // at 600.2 s, a second read is made.
                    if (stop.Armed && stop.Deadline != null && clock.Elapsed.TotalSeconds >= stop.Deadline.Value)
                    {
                        started = clock.Elapsed.TotalSeconds;
                        next = await Task.Run(() => chosen.Read());
                    }
                    // A read over 5 seconds is marked incomplete with SLOW_READ; started at 100.0
                    // and finished at 106.5 gives 6.5.
                    if (clock.Elapsed.TotalSeconds - started > 5) { next.Complete = false; next.Error = "SLOW_READ"; }
                }
                if (closed || updating || updatePrompt || !ReferenceEquals(chosen, local)) return;
                ProcessSnapshot(next, clock.Elapsed.TotalSeconds);
            }
            catch
            {
                // On failure the previous snapshot, marked incomplete, is still passed to
                // stop.Tick so the stop logic advances with the clock.
                latest.Complete = false;
                stop.Tick(clock.Elapsed.TotalSeconds, latest);
                errors = "LOCAL_UNAVAILABLE";
                Render();
            }
            finally { busy = false; }
        }

        private bool chatBusy;
        /// <summary>
        /// Starting at -999 lets the first poll pass the throttle: at clock 0, 0 - (-999) = 999,
        /// which is not below 1.
        /// </summary>
        private double lastChatPoll = -999;

        private async Task PollChatCatalog()
        {
            if (chatBusy || closed || updating || clock.Elapsed.TotalSeconds - lastChatPoll < 1.0) return;
            chatBusy = true;
            // Stamped before the read, so the one-second gap counts from the start of each poll.
            lastChatPoll = clock.Elapsed.TotalSeconds;
            string chosen = root;
            try
            {
                // The catalog and the relay are both read against the captured root.
                var relay = await Task.Run(() => ChatGptRelay.Read(chosen, ChatGptCatalog.Read(chosen), DateTime.UtcNow));
                if (!closed && chosen == root)
                {
                    chatRelay = relay;
                    chatCatalog = relay.Data;
                    RenderChatCatalog();
                }
            }
            catch
            {
                if (!closed && chosen == root)
                {
                    // A failure is shown only if root is unchanged, as an error snapshot with the
                    // relay cleared.
                    chatCatalog = new Snapshot { Error = "CHATGPT_CATALOG_UNAVAILABLE" };
                    chatRelay = null;
                    RenderChatCatalog();
                }
            }
            finally { chatBusy = false; }
        }

        /// <summary>
        /// Yields every descendant depth-first, each child before its own descendants, by lazy
        /// recursion.
        /// </summary>
        private static IEnumerable<DependencyObject> VisualChildren(DependencyObject parent)
        {
            for (int i=0;i<VisualTreeHelper.GetChildrenCount(parent);i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                yield return child;
                foreach (DependencyObject descendant in VisualChildren(child)) yield return descendant;
            }
        }
    }
}
