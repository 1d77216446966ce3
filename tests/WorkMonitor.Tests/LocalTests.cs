using System.IO;
using System.Linq;
using Xunit;

namespace WorkMonitor.Tests {
public class LocalTests {
    [Fact]
    public void LocalSourceReadsTheWorkTable() {
        string root = Fixture.Folder();
        try {
            var missing = new LocalSource(root).Read();
            // This runs before any database is written, so the folder has no state_5.sqlite yet.
            Assert.True(missing.Error == "NO_STATE_DB" && !missing.Complete, "a folder without a database reports NO_STATE_DB");
            File.WriteAllText(Path.Combine(root, "active.jsonl"), Fixture.Event("task_started"));
            File.WriteAllText(Path.Combine(root, "idle.jsonl"), Fixture.Event("task_started") + Fixture.Event("task_complete"));
            // The placeholders are: {0} id, {1} rollout file name, {2} source, {3} archived, {4}
            // updated_at, {5} a raw SQL project_id ('p' or NULL), {6} thread_source and {7}
            // history_mode. "none" names a rollout that is never written.
            string row = "INSERT INTO threads VALUES('{0}','{0} title','" + root + "/{1}.jsonl','{2}',{3},{4},{5},'{6}','{7}');";
            ChatGptTests.Create(Path.Combine(root, "state_5.sqlite"), "CREATE TABLE projects(id TEXT,name TEXT);INSERT INTO projects VALUES('p','Studio');" +
                "CREATE TABLE threads(id TEXT,title TEXT,rollout_path TEXT,source TEXT,archived INTEGER,updated_at INTEGER,project_id TEXT,thread_source TEXT,history_mode TEXT);" +
                string.Format(row, "active", "active", "cli", 0, 10, "'p'", "", "legacy") + string.Format(row, "idle", "idle", "cli", 0, 20, "NULL", "", "legacy") +
                string.Format(row, "parent", "idle", "cli", 0, 30, "NULL", "", "legacy") +
                string.Format(row, "child", "active", "{\"subagent\":{\"thread_spawn\":{\"parent_thread_id\":\"parent\"}}}", 0, 31, "NULL", "subagent", "legacy") +
                string.Format(row, "archived", "idle", "cli", 1, 40, "NULL", "", "legacy") + string.Format(row, "lost", "none", "cli", 0, 50, "NULL", "", "legacy") +
                string.Format(row, "paged", "none", "cli", 0, 60, "NULL", "", "paginated"));
            // For "paged", the turn with the highest rollout_ordinal (2) is still inProgress with
            // no completed_at, so the thread should read as active.
            ChatGptTests.Create(Path.Combine(root, "thread_history_1.sqlite"), "CREATE TABLE thread_turns(thread_id TEXT,status TEXT,completed_at INTEGER,rollout_ordinal INTEGER,started_at INTEGER);" +
                "INSERT INTO thread_turns VALUES('paged','completed',100,1,90);INSERT INTO thread_turns VALUES('paged','inProgress',NULL,2,200);");
            var read = new LocalSource(root).Read();
            var rows = read.Rows.ToDictionary(r => r.Id);
            // Seven rows go in and five are expected: "child" is folded into "parent" and
            // "archived" is dropped.
            Assert.True(read.Complete && read.Error == null && rows.Count == 5, "complete snapshot of the five listed threads: " + read.Error + " " + string.Join(",", rows.Keys));
            Assert.True(rows["active"].State == Activity.Active && rows["active"].Project == "Studio" && rows["idle"].State == Activity.Idle, "active and idle threads");
            // The parent's own rollout is idle, but its active subagent makes the parent active.
            Assert.True(rows["parent"].State == Activity.Active && !rows.ContainsKey("child"), "a subagent's activity is folded into its parent");
            Assert.False(rows.ContainsKey("archived"), "an archived idle thread is left out");
            // "lost" points at none.jsonl, which does not exist.
            Assert.True(rows["lost"].State == Activity.Unknown && rows["lost"].StateReason == "LOCAL_HISTORY_UNAVAILABLE", "a missing rollout is unknown");
            Assert.True(rows["paged"].State == Activity.Active, "a paginated thread is read from its newest turn in thread_history_1.sqlite");
        } finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void RolloutReaderRules() {
        string root = Fixture.Folder(), path = Path.Combine(root, "rollout.jsonl");
        var reader = new RolloutReader();
        try {
            // The file grows across these steps, and each assertion checks the state given by the
            // last complete event.
            File.WriteAllText(path, Fixture.Event("task_started")); Assert.True(reader.Read(path) == Activity.Active, "task_started is active");
            File.AppendAllText(path, Fixture.Event("task_complete")); Assert.True(reader.Read(path) == Activity.Idle, "task_complete is idle");
            File.AppendAllText(path, Fixture.Event("task_started") + Fixture.Event("turn_aborted")); Assert.True(reader.Read(path) == Activity.Idle, "turn_aborted is idle");
            // The task_complete with no newline must be ignored, which leaves task_started as the
            // last event.
            File.AppendAllText(path, Fixture.Event("task_started") + Fixture.Event("task_complete").TrimEnd('\n')); Assert.True(reader.Read(path) == Activity.Active, "an unfinished last line does not read as idle");
            // WriteAllText replaces the whole file with a single unparseable line.
            File.WriteAllText(path, "{broken\n"); Assert.True(reader.Read(path) == Activity.Unknown, "a malformed line is unknown");
            Assert.True(reader.Read(Path.Combine(root, "missing.jsonl")) == Activity.Unknown, "a missing file is unknown");
        } finally { Directory.Delete(root, true); }
    }
}
}
