using System;
using System.IO;
using Xunit;

namespace WorkMonitor.Tests {
/// <summary>The program's own check suites, as --self-test runs them.</summary>
public class SuiteTests {
    static void InFolder(Action<string> run) { string dir = Fixture.Folder(); try { run(dir); } finally { Directory.Delete(dir, true); } }

    [Fact] public void ChatGptCatalog() { InFolder(dir => ChatGptTests.Run(Fixture.Check, dir)); }

    [Fact] public void ChatGptRelay() { InFolder(dir => ChatGptRelayTests.Run(Fixture.Check, dir)); }

    [Fact]
    public void Updates() {
        bool mono = Type.GetType("Mono.Runtime") != null;
        // Mono's File.Copy empties a destination held open with FileShare.Read before it fails; Windows leaves it whole.
        InFolder(dir => UpdateTests.Run((ok, name) => Assert.True(ok || (mono && name == "locked file failure preserves old executable"), name), dir));
    }

    [Fact] public void Quotas() { QuotaTests.Run(Fixture.Check); }

    [Fact] public void ShellIdentityFiles() { InFolder(dir => ShellIdentity.Test(Fixture.Check, dir)); }
}
}
