/*
 * Checks that QuotaSource, given a home folder, finds a codex.exe copied under local application
 * data and reads the account plan, rate-limit windows and token usage. The test writes the
 * responses into app-server.json in the home folder before each Read. The first Read has usage
 * data and the second has none. Both temporary folders are deleted in the finally block even when
 * an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace WorkMonitor.Tests {
public class QuotaSourceTests {
    [Fact]
    public void QuotaSourceReadsTheAccountThroughTheAppServer() {
        string data = Fixture.Folder(), home = Fixture.Folder();
        // Under Mono, LocalApplicationData is $XDG_DATA_HOME: the stand-in codex.exe goes where FindCodex looks.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        // Fails early if the runtime does not map LocalApplicationData to XDG_DATA_HOME, since the
        // copied executable would then sit outside the searched folder.
        Assert.Equal(data, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        string bin = Path.Combine(data, "OpenAI", "Codex", "bin", "1"); Directory.CreateDirectory(bin);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "codex.exe"), Path.Combine(bin, "codex.exe"));
        string account = "\"account/read\":{\"account\":{\"email\":\"a@example.com\",\"planType\":\"plus\"}},\"account/rateLimits/read\":{\"rateLimits\":{\"limitId\":\"codex\",\"primary\":{\"usedPercent\":30,\"windowDurationMins\":300},\"secondary\":{\"usedPercent\":55,\"windowDurationMins\":10080}}}";
        // Today's UTC date makes the 789-token bucket count as today's tokens.
        string usage = ",\"account/usage/read\":{\"summary\":{\"lifetimeTokens\":123456},\"dailyUsageBuckets\":[{\"startDate\":\"" + DateTime.UtcNow.ToString("yyyy-MM-dd") + "\",\"tokens\":789}]}";
        try {
            using (var source = new QuotaSource(home)) {
                // The file is written after the source is created and rewritten before the second
                // Read, so its content is taken at each Read rather than at construction.
                File.WriteAllText(Path.Combine(home, "app-server.json"), "{" + account + usage + "}");
                var read = source.Read();
                Assert.True(read.Error == "" && read.TokenError == "" && read.Plan == "plus", "plan read: " + read.Error + read.TokenError);
                // Remaining is 100 minus usedPercent: 30 gives 70 for the 300-minute window and 55
                // gives 45 for the 10080-minute one.
                Assert.True(read.Windows.Select(w => w.Bucket + " " + w.Minutes + " " + w.Remaining).SequenceEqual(new[] { "Work/Codex 300 70", "Work/Codex 10080 45" }), "windows and remaining share");
                Assert.True(read.TotalTokens == 123456 && read.TodayTokens == 789, "total and today's tokens");
                File.WriteAllText(Path.Combine(home, "app-server.json"), "{" + account + "}");
                read = source.Read();
                // Missing usage only sets TokenError: Error stays empty and both windows are still
                // read.
                Assert.True(read.TokenError == "TOKENS_UNAVAILABLE" && read.Error == "" && read.Windows.Count == 2 && read.TotalTokens == null, "limits still read without usage");
            }
        } finally { Directory.Delete(data, true); Directory.Delete(home, true); }
    }
}
}
