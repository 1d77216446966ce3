// Stand-in for the Codex app server (`codex app-server`), which is not on this machine. It is a
// plain replacement that lets QuotaSource run: it speaks JSON-RPC lines on standard input and
// output, answers "initialize", ignores notifications, and answers every other request with the
// object stored under the method's name in $CODEX_HOME/app-server.json, or with an error when the
// file has no such entry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1 || args[0] != "app-server") { Console.Error.WriteLine("usage: codex app-server"); return 2; }
        var json = new JavaScriptSerializer();
        string file = Path.Combine(Environment.GetEnvironmentVariable("CODEX_HOME") ?? ".", "app-server.json");
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            var request = json.DeserializeObject(line) as Dictionary<string, object>;
            object id, method;
            if (request == null || !request.TryGetValue("id", out id) || !request.TryGetValue("method", out method)) continue;
            object result = null;
            if ((string)method == "initialize") result = new Dictionary<string, object> { { "userAgent", "codex-app-server-stand-in" } };
            else
            {
                // The file is read for every request, so a test may change it between calls.
                var answers = File.Exists(file) ? json.DeserializeObject(File.ReadAllText(file)) as Dictionary<string, object> : null;
                if (answers != null) answers.TryGetValue((string)method, out result);
            }
            Console.Out.WriteLine(json.Serialize(result != null
                ? new Dictionary<string, object> { { "id", id }, { "result", result } }
                : new Dictionary<string, object> { { "id", id }, { "error", new Dictionary<string, object> { { "code", -32601 }, { "message", "no answer for " + method } } } }));
            Console.Out.Flush();
        }
        return 0;
    }
}
