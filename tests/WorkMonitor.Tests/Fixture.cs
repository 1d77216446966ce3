using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace WorkMonitor.Tests {
static class Fixture {
    /// <summary>A failing check fails the test with the check's name.</summary>
    public static readonly Action<bool, string> Check = (ok, name) => Assert.True(ok, name);

    public static string Folder() { string dir = Path.Combine(Path.GetTempPath(), "workmonitor-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }

    public static string Event(string type) { return "{\"type\":\"event_msg\",\"timestamp\":\"2026-10-09T10:00:00Z\",\"payload\":{\"type\":\"" + type + "\"}}\n"; }

    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_open_v2(byte[] file, out IntPtr db, int flags, IntPtr vfs);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_exec(IntPtr db, byte[] sql, IntPtr callback, IntPtr arg, IntPtr error);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_close(IntPtr db);

    /// <summary>Creates the database at path (flags 6: read-write, create) and runs sql in it.</summary>
    public static void Sql(string path, string sql) {
        IntPtr db; int opened = sqlite3_open_v2(Encoding.UTF8.GetBytes(path + "\0"), out db, 6, IntPtr.Zero);
        try { Assert.True(opened == 0 && sqlite3_exec(db, Encoding.UTF8.GetBytes(sql + "\0"), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) == 0, "fixture database " + path); }
        finally { if (db != IntPtr.Zero) sqlite3_close(db); }
    }
}
}
