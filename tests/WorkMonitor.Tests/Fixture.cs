using System;
using System.IO;
using Xunit;

namespace WorkMonitor.Tests {
static class Fixture {
    /// <summary>A failing check fails the test with the check's name.</summary>
    public static readonly Action<bool, string> Check = (ok, name) => Assert.True(ok, name);

    /// <summary>
    /// Each call makes a new, empty folder under the temp path, and the caller deletes it. The GUID
    /// name keeps tests that run at the same time apart.
    /// </summary>
    public static string Folder() { string dir = Path.Combine(Path.GetTempPath(), "workmonitor-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }

    /// <summary>
    /// This gives one complete JSONL line, ending in a newline. Trimming that newline gives an
    /// unfinished last line.
    /// </summary>
    public static string Event(string type) { return "{\"type\":\"event_msg\",\"timestamp\":\"2026-10-09T10:00:00Z\",\"payload\":{\"type\":\"" + type + "\"}}\n"; }
}
}
