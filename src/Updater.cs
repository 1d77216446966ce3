/*
 * Downloads, verifies, stages and installs application updates, and also holds a self-test harness
 * and a window-placement helper. Check fetches and validates release metadata. Prepare downloads
 * the package, checks its length and SHA-256, extracts the allowed entries into a fresh temp
 * folder, copies the running executable there as UpdateRunner.exe, and writes job.json with the
 * target, stage, parent process and a hash inventory. RunJob only accepts a job.json beside its
 * own executable; it re-checks that inventory, waits for the parent process and a named mutex,
 * then calls Install, which backs up each file and rolls back in reverse on failure. UpdateTests
 * drives these steps with in-memory ZIPs in a scratch folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;

namespace WorkMonitor {
public enum Activity { Active, Unknown, Idle }

public static class Updater {
    /// <summary>
    /// Must pass ParseVersion; Prepare compares releases against it and Fetch sends it in the
    /// User-Agent.
    /// </summary>
    public const string Current = "0.4.28";
    public const string Origin = "https://ai.bramevex.com";
    /// <summary>
    /// Upper bound in bytes for both release.bytes and the package download, so ParseRelease
    /// rejects 33554433.
    /// </summary>
    const long Limit = 33554432L;
    /// <summary>
    /// The 65536-character cap matches the byte cap Check passes to Fetch for release.json; the
    /// same instance also serializes the update job.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 65536 };
    public static Version ParseVersion(string value) {
        if (value == null || !System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d{1,5}\.\d{1,5}\.\d{1,5}$")) throw new InvalidDataException("Invalid version.");
        return new Version(value);
    }
    /// <summary>
    /// The text "null" deserializes to null, and "{}" fails in ParseVersion because version stays
    /// null.
    /// </summary>
    public static Release ParseRelease(string text) {
        var release = Json.Deserialize<Release>(text);
        if (release == null) throw new InvalidDataException("Missing release.");
        ParseVersion(release.version);
        // The hash may be upper or lower case, and download must equal this exact relative path,
        // so the package URL is always Origin plus that path.
        if (release.bytes < 1 || release.bytes > Limit || release.sha256 == null || !System.Text.RegularExpressions.Regex.IsMatch(release.sha256, "^[a-fA-F0-9]{64}$") || release.download != "/workmonitor/download") throw new InvalidDataException("Invalid release metadata.");
        return release;
    }
    /// <summary>
    /// Follows at most five redirects by hand so that every hop is re-checked against the fixed
    /// scheme, host and port 443, and against embedded user info; any rule break throws
    /// InvalidDataException.
    /// </summary>
    static byte[] Fetch(string address, long max) {
        // OR-ing adds TLS 1.2 to the process-wide protocol set without removing protocols already
        // enabled.
        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        for (int redirect = 0; redirect < 5; redirect++) {
            var uri = new Uri(address);
            if (uri.Scheme != Uri.UriSchemeHttps || uri.Host != "ai.bramevex.com" || uri.Port != 443 || uri.UserInfo.Length > 0) throw new InvalidDataException("Untrusted update URL.");
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
            request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 15000;
            request.UserAgent = "WorkMonitor/" + Current; request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (var response = (System.Net.HttpWebResponse)request.GetResponse()) {
                int code = (int)response.StatusCode;
                // Location is resolved against the current URI so relative redirects work; the
                // next iteration validates the result, and a fifth redirect ends the loop with the
                // throw below.
                if (code == 301 || code == 302 || code == 303 || code == 307 || code == 308) { address = new Uri(uri, response.Headers["Location"]).AbsoluteUri; continue; }
                // ContentLength is -1 when the server sends none, so this only catches a declared
                // oversize; the read loop enforces max otherwise.
                if (code != 200 || response.ContentLength > max) throw new InvalidDataException("Invalid update response.");
                using (var output = new MemoryStream())
                using (var input = response.GetResponseStream()) {
                    var buffer = new byte[32768]; int n; var timer = Stopwatch.StartNew();
                    // Each chunk is checked before it is written, so the buffer never exceeds max;
                    // the 90-second limit on the total read is checked between reads.
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0) { if (output.Length + n > max || timer.Elapsed.TotalSeconds > 90) throw new InvalidDataException("Update download limit exceeded."); output.Write(buffer, 0, n); }
                    return output.ToArray();
                }
            }
        }
        throw new InvalidDataException("Too many update redirects.");
    }
    public static Release Check() { return ParseRelease(Encoding.UTF8.GetString(Fetch(Origin + "/workmonitor/release.json", 65536))); }
    /// <summary>
    /// Lower-case hex, two characters per byte, so byte 10 becomes "0a" and a digest is 64
    /// characters.
    /// </summary>
    public static string Hash(byte[] data) { using (var sha = System.Security.Cryptography.SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(x => x.ToString("x2"))); }
    /// <summary>
    /// Both the length and the digest must match; the comparison ignores case because ParseRelease
    /// accepts upper-case hex.
    /// </summary>
    public static void VerifyDownload(byte[] data, Release r) { if (data.LongLength != r.bytes || !string.Equals(Hash(data), r.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update integrity check failed."); }
    /// <summary>
    /// Exact, case-sensitive relative paths with forward slashes; the source pattern allows only
    /// one file name with no dots, so "source/a.cs" passes but "source/../x.cs", "source/sub/a.cs"
    /// and "WORKMONITOR.exe" fail.
    /// </summary>
    static bool Allowed(string relative) {
        return relative == "WorkMonitor.exe" || relative == "WorkMonitor.exe.config" || relative == "build.ps1" || relative == "assets/minecraft-bed.ico" ||
            System.Text.RegularExpressions.Regex.IsMatch(relative, @"^(LISEZ-MOI|AUDIT|VALIDATION)\.txt$|^(APERCU-FR|PREVIEW-EN|ICONE-LIT)\.png$|^source/[A-Za-z0-9_-]+\.cs$");
    }
    /// <summary>
    /// Every entry must sit under the "WorkMonitor-&lt;version&gt;/" folder; directory entries are
    /// skipped but must declare zero length.
    /// </summary>
    public static void Extract(byte[] data, string destination, string version) {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long expanded = 0;
        using (var archive = new System.IO.Compression.ZipArchive(new MemoryStream(data), System.IO.Compression.ZipArchiveMode.Read)) {
            if (archive.Entries.Count > 200) throw new InvalidDataException("Too many update files.");
            foreach (var entry in archive.Entries) {
                // Backslashes and colons are refused so no entry can use Windows separators,
                // drive-relative names or stream names; ".." segments fail later in Allowed.
                var full = entry.FullName; if (!full.StartsWith("WorkMonitor-" + version + "/", StringComparison.Ordinal) || full.Contains("\\") || full.Contains(":")) throw new InvalidDataException("Invalid update path.");
                var rel = full.Substring(("WorkMonitor-" + version + "/").Length); if (rel.Length == 0 || rel.EndsWith("/")) { if (entry.Length != 0) throw new InvalidDataException("Invalid directory."); continue; }
                // names.Add returns false for a case-insensitive duplicate that would overwrite an
                // earlier file. The upper 16 bits of ExternalAttributes carry the Unix mode, where
                // 0xA000 marks a symbolic link, and bit 1024 is the Windows reparse-point
                // attribute.
                if (!Allowed(rel) || !names.Add(rel) || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || (entry.ExternalAttributes & 1024) != 0) throw new InvalidDataException("Unexpected update file.");
                // The sum of declared sizes is capped at 67108864 bytes; the copy loop below holds
                // each entry to its declared size.
                expanded += entry.Length; if (expanded > 67108864L || entry.Length < 0) throw new InvalidDataException("Expanded update too large.");
                var output = Path.Combine(destination, rel.Replace('/', Path.DirectorySeparatorChar)); Directory.CreateDirectory(Path.GetDirectoryName(output));
                // More bytes than declared fails as soon as the limit is passed, fewer fails after
                // the stream ends.
                using (var input = entry.Open()) using (var file = File.Create(output)) { var buffer = new byte[32768]; long copied = 0; int n; while ((n = input.Read(buffer, 0, buffer.Length)) > 0) { copied += n; if (copied > entry.Length) throw new InvalidDataException("Invalid entry size."); file.Write(buffer, 0, n); } if (copied != entry.Length) throw new InvalidDataException("Truncated entry."); }
            }
        }
        // Checked after the loop, so a package lacking any of these three files fails even when
        // every entry present was valid.
        foreach (var required in new[] { "WorkMonitor.exe", "WorkMonitor.exe.config", "assets/minecraft-bed.ico" }) if (!names.Contains(required)) throw new InvalidDataException("Incomplete update package.");
        // Ties the package to the requested version: for "0.4.29" the executable's FileVersion
        // must parse to 0.4.29.0.
        if (new Version(FileVersionInfo.GetVersionInfo(Path.Combine(destination, "WorkMonitor.exe")).FileVersion) != new Version(version + ".0")) throw new InvalidDataException("Executable version mismatch.");
    }
    /// <summary>
    /// Returns the path of the written job.json; an equal or older release throws before anything
    /// is downloaded.
    /// </summary>
    public static string Prepare(Release release, bool english) {
        if (ParseVersion(release.version) <= ParseVersion(Current)) throw new InvalidDataException("No newer release.");
        // A GUID folder per attempt keeps leftovers from earlier attempts from colliding.
        var staging = Path.Combine(Path.GetTempPath(), "WorkMonitor-update-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
        try {
            // The stage folder must be named "package" because RunJob accepts no other stage path.
            var data = Fetch(Origin + release.download, Limit); VerifyDownload(data, release); var stage = Path.Combine(staging, "package"); Extract(data, stage, release.version);
            // The runner is a copy of the current executable and config placed in the staging
            // folder, so it runs from there rather than from the target folder it overwrites.
            var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WorkMonitor.exe"); File.Copy(source, Path.Combine(staging, "UpdateRunner.exe")); File.Copy(source + ".config", Path.Combine(staging, "UpdateRunner.exe.config"));
            using (var me = Process.GetCurrentProcess()) {
                // The parent id plus its start time lets RunJob tell the original process from a
                // later one reusing the id; files records the staged hashes taken right after
                // verification.
                var job = new UpdateJob { target = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory), stage = stage, version = release.version, parent = me.Id, started = me.StartTime.ToUniversalTime().Ticks, english = english, files = Inventory(stage) };
                // Written as UTF-8 without a byte-order mark.
                var jobPath = Path.Combine(staging, "job.json"); File.WriteAllText(jobPath, Json.Serialize(job), new UTF8Encoding(false)); return jobPath;
            }
        } catch { try { Directory.Delete(staging, true); } catch {} throw; }
    }
    /// <summary>
    /// Keys are paths relative to stage with forward slashes, compared case-insensitively; trimming
    /// a trailing backslash keeps the Substring offset right whether or not stage ends with one.
    /// </summary>
    public static Dictionary<string, string> Inventory(string stage) { return Directory.GetFiles(stage, "*", SearchOption.AllDirectories).ToDictionary(p => p.Substring(stage.TrimEnd('\\').Length + 1).Replace('\\', '/'), p => Hash(File.ReadAllBytes(p)), StringComparer.OrdinalIgnoreCase); }
    /// <summary>
    /// Walks from the path up to the root; folders that do not exist yet are skipped, so a
    /// destination about to be created still passes.
    /// </summary>
    static void NoLinks(string path) { for (var d = new DirectoryInfo(path); d != null; d = d.Parent) if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Update folder contains a junction or symbolic link."); }
    /// <summary>
    /// The target must already contain WorkMonitor.exe. afterCopy receives the running count after
    /// each file, which lets the tests inject a failure mid-install.
    /// </summary>
    public static void Install(string stage, string target, Action<int> afterCopy) {
        NoLinks(target); NoLinks(stage); if (!File.Exists(Path.Combine(target, "WorkMonitor.exe"))) throw new IOException("Application folder missing.");
        // Sorting makes the copy order and the numbering of backups deterministic.
        var files = Directory.GetFiles(stage, "*", SearchOption.AllDirectories).OrderBy(p => p).ToList();
        var rollback = new List<Tuple<string, string, bool>>();
        // Backups go beside the stage folder and are named by the running counter ("0", "1", ...),
        // so files with the same name in different folders cannot clash.
        var backup = Path.Combine(Path.GetDirectoryName(stage), "backup-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(backup);
        try {
            int copied = 0; foreach (var file in files) {
                var rel = file.Substring(stage.TrimEnd(Path.DirectorySeparatorChar).Length + 1); if (!Allowed(rel.Replace('\\', '/'))) throw new IOException("Unexpected installation file.");
                // Links are re-checked for each destination folder and for the destination file
                // itself.
                var destination = Path.Combine(target, rel); NoLinks(Path.GetDirectoryName(destination)); if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) throw new IOException("Update file is a link.");
                bool existed = File.Exists(destination); var saved = Path.Combine(backup, copied.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // The old file is saved before it is overwritten; overwrite is false because each
                // counter name is new.
                if (existed) File.Copy(destination, saved, false);
                // The rollback entry is added before the copy, so a copy that fails partway is
                // still restored or deleted.
                Directory.CreateDirectory(Path.GetDirectoryName(destination)); rollback.Add(Tuple.Create(destination, saved, existed)); File.Copy(file, destination, true); copied++;
                if (afterCopy != null) afterCopy(copied);
            }
        } catch (Exception ex) {
            var rollbackErrors = new List<string>();
            // Undoes the newest change first and keeps trying the remaining items when one fails.
            foreach (var item in rollback.AsEnumerable().Reverse()) {
                try { if (item.Item3) File.Copy(item.Item2, item.Item1, true); else File.Delete(item.Item1); }
                catch (Exception nested) { rollbackErrors.Add(nested.Message); }
            }
            // If any restore failed, the backup folder path is reported so the files can be
            // recovered by hand; otherwise the original exception is rethrown with its stack.
            if (rollbackErrors.Count > 0) throw new IOException(ex.Message + " Rollback incomplete; backups: " + backup + ". " + string.Join("; ", rollbackErrors));
            throw;
        }
    }
    /// <summary>
    /// The Local prefix scopes the mutex to the current session.
    /// </summary>
    public static int RunJob(string path) { return RunJob(path, @"Local\Bramevex.WorkMonitor"); }
    /// <summary>
    /// Returns 0 after installing and relaunching, 1 after any failure.
    /// </summary>
    public static int RunJob(string path, string mutexName) {
        UpdateJob job = null; bool installed = false;
        try {
            job = Json.Deserialize<UpdateJob>(File.ReadAllText(path)); ParseVersion(job.version);
            string owned = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\');
            // The job must be job.json beside this executable, the stage must be "package" there,
            // and the target must differ from this folder.
            if (Path.GetFullPath(path) != Path.Combine(owned, "job.json") || Path.GetFullPath(job.stage) != Path.Combine(owned, "package") || Path.GetFullPath(job.target).TrimEnd('\\') == owned) throw new IOException("Invalid update job.");
            // Waits up to 120 seconds only if the process with that id has the recorded start
            // time; an exited process makes GetProcessById or StartTime throw, and that is treated
            // as already closed.
            try { using (var parent = Process.GetProcessById(job.parent)) if (parent.StartTime.ToUniversalTime().Ticks == job.started && !parent.WaitForExit(120000)) throw new IOException("Application did not close."); }
            catch (ArgumentException) {}
            catch (InvalidOperationException) {}
            using (var mutex = new System.Threading.Mutex(false, mutexName)) {
                // An abandoned mutex means its holder ended without releasing it; ownership passes
                // to this thread anyway.
                bool owns = false; try { owns = mutex.WaitOne(5000); } catch (System.Threading.AbandonedMutexException) { owns = true; }
                // If another holder keeps the mutex for five seconds, nothing is installed.
                if (!owns) throw new IOException("Work Monitor is still open.");
                try {
                    // Re-hashes the stage and compares it with the recorded inventory in key
                    // order, so any file added, removed or changed since Prepare aborts the
                    // install.
                    if (job.files == null || !Inventory(job.stage).OrderBy(x => x.Key).SequenceEqual(job.files.OrderBy(x => x.Key))) throw new IOException("Staged files changed after verification.");
                    if (new Version(FileVersionInfo.GetVersionInfo(Path.Combine(job.stage, "WorkMonitor.exe")).FileVersion) != new Version(job.version + ".0")) throw new IOException("Staged executable version mismatch.");
                    Install(job.stage, job.target, null); installed = true;
                }
                finally { if (owns) mutex.ReleaseMutex(); }
            }
            // Starts the new executable from the target folder, then leaves a "finished" marker
            // beside the runner.
            Process.Start(new ProcessStartInfo(Path.Combine(job.target, "WorkMonitor.exe")) { UseShellExecute = true, WorkingDirectory = job.target });
            File.WriteAllText(Path.Combine(owned, "finished"), "ok"); return 0;
        } catch (Exception ex) {
            // Writing the error file is best-effort so it cannot hide the original failure.
            try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-error.txt"), ex.ToString()); } catch {}
            // Without a readable job the message falls back to French.
            string prefix = job != null && job.english ? "Update failed: " : "La mise à jour a échoué : ";
            // installed is set only after Install returns, so the preserved-files note appears for
            // every failure before that point.
            MessageBox.Show(prefix + ex.Message + (installed ? "" : "\nLes fichiers précédents ont été conservés ou restaurés / Previous files preserved or restored."), "Work Monitor", MessageBoxButton.OK, MessageBoxImage.Error);
            // Even after a failure, tries to start whatever executable the target folder now
            // holds.
            if (job != null) { try { Process.Start(new ProcessStartInfo(Path.Combine(job.target, "WorkMonitor.exe")) { UseShellExecute = true, WorkingDirectory = job.target }); } catch {} }
            return 1;
        }
    }
}

public static class UpdateTests {
    /// <summary>
    /// leaveOpen keeps raw usable after the archive is disposed, which is when the ZIP's central
    /// directory is written.
    /// </summary>
    static byte[] Package(Dictionary<string, byte[]> files) {
        using (var raw = new MemoryStream()) {
            using (var archive = new System.IO.Compression.ZipArchive(raw, System.IO.Compression.ZipArchiveMode.Create, true)) {
                foreach (var item in files) { using (var output = archive.CreateEntry(item.Key).Open()) output.Write(item.Value, 0, item.Value.Length); }
            }
            return raw.ToArray();
        }
    }
    /// <summary>
    /// True when the action throws any exception.
    /// </summary>
    static bool Reject(Action action) { try { action(); return false; } catch { return true; } }
    public static void Run(Action<bool,string> check, string scratch) {
        check(Updater.ParseVersion("0.10.0") > Updater.ParseVersion("0.9.9"), "numeric version comparison handles double digit releases");
        check(Updater.ParseVersion(Updater.Current) == Updater.ParseVersion("0.4.28"), "current application version centralized");
        foreach (var malformed in new[] { "", "v0.4.28", "0.3", "0.4.28-beta", "-1.0.0", "0.4.28.0", "999999999.0.0" })
            check(Reject(() => Updater.ParseVersion(malformed)), "malformed update version rejected: " + malformed);
        // A three-byte release whose length and digest match data, for the VerifyDownload cases.
        var data = new byte[] { 1, 2, 3 }; var release = new Release { version = Updater.Current, bytes = data.Length, sha256 = Updater.Hash(data), download = "/workmonitor/download" };
        Updater.VerifyDownload(data, release); check(true, "valid package digest and length accepted");
        check(Reject(() => Updater.VerifyDownload(new byte[] { 1, 2, 4 }, release)), "tampered update rejected");
        check(Reject(() => Updater.VerifyDownload(new byte[] { 1, 2 }, release)), "truncated update rejected");
        string metadata = "{\"version\":\"" + Updater.Current + "\",\"bytes\":3,\"sha256\":\"" + release.sha256 + "\",\"download\":\"/workmonitor/download\"}";
        check(Updater.ParseRelease(metadata).bytes == 3, "release metadata parsed");
        // Covers a null release, a missing version, an absolute download URL, bytes of 0 and of
        // Limit + 1, and a non-hex hash.
        foreach (var invalid in new[] { "null", "{}", metadata.Replace("/workmonitor/download", "https://evil.test/file"), metadata.Replace("\"bytes\":3", "\"bytes\":0"), metadata.Replace("\"bytes\":3", "\"bytes\":33554433"), metadata.Replace(release.sha256, "oops") })
            check(Reject(() => Updater.ParseRelease(invalid)), "invalid release metadata rejected");
        // Extract accepts this only if the running executable's FileVersion equals Current plus
        // ".0".
        var exe = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WorkMonitor.exe"));
        var files = new Dictionary<string,byte[]> { { "WorkMonitor-" + Updater.Current + "/WorkMonitor.exe", exe }, { "WorkMonitor-" + Updater.Current + "/WorkMonitor.exe.config", Encoding.UTF8.GetBytes("configuration") }, { "WorkMonitor-" + Updater.Current + "/assets/minecraft-bed.ico", new byte[] { 1 } } };
        var folder = Path.Combine(scratch, "updater"); Directory.CreateDirectory(folder);
        try {
            var stage = Path.Combine(folder, "package"); Updater.Extract(Package(files), stage, Updater.Current);
            check(File.Exists(Path.Combine(stage, "WorkMonitor.exe")), "verified package extracts required files");
            check(Reject(() => Updater.Extract(Package(files), Path.Combine(folder, "wrong"), "0.5.0")), "wrong version folder rejected");
            // Covers parent-folder escapes, a drive-relative name, a backslash separator, an
            // unlisted file, and a name differing only in case.
            foreach (var badPath in new[] { "../escape.exe", "WorkMonitor-" + Updater.Current + "/../escape.exe", "WorkMonitor-" + Updater.Current + "/source/../../escape.cs", "WorkMonitor-" + Updater.Current + "/C:evil.exe", "WorkMonitor-" + Updater.Current + "/source\\evil.cs", "WorkMonitor-" + Updater.Current + "/evil.exe", "WorkMonitor-" + Updater.Current + "/WORKMONITOR.exe" }) {
                var malicious = new Dictionary<string,byte[]>(files); malicious.Add(badPath, new byte[1]);
                check(Reject(() => Updater.Extract(Package(malicious), Path.Combine(folder, "bad"), Updater.Current)), "unsafe or unexpected ZIP path rejected: " + badPath);
            }
            var incomplete = new Dictionary<string, byte[]>(files); incomplete.Remove("WorkMonitor-" + Updater.Current + "/assets/minecraft-bed.ico");
            check(Reject(() => Updater.Extract(Package(incomplete), Path.Combine(folder, "incomplete"), Updater.Current)), "missing required update asset rejected");
            var target = Path.Combine(folder, "installed"); Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "WorkMonitor.exe"), "old exe"); File.WriteAllText(Path.Combine(target, "WorkMonitor.exe.config"), "old config"); File.WriteAllText(Path.Combine(target, "user-notes.txt"), "preserve me");
            // In the sorted order, the stage's assets folder comes before WorkMonitor.exe, so the
            // failure follows the icon and executable copies; rollback restores the executable and
            // deletes the new icon.
            check(Reject(() => Updater.Install(stage, target, n => { if (n == 2) throw new IOException("Injected copy failure"); })), "installation failure handled");
            check(File.ReadAllText(Path.Combine(target, "WorkMonitor.exe")) == "old exe" && File.ReadAllText(Path.Combine(target, "WorkMonitor.exe.config")) == "old config", "failed update restores previous executable and configuration");
            check(!File.Exists(Path.Combine(target, "assets", "minecraft-bed.ico")), "rollback removes newly added managed files");
            // Sharing only Read lets the backup copy read the file but makes the overwrite fail,
            // so Install throws and rolls back.
            using (var locked = File.Open(Path.Combine(target, "WorkMonitor.exe"), FileMode.Open, FileAccess.Read, FileShare.Read))
                check(Reject(() => Updater.Install(stage, target, null)), "locked executable prevents installation");
            check(File.ReadAllText(Path.Combine(target, "WorkMonitor.exe")) == "old exe", "locked file failure preserves old executable");
            // Backups sit beside the stage in folder; these are left from the failed runs above.
            foreach (var old in Directory.GetDirectories(folder, "backup-*")) Directory.Delete(old, true);
            Updater.Install(stage, target, null);
            check(Updater.Hash(File.ReadAllBytes(Path.Combine(target, "WorkMonitor.exe"))) == Updater.Hash(files["WorkMonitor-" + Updater.Current + "/WorkMonitor.exe"]), "successful installation replaces executable exactly");
            check(File.ReadAllText(Path.Combine(target, "user-notes.txt")) == "preserve me", "update preserves unrelated user files");
            check(File.Exists(Path.Combine(target, "assets", "minecraft-bed.ico")), "update installs bed icon");
        } finally { Directory.Delete(folder, true); }
    }
}

public static class VisibleBounds {
    static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }
    /// <summary>
    /// Returns bounds unchanged when an area fully contains it; otherwise it uses the area with the
    /// largest overlap, or the primary index (0 if out of range) when nothing overlaps or bounds is
    /// invalid. For bounds (1800,100,400,300) on area (0,0,1920,1080), the overlap is 120×300, so x
    /// stays 1800 and is then clamped to 1520.
    /// </summary>
    public static Rect Recover(Rect bounds, Rect[] areas, int primary) {
        // With no areas there is nothing to fit against, so even invalid bounds are returned as
        // given.
        if (areas == null || areas.Length == 0) return bounds;
        int index = primary >= 0 && primary < areas.Length ? primary : 0; double best = 0;
        bool valid = !bounds.IsEmpty && Finite(bounds.X) && Finite(bounds.Y) && Finite(bounds.Width) && Finite(bounds.Height) && bounds.Width > 0 && bounds.Height > 0;
        if (valid) for (int i = 0; i < areas.Length; i++) {
            if (areas[i].Contains(bounds)) return bounds;
            var overlap = Rect.Intersect(bounds, areas[i]); double area = overlap.IsEmpty ? 0 : overlap.Width * overlap.Height;
            if (area > best) { best = area; index = i; }
        }
        // Invalid bounds default to 1100×860; every size is capped at the chosen area's size.
        var target = areas[index]; double width = Math.Min(valid ? bounds.Width : 1100, target.Width), height = Math.Min(valid ? bounds.Height : 860, target.Height);
        // With no overlap the window is centred: 1100×860 on a 1920×1080 area at the origin lands
        // at (410, 110).
        double x = best > 0 ? bounds.X : target.X + (target.Width - width) / 2, y = best > 0 ? bounds.Y : target.Y + (target.Height - height) / 2;
        return new Rect(Math.Max(target.Left, Math.Min(x, target.Right - width)), Math.Max(target.Top, Math.Min(y, target.Bottom - height)), width, height);
    }
}
}
