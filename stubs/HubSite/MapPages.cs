// Stands in for the hub web site's map pages: the list of maps with a form that makes a key, and
// one map's page with its latest state (trains, switches, the CTC machine, who is on air) and the
// forms that queue switch and CTC commands, written orders, cancels and dispatcher talk.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace HubSite
{
    internal sealed partial class Maps
    {
        private IResult ListPage()
        {
            var b = new StringBuilder("<table border=\"1\"><tr><th>Map</th><th>Community</th><th>Save</th><th>Key</th><th>Now</th></tr>");
            lock (_lock)
                foreach (var map in _byId.Values)
                    b.Append("<tr><td><a href=\"/c/").Append(map.Id).Append("\">").Append(Site.H(map.Name)).Append("</a></td><td>").Append(Site.H(map.Community))
                        .Append("</td><td>").Append(Site.H(map.Save ?? "(learnt on the first push)")).Append("</td><td><code>").Append(Site.H(map.Key))
                        .Append("</code></td><td>").Append(Standing(map)).Append("</td></tr>");
            b.Append("</table><h2>Make a map key</h2><form method=\"post\" action=\"/maps/new\"><input type=\"hidden\" name=\"back\" value=\"1\">" +
                "<p>Map name <input name=\"name\"> Community <input name=\"community\"> Save (optional) <input name=\"save\"></p>" +
                "<p><button type=\"submit\">Make key</button></p></form>");
            return Site.Page("Live maps", b.ToString());
        }

        private static string Standing(Map map)
        {
            if (map.PushedAt == null) return "never sent";
            int ago = (int)(DateTime.UtcNow - map.PushedAt.Value).TotalSeconds;
            return (map.State == null ? "no state yet" : map.Offline ? "offline" : ago > 60 ? "not heard from" : "LIVE") + ", last push " + ago + " s ago";
        }

        private IResult MapPage(string id, HttpContext context)
        {
            var b = new StringBuilder();
            Map map;
            lock (_lock)
            {
                if (!_byId.TryGetValue(id, out map)) return Site.Page("No such map", "");
                map.Viewers[context.Connection.RemoteIpAddress + " " + context.Request.Headers.UserAgent] = DateTime.UtcNow;
                var state = map.State;
                b.Append("<p>Community: ").Append(Site.H(map.Community)).Append(" · Save: ").Append(Site.H(map.Save ?? "(learnt on the first push)"))
                    .Append(" · Key: <code>").Append(Site.H(map.Key)).Append("</code></p><p>").Append(Standing(map)).Append(" · watching: ").Append(Watching(map));
                if (state != null) b.Append(" · railroad ").Append(Site.H(Site.Text(state, "name"))).Append(", ").Append(Site.H(Site.Text(state, "day"))).Append(' ').Append(Site.H(Site.Text(state, "clock")));
                b.Append("</p><p>The game allows: switches and signals ").Append(YesNo(map.Control)).Append(" · hears the radio ").Append(YesNo(map.Hears))
                    .Append(" · talk ").Append(YesNo(map.TalkOn)).Append(" · orders ").Append(YesNo(map.OrdersOn)).Append(" · CTC machine ").Append(YesNo(map.Ctc))
                    .Append(" · ").Append(map.Polls > 0 ? "waiting for commands now" : "not waiting for commands")
                    .Append(map.PolledAt != null ? " (last asked " + (int)(DateTime.UtcNow - map.PolledAt.Value).TotalSeconds + " s ago)" : "").Append("</p>");
                string back = "<input type=\"hidden\" name=\"back\" value=\"1\">";
                string by = " by <input name=\"by\" value=\"Dispatcher\" size=\"10\">";

                var onAir = state?["ra"] as JsonObject;
                if (onAir != null)
                {
                    var names = onAir["on"] as JsonArray;
                    b.Append("<h2>Radio</h2><p>Channel ").Append(Site.Number(onAir, "ch")).Append(' ').Append(Site.H(Site.Text(onAir, "cn"))).Append(": on air ")
                        .Append(names != null ? (names.Count == 0 ? "nobody" : Site.H(string.Join(", ", names.Select(n => n?.ToString())))) : Site.Number(onAir, "n") + " people").Append("</p>");
                }
                if (map.Heard.Count > 0) b.Append("<p>Heard lately: ").Append(Site.H(string.Join(" · ", map.Heard))).Append("</p>");

                var trains = state?["trains"] as JsonArray;
                b.Append("<h2>Trains</h2><table border=\"1\"><tr><th>No.</th><th>Train</th><th>mph</th><th>Mode</th><th>Cars</th><th>Feet</th><th>To</th><th>Crew</th></tr>");
                foreach (var t in trains?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
                {
                    long train = Site.Number(t, "i") ?? 0;
                    b.Append("<tr><td>").Append(train).Append("</td><td>").Append(Site.H(Site.Text(t, "n"))).Append("</td><td>")
                        .Append(map.Speeds.TryGetValue(train, out long mph) ? mph : Site.Number(t, "s")).Append("</td><td>").Append(Site.H(Site.Text(t, "m")))
                        .Append("</td><td>").Append(Site.Number(t, "c")).Append("</td><td>").Append(Site.Number(t, "ft")).Append("</td><td>").Append(Site.H(Site.Text(t, "to")))
                        .Append("</td><td>").Append(Site.H(Site.Text(t, "cw"))).Append("</td></tr>");
                }
                b.Append("</table>");

                string thrown = Site.Text(state, "sw") ?? "";
                var switches = map.Track?["sw"] as JsonArray;
                double scale = Site.Real(map.Track, "scale") is double s && s > 0 ? s : 1;
                b.Append("<h2>Switches</h2><table border=\"1\"><tr><th>No.</th><th>x, z</th><th>CTC</th><th>Now</th><th>Set</th></tr>");
                for (int i = 0; i < Math.Max(thrown.Length, switches?.Count ?? 0); i++)
                {
                    var row = switches != null && i < switches.Count ? switches[i] as JsonArray : null;
                    b.Append("<tr><td>").Append(i).Append("</td><td>").Append(row != null ? Place(row, scale) : "").Append("</td><td>")
                        .Append(row != null && row.Count > 2 && row[2]?.ToString() == "1" ? "yes" : "").Append("</td><td>")
                        .Append(i < thrown.Length ? (thrown[i] == '1' ? "reversed" : "normal") : "?").Append("</td><td>");
                    foreach (var to in new[] { "normal", "reversed" })
                        b.Append("<form method=\"post\" action=\"/c/").Append(map.Id).Append("/switch\" style=\"display:inline\">").Append(back)
                            .Append("<input type=\"hidden\" name=\"sw\" value=\"").Append(i).Append("\"><input type=\"hidden\" name=\"to\" value=\"").Append(to)
                            .Append("\"><button type=\"submit\">").Append(to).Append("</button></form> ");
                    b.Append("</td></tr>");
                }
                b.Append("</table><form method=\"post\" action=\"/c/").Append(map.Id).Append("/switch\">").Append(back)
                    .Append("<p>Switch no. <input name=\"sw\" size=\"4\"> to <select name=\"to\"><option>normal</option><option>reversed</option></select>").Append(by)
                    .Append(" <button type=\"submit\">Set</button></p></form>");

                var ctc = map.Track?["ctc"] as JsonObject;
                var interlockings = ctc?["il"] as JsonArray;
                var columns = ctc?["col"] as JsonArray;
                string levers = Site.Text(state, "ck") ?? "";
                b.Append("<h2>CTC machine</h2><table border=\"1\"><tr><th>Column</th><th>Interlocking</th><th>Switch</th><th>Signals</th><th>Levers now</th></tr>");
                for (int i = 0; columns != null && i < columns.Count; i++)
                {
                    var col = columns[i] as JsonArray;
                    if (col == null || col.Count < 3) continue;
                    long il = col[0] is JsonValue v && v.TryGetValue(out long n) ? n : -1;
                    var named = interlockings != null && il >= 0 && il < interlockings.Count ? interlockings[(int)il] as JsonArray : null;
                    b.Append("<tr><td>").Append(i).Append("</td><td>").Append(Site.H(named != null && named.Count > 1 ? named[1]?.ToString() : "")).Append("</td><td>")
                        .Append(Site.H(col[1]?.ToString())).Append("</td><td>").Append(Site.H(col[2]?.ToString())).Append("</td><td>")
                        .Append(Site.H(i * 2 + 1 < levers.Length ? levers.Substring(i * 2, 2) : "")).Append("</td></tr>");
                }
                b.Append("</table><form method=\"post\" action=\"/c/").Append(map.Id).Append("/code\">").Append(back)
                    .Append("<p>Code column <input name=\"code\" size=\"4\"> signals <select name=\"sig\"><option value=\"\">as they are</option><option>stop</option><option>left</option><option>right</option></select>")
                    .Append(" switch <select name=\"set\"><option value=\"\">as it is</option><option>normal</option><option>reversed</option></select>").Append(by)
                    .Append(" <button type=\"submit\">Code</button></p></form>");

                b.Append("<h2>Written orders</h2><table border=\"1\"><tr><th>No.</th><th>To</th><th>Order</th><th>Now</th><th>Got it</th><th></th></tr>");
                foreach (var order in map.Orders.Values)
                {
                    var command = map.Commands.First(c => c.Id == order.Command);
                    b.Append("<tr><td>").Append(order.Number).Append("</td><td>").Append(Site.H(order.To)).Append("</td><td>").Append(Site.H(order.Text)).Append("</td><td>")
                        .Append(order.Cancelled ? "cancelled" : Result(command)).Append("</td><td>").Append(Site.H(string.Join(", ", order.AckedBy))).Append("</td><td>");
                    if (!order.Cancelled)
                        b.Append("<form method=\"post\" action=\"/c/").Append(map.Id).Append("/cancel\">").Append(back).Append("<input type=\"hidden\" name=\"order\" value=\"")
                            .Append(order.Number).Append("\"><button type=\"submit\">Cancel</button></form>");
                    b.Append("</td></tr>");
                }
                b.Append("</table><form method=\"post\" action=\"/c/").Append(map.Id).Append("/order\">").Append(back).Append("<p>To train <select name=\"train\"><option value=\"\">all trains</option>");
                foreach (var t in trains?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
                    b.Append("<option value=\"").Append(Site.Number(t, "i")).Append("\">").Append(Site.H(Site.Text(t, "n"))).Append("</option>");
                b.Append("</select> addressed as <input name=\"to\" size=\"12\"></p><p><textarea name=\"text\" rows=\"3\" cols=\"60\"></textarea></p><p>").Append(by)
                    .Append(" <button type=\"submit\">Send order</button></p></form>");

                b.Append("<h2>Talk on the radio</h2><form method=\"post\" action=\"/c/").Append(map.Id).Append("/talk\" enctype=\"multipart/form-data\">").Append(back)
                    .Append("<p>WAV file <input type=\"file\" name=\"file\"> or its path here <input name=\"path\" size=\"30\"></p><p>").Append(by)
                    .Append(" <button type=\"submit\">Talk</button></p></form>");

                b.Append("<h2>Commands</h2><table border=\"1\"><tr><th>Id</th><th>What</th><th>By</th><th>Queued (UTC)</th><th>Now</th></tr>");
                foreach (var command in Enumerable.Reverse(map.Commands))
                    b.Append("<tr><td>").Append(command.Id).Append("</td><td>").Append(Site.H(command.What)).Append("</td><td>").Append(Site.H(Site.Text(command.Body, "by")))
                        .Append("</td><td>").Append(command.Queued.ToString("HH:mm:ss", CultureInfo.InvariantCulture)).Append("</td><td>").Append(Result(command)).Append("</td></tr>");
                b.Append("</table>");

                b.Append("<h2>Save</h2><form method=\"post\" action=\"/c/").Append(map.Id).Append("/save\">").Append(back)
                    .Append("<p>This map is for the save <input name=\"save\" value=\"").Append(Site.H(map.Save)).Append("\"> <button type=\"submit\">Change</button> (empty: the next game to send names it)</p></form>");
            }
            return Site.Page(map.Name, b.ToString());
        }

        private static string YesNo(bool? flag)
        {
            return flag == null ? "?" : flag.Value ? "yes" : "no";
        }

        private static string Place(JsonArray row, double scale)
        {
            double x = row.Count > 1 && row[0] is JsonValue a && a.TryGetValue(out double ax) ? ax / scale : double.NaN;
            double z = row.Count > 1 && row[1] is JsonValue c && c.TryGetValue(out double cz) ? cz / scale : double.NaN;
            return x.ToString("0", CultureInfo.InvariantCulture) + ", " + z.ToString("0", CultureInfo.InvariantCulture);
        }

        private static string Result(Command command)
        {
            if (command.Ok == null) return "waiting for the game";
            return Site.H((command.Ok.Value ? "done" : "refused: " + command.Reason) + (command.At != null ? " (" + command.At + ")" : ""));
        }
    }
}
