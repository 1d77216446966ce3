using System;
using System.Linq;
using System.Web.Script.Serialization;

namespace WorkMonitor {
public static class QuotaTests {
    static object Json(string text) { return new JavaScriptSerializer().DeserializeObject(text); }
    public static void Run(Action<bool,string> check) {
        var today = new DateTime(2026, 10, 9);
        // The per-limit map wins over the single object, and its entries keep their own bucket names.
        var many = QuotaParser.Parse(Json("{\"rateLimits\":{\"limitId\":\"single\",\"primary\":{\"usedPercent\":1}},\"rateLimitsByLimitId\":{\"a\":{\"limitId\":\"codex\",\"planType\":\"pro\",\"primary\":{\"usedPercent\":40,\"windowDurationMins\":300,\"resetsAt\":100},\"secondary\":{\"usedPercent\":150}},\"b\":{\"limitName\":\"Images\",\"limitId\":\"img\",\"primary\":{\"usedPercent\":-5}},\"c\":{\"limitId\":\"\",\"primary\":{\"usedPercent\":\"oops\"}}}}"), null, null, today);
        check(many.Windows.Count == 4 && many.Windows.All(w => w.Bucket != "single"), "per-limit quota map preferred over the single rate limit");
        check(many.Windows[0].Bucket == "Work/Codex" && many.Windows[2].Bucket == "Images" && many.Windows[3].Bucket == "Work/Codex" && many.Plan == "pro", "quota buckets named by limit name, id or the Work/Codex default");
        check(many.Windows[0].Remaining == 60 && many.Windows[0].Minutes == 300 && many.Windows[0].Reset == 100, "remaining share is the unused percentage");
        check(many.Windows[1].Remaining == 0, "remaining share clamped to zero above full use");
        check(many.Windows[2].Remaining == null && many.Windows[3].Remaining == null, "negative or non-number use gives no remaining share");
        var single = QuotaParser.Parse(Json("{\"rateLimitsByLimitId\":{},\"rateLimits\":{\"limitId\":\"codex\",\"primary\":{\"usedPercent\":10},\"credits\":{\"unlimited\":true}}}"), null, Json("{\"account\":{\"planType\":\"plus\"}}"), today);
        check(single.Windows.Count == 1 && single.Plan == "plus" && single.Credits.SequenceEqual(new[] { "Work/Codex: unlimited" }), "single rate limit used when the map is empty; account plan first");
        var credits = QuotaParser.Parse(Json("{\"rateLimitsByLimitId\":{\"a\":{\"limitId\":\"a\",\"credits\":{\"balance\":\"12.5\"}},\"b\":{\"limitId\":\"b\",\"credits\":{\"unlimited\":false}}}}"), null, null, today);
        check(credits.Credits.SequenceEqual(new[] { "a: 12.5", "b: unavailable" }), "credit balance or unavailable text per bucket");
        var usage = QuotaParser.Parse(null, Json("{\"summary\":{\"lifetimeTokens\":900},\"dailyUsageBuckets\":[{\"startDate\":\"2026-10-08\",\"tokens\":5},{\"startDate\":\"2026-10-09\",\"tokens\":7},{\"startDate\":\"bad\",\"tokens\":1}]}"), null, today);
        check(usage.TotalTokens == 900 && usage.TodayTokens == 7 && usage.Days.Count == 2, "today's tokens read from the one bucket of the date");
        var twice = QuotaParser.Parse(null, Json("{\"dailyUsageBuckets\":[{\"startDate\":\"2026-10-09\",\"tokens\":7},{\"startDate\":\"2026-10-09\",\"tokens\":8}]}"), null, today);
        check(twice.TodayTokens == null && twice.TotalTokens == null, "duplicate day buckets leave today's tokens unknown");
        check(QuotaParser.PlanName("prolite", true) == "ChatGPT Pro" && QuotaParser.PlanName("custom", true) == "ChatGPT · custom" && QuotaParser.PlanName("", false) == "Forfait indisponible", "plan names");
        check(QuotaParser.WindowName(10080, true) == "7 days" && QuotaParser.WindowName(300, false) == "5 h" && QuotaParser.WindowName(90, true) == "90 min" && QuotaParser.WindowName(null, true) == "Window unavailable", "window names use the largest whole unit");
        check(QuotaParser.ResetText(0, true).StartsWith("Reset: ") && QuotaParser.ResetText(null, true) == "Reset unavailable" && QuotaParser.ResetText(long.MaxValue, false) == "Remise à zéro indisponible", "reset text or unavailable");
    }
}
}
