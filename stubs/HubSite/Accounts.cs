// Stands in for the hub web site's accounts: a game asks for a link code, a person approves the
// code on /link under a name, the game's check then gets a token for that account, and the game
// sends its career stats with the token. All of it is kept in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace HubSite
{
    internal sealed class Accounts
    {
        private const int CodeSeconds = 600;
        private const int PollSeconds = 3;

        private sealed class Code
        {
            internal string Text;
            internal string Secret;
            internal DateTime Ends;
            internal string Name;
            internal string Token;
        }

        private sealed class Account
        {
            internal string Name;
            internal double Miles;
            internal double DutySeconds;
            internal long Seconds;
            internal int Trains, Cars, NightShifts, Batches;
            internal DateTime? LastSent;
            internal readonly HashSet<string> BatchIds = new HashSet<string>();
        }

        private readonly object _lock = new object();
        private readonly Dictionary<string, Code> _codes = new Dictionary<string, Code>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Code> _secrets = new Dictionary<string, Code>();
        private readonly Dictionary<string, string> _tokens = new Dictionary<string, string>();
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);

        internal void Routes(WebApplication app)
        {
            app.MapPost("/api/railcom/link", () =>
            {
                var code = new Code
                {
                    Text = Site.Random("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 4) + "-" + Site.Random("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 4),
                    Secret = Site.Random(Site.Letters, 40),
                    Ends = DateTime.UtcNow.AddSeconds(CodeSeconds),
                };
                lock (_lock) { _codes[code.Text] = code; _secrets[code.Secret] = code; }
                return Site.Json(new JsonObject { ["code"] = code.Text, ["secret"] = code.Secret, ["every"] = PollSeconds, ["expiresIn"] = CodeSeconds });
            });

            app.MapPost("/api/railcom/link/check", async (HttpRequest request) =>
            {
                var body = await Site.ReadJson(request);
                string secret = Site.Text(body, "secret");
                if (secret == null) return Site.Refuse(400, "No secret was sent.");
                lock (_lock)
                {
                    // A secret that isn't known any more belongs to a code that ran out.
                    if (!_secrets.TryGetValue(secret, out Code code)) return Site.Json(new JsonObject { ["status"] = "expired" });
                    if (code.Token != null) return Site.Json(new JsonObject { ["status"] = "connected", ["token"] = code.Token, ["name"] = code.Name });
                    if (DateTime.UtcNow >= code.Ends) return Site.Json(new JsonObject { ["status"] = "expired" });
                    return Site.Json(new JsonObject { ["status"] = "waiting" });
                }
            });

            app.MapGet("/link", (HttpRequest request) => Site.Page("Link a game",
                "<p>The game shows a code under Connect. Approve it here under your name and the game connects within a few seconds.</p>" +
                "<form method=\"post\" action=\"/link\"><p>Code <input name=\"code\" value=\"" + Site.H(request.Query["code"].ToString()) + "\"></p>" +
                "<p>Name <input name=\"name\"></p><p><button type=\"submit\">Approve</button></p></form>"));

            app.MapPost("/link", async (HttpRequest request) =>
            {
                var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
                string text = form?["code"].ToString().Trim() ?? "";
                string name = form?["name"].ToString().Trim() ?? "";
                if (name.Length == 0) return Site.Page("Link a game", "<p>Give a name to link the code to.</p><p><a href=\"/link?code=" + Uri.EscapeDataString(text) + "\">Back</a></p>");
                lock (_lock)
                {
                    if (!_codes.TryGetValue(text, out Code code) || DateTime.UtcNow >= code.Ends)
                        return Site.Page("Link a game", "<p>The code " + Site.H(text) + " isn't known or ran out. Press Connect in the game for a new one.</p>");
                    if (code.Token == null)
                    {
                        if (!_accounts.TryGetValue(name, out Account account)) _accounts[name] = account = new Account { Name = name };
                        code.Name = account.Name;
                        code.Token = "rh_" + Site.Random(Site.Letters, 32);
                        _tokens[code.Token] = account.Name;
                    }
                    return Site.Page("Link a game", "<p>The code " + Site.H(code.Text) + " is linked to " + Site.H(code.Name) + ". The game connects at its next check.</p><p><a href=\"/me\">Career stats</a></p>");
                }
            });

            app.MapGet("/api/railcom/me", (HttpRequest request) =>
            {
                lock (_lock)
                {
                    var account = Of(request);
                    return account == null ? Site.Refuse(401, "That token isn't known.") : Site.Json(new JsonObject { ["name"] = account.Name });
                }
            });

            app.MapPost("/api/railcom/stats", async (HttpRequest request) =>
            {
                var body = await Site.ReadJson(request);
                lock (_lock)
                {
                    var account = Of(request);
                    if (account == null) return Site.Refuse(401, "That token isn't known.");
                    string batch = Site.Text(body, "batch");
                    long? seconds = Site.Number(body, "seconds");
                    double miles = Site.Real(body, "miles"), duty = Site.Real(body, "dutySeconds");
                    long? trains = Site.Number(body, "trains"), cars = Site.Number(body, "cars"), nights = Site.Number(body, "nightShifts");
                    if (string.IsNullOrEmpty(batch) || seconds == null || !(miles >= 0) || !(duty >= 0) || !(trains >= 0) || !(cars >= 0) || !(nights >= 0))
                        return Site.Refuse(400, "Those numbers don't read.");
                    // A batch sent again because its answer was lost counts once.
                    if (account.BatchIds.Add(batch))
                    {
                        account.Miles += miles; account.DutySeconds += duty; account.Seconds += seconds.Value;
                        account.Trains += (int)trains; account.Cars += (int)cars; account.NightShifts += (int)nights;
                        account.Batches++;
                        account.LastSent = DateTime.UtcNow;
                    }
                    return Site.Json(new JsonObject { ["ok"] = true });
                }
            });

            app.MapPost("/api/railcom/disconnect", (HttpRequest request) =>
            {
                string token = Site.Bearer(request);
                lock (_lock)
                {
                    if (token == null || !_tokens.Remove(token)) return Site.Refuse(401, "That token isn't known.");
                    return Site.Json(new JsonObject { ["ok"] = true });
                }
            });

            app.MapGet("/me", () =>
            {
                var b = new StringBuilder("<table border=\"1\"><tr><th>Name</th><th>Miles</th><th>Hours on duty</th><th>Trains</th><th>Cars delivered</th><th>Night shifts</th><th>Batches</th><th>Games linked</th><th>Last sent (UTC)</th></tr>");
                lock (_lock)
                    foreach (var a in _accounts.Values.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase))
                        b.Append("<tr><td>").Append(Site.H(a.Name)).Append("</td><td>").Append(a.Miles.ToString("0.##", CultureInfo.InvariantCulture))
                            .Append("</td><td>").Append((a.DutySeconds / 3600).ToString("0.##", CultureInfo.InvariantCulture))
                            .Append("</td><td>").Append(a.Trains).Append("</td><td>").Append(a.Cars).Append("</td><td>").Append(a.NightShifts)
                            .Append("</td><td>").Append(a.Batches).Append("</td><td>").Append(_tokens.Values.Count(n => n == a.Name))
                            .Append("</td><td>").Append(a.LastSent?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "never").Append("</td></tr>");
                return Site.Page("Accounts and career stats", b.Append("</table>").ToString());
            });
        }

        private Account Of(HttpRequest request)
        {
            string token = Site.Bearer(request);
            return token != null && _tokens.TryGetValue(token, out string name) && _accounts.TryGetValue(name, out Account account) ? account : null;
        }
    }
}
