// Stands in for the hub web site's live maps: keys made for a map, the pushes a host's game sends
// (latest state, track, details, moves and radio kept), and the control long poll that hands the
// game the commands, written orders and dispatcher talk queued on the map's page, and takes back
// what was done and which orders were acknowledged. All of it is kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using VoiceRadio.Hub;

namespace HubSite
{
    internal sealed partial class Maps
    {
        private const int PollSeconds = 25;
        private const int MostPerAnswer = 20;
        private const double PieceSeconds = 0.2;
        // Talk runs this far ahead of real time, so the game's player never waits on the next poll.
        private const double LeadSeconds = 0.6;

        private sealed class Command
        {
            internal long Id;
            internal string What;
            internal JsonObject Body;
            internal DateTime Queued;
            internal bool? Ok;
            internal string Reason;
            internal string At;
        }

        private sealed class Order
        {
            internal int Number;
            internal long Command;
            internal string To;
            internal string Text;
            internal bool Cancelled;
            internal readonly List<string> AckedBy = new List<string>();
        }

        private struct Piece
        {
            internal long Number;
            internal string Audio;   // null on the silent piece that ends a talk
            internal string Talk;
            internal DateTime At;
        }

        private sealed class Spoken
        {
            internal string Name;
            internal long End;
        }

        private sealed class Map
        {
            internal string Id, Key, Name, Community, Save;
            internal JsonNode State, Track, Details, Moves, Radio;
            internal DateTime? PushedAt, PolledAt;
            internal bool Offline;
            internal int? TrackVersion;
            internal bool? Control, Hears, TalkOn, OrdersOn, Ctc;
            internal int Polls;
            internal readonly Dictionary<long, long> Speeds = new Dictionary<long, long>();
            internal readonly List<Command> Commands = new List<Command>();
            internal long NextCommand = 1;
            // Order numbers run across every map, as the game keeps its orders by number.
            internal static int NextOrder = 1;
            internal readonly SortedDictionary<int, Order> Orders = new SortedDictionary<int, Order>();
            // Piece numbers start from the clock, as the game's own radio pieces do.
            internal long LastPiece = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            internal DateTime TalkFree = DateTime.MinValue;
            internal int NextTalk = 1;
            internal readonly List<Piece> Pieces = new List<Piece>();
            internal readonly Dictionary<string, Spoken> Talks = new Dictionary<string, Spoken>();
            internal readonly List<string> Heard = new List<string>();
            internal readonly Dictionary<string, DateTime> Viewers = new Dictionary<string, DateTime>();
            internal TaskCompletionSource Changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            /// <summary>Ends every waiting poll's wait, so each looks again at what is queued.</summary>
            internal void Wake()
            {
                var changed = Changed;
                Changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                changed.TrySetResult();
            }
        }

        private readonly object _lock = new object();
        private readonly Dictionary<string, Map> _byKey = new Dictionary<string, Map>(StringComparer.Ordinal);
        private readonly Dictionary<string, Map> _byId = new Dictionary<string, Map>(StringComparer.Ordinal);

        internal void Routes(WebApplication app)
        {
            app.MapPost("/api/maps/push", Push);
            app.MapPost("/api/maps/control", Control);
            app.MapGet("/maps", ListPage);
            app.MapPost("/maps/new", MakeKey);
            app.MapGet("/c/{id}", MapPage);
            app.MapPost("/c/{id}/switch", (string id, HttpRequest r) => Queue(id, r, Switch));
            app.MapPost("/c/{id}/code", (string id, HttpRequest r) => Queue(id, r, Code));
            app.MapPost("/c/{id}/order", (string id, HttpRequest r) => Queue(id, r, WrittenOrder));
            app.MapPost("/c/{id}/cancel", (string id, HttpRequest r) => Queue(id, r, Cancel));
            app.MapPost("/c/{id}/talk", (string id, HttpRequest r) => Queue(id, r, Speak));
            app.MapPost("/c/{id}/save", (string id, HttpRequest r) => Queue(id, r, ChangeSave));
            app.MapPost("/c/{id}/command", RawCommand);
        }

        // ----- keys -----

        private async Task<IResult> MakeKey(HttpRequest request)
        {
            var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
            string name = form?["name"].ToString().Trim() ?? "";
            if (name.Length == 0) return Site.Refuse(400, "A map needs a name.");
            string community = form["community"].ToString().Trim();
            string save = form["save"].ToString().Trim();
            var map = new Map
            {
                Key = "rhm_" + Site.Random(Site.Letters + "_-", 32),
                Name = name,
                Community = community.Length > 0 ? community : "Our community",
                Save = save.Length > 0 ? save : null,
            };
            lock (_lock)
            {
                do map.Id = Site.Random("abcdefghijkmnpqrstuvwxyz23456789", 8); while (_byId.ContainsKey(map.Id));
                _byKey[map.Key] = map;
                _byId[map.Id] = map;
            }
            if (form["back"] == "1") return Results.Redirect("/c/" + map.Id);
            return Site.Json(new JsonObject { ["ok"] = true, ["key"] = map.Key, ["id"] = map.Id, ["page"] = "/c/" + map.Id });
        }

        private Map Of(HttpRequest request)
        {
            string key = Site.Bearer(request);
            return key != null && _byKey.TryGetValue(key, out Map map) ? map : null;
        }

        // What HubMaps.Finished reads: ok, the save the map is for, who is watching, the track
        // version kept, and the map's name, community and page.
        private static JsonObject Answer(Map map, bool ok)
        {
            var answer = new JsonObject
            {
                ["ok"] = ok,
                ["save"] = map.Save,
                ["watching"] = Watching(map),
                ["track"] = map.TrackVersion,
                ["map"] = new JsonObject { ["name"] = map.Name, ["community"] = map.Community, ["page"] = "/c/" + map.Id },
            };
            if (!ok) answer["reason"] = "This map is for the save \"" + map.Save + "\".";
            return answer;
        }

        private static int Watching(Map map)
        {
            var since = DateTime.UtcNow.AddMinutes(-1);
            return map.Viewers.Values.Count(at => at >= since);
        }

        // ----- the push -----

        private async Task<IResult> Push(HttpRequest request)
        {
            var body = await Site.ReadJson(request);
            lock (_lock)
            {
                var map = Of(request);
                if (map == null) return Site.Refuse(401, "That map key isn't known.");
                if (body == null) return Site.Refuse(400, "That isn't JSON.");
                // The first save named is the one the map is for; another save is refused.
                string save = Site.Text(body, "save");
                if (!string.IsNullOrEmpty(save))
                {
                    if (map.Save == null) map.Save = save;
                    else if (!HubMapWire.SameSave(map.Save, save)) return Site.Json(Answer(map, false), 409);
                }
                bool offline = Site.Flag(body, "offline") == true;
                if (body["state"] is JsonObject state)
                {
                    map.State = state;
                    map.Speeds.Clear();
                    map.Offline = offline || Site.Flag(state, "online") == false;
                }
                else if (offline) map.Offline = true;
                if (body["track"] is JsonObject track) { map.Track = track; map.TrackVersion = (int?)Site.Number(track, "version"); }
                if (body["details"] is JsonObject details) map.Details = details;
                if (body["moves"] is JsonObject moves)
                {
                    map.Moves = moves;
                    // Speeds are [[car, mph], ...]; a train is named by its lead's number.
                    if (moves["s"] is JsonArray speeds)
                        foreach (var s in speeds.OfType<JsonArray>())
                            if (s.Count >= 2 && s[0] is JsonValue car && s[1] is JsonValue mph && car.TryGetValue(out long c) && mph.TryGetValue(out long m))
                                map.Speeds[c] = m;
                }
                if (body["radio"] is JsonObject radio)
                {
                    map.Radio = radio;
                    if (radio["talks"] is JsonObject talks)
                        foreach (var talk in talks)
                            map.Heard.Add(DateTime.UtcNow.ToString("HH:mm:ss") + " " + (Site.Text(talk.Value, "name") ?? "someone") + (Site.Flag(talk.Value, "end") == true ? " (let go)" : ""));
                    if (map.Heard.Count > 20) map.Heard.RemoveRange(0, map.Heard.Count - 20);
                }
                map.Control = Site.Flag(body, "control") ?? map.Control;
                map.Hears = Site.Flag(body, "hears") ?? map.Hears;
                map.TalkOn = Site.Flag(body, "talk") ?? map.TalkOn;
                map.OrdersOn = Site.Flag(body, "orders") ?? map.OrdersOn;
                map.PushedAt = DateTime.UtcNow;
                return Site.Json(Answer(map, true));
            }
        }

        // ----- the control long poll -----

        private async Task<IResult> Control(HttpRequest request, CancellationToken aborted)
        {
            var body = await Site.ReadJson(request);
            Map map;
            long after, heard;
            bool talk;
            lock (_lock)
            {
                map = Of(request);
                if (map == null) return Site.Refuse(401, "That map key isn't known.");
                if (body == null) return Site.Refuse(400, "That isn't JSON.");
                string save = Site.Text(body, "save");
                if (map.Save != null && !string.IsNullOrEmpty(save) && !HubMapWire.SameSave(map.Save, save))
                    return Site.Refuse(409, "This map is for the save \"" + map.Save + "\".");
                map.Control = Site.Flag(body, "control") ?? map.Control;
                map.Ctc = Site.Flag(body, "ctc") == true;
                map.TalkOn = Site.Flag(body, "talk") ?? map.TalkOn;
                map.OrdersOn = Site.Flag(body, "orders") ?? map.OrdersOn;
                map.PolledAt = DateTime.UtcNow;
                TakeDone(map, body["done"] as JsonArray);
                TakeAcks(map, body["acks"] as JsonArray);
                after = Site.Number(body, "after") ?? 0;
                talk = Site.Flag(body, "talk") == true;
                heard = Site.Number(body, "heard") ?? -1;
                map.Polls++;
            }
            var ends = DateTime.UtcNow.AddSeconds(PollSeconds);
            try
            {
                while (true)
                {
                    Task wake;
                    TimeSpan wait;
                    lock (_lock)
                    {
                        var now = DateTime.UtcNow;
                        var answer = ControlAnswer(map, after, talk, heard, now, now >= ends, out DateTime next);
                        if (answer != null) return Site.Json(answer);
                        wake = map.Changed.Task;
                        wait = (next < ends ? next : ends) - now;
                    }
                    await Task.WhenAny(wake, Task.Delay(wait < TimeSpan.FromMilliseconds(10) ? TimeSpan.FromMilliseconds(10) : wait, aborted));
                    // The game gave up on this poll (it stopped or restarted it): nobody reads an answer.
                    if (aborted.IsCancellationRequested) return Results.Empty;
                }
            }
            finally { lock (_lock) map.Polls--; }
        }

        // The answer once there is something to hand out or the wait is over; else null, with
        // the time the next piece of talk comes due.
        private static JsonObject ControlAnswer(Map map, long after, bool talk, long heard, DateTime now, bool over, out DateTime next)
        {
            next = DateTime.MaxValue;
            var commands = new JsonArray();
            foreach (var command in map.Commands)
                if (command.Id > after && command.Ok == null && commands.Count < MostPerAnswer) commands.Add(command.Body.DeepClone());
            JsonObject spoken = null;
            bool news = false;
            if (talk)
            {
                // The talk stands at the piece before the first not yet due.
                long last = map.LastPiece;
                foreach (var piece in map.Pieces)
                    if (piece.At > now) { if (piece.At < next) next = piece.At; last = Math.Min(last, piece.Number - 1); }
                var pieces = new JsonArray();
                var talks = new JsonObject();
                foreach (var piece in map.Pieces)
                {
                    if (heard < 0 || piece.Number <= heard || piece.Number > last) continue;
                    pieces.Add(new JsonArray(piece.Number, piece.Audio, piece.Talk));
                    talks[piece.Talk] = new JsonObject { ["name"] = map.Talks[piece.Talk].Name, ["end"] = map.Talks[piece.Talk].End <= last };
                }
                // A game that has no place in the talk yet (or one past what is here) learns where
                // it stands at once, and hears from the next piece on.
                news = pieces.Count > 0 || heard < 0 || heard > last;
                spoken = new JsonObject { ["pieces"] = pieces, ["talks"] = talks, ["last"] = last };
            }
            if (commands.Count == 0 && !news && !over) return null;
            var answer = new JsonObject { ["ok"] = true, ["commands"] = commands };
            if (spoken != null) answer["talk"] = spoken;
            return answer;
        }

        private static void TakeDone(Map map, JsonArray done)
        {
            if (done == null) return;
            foreach (var d in done.OfType<JsonObject>())
            {
                var command = map.Commands.FirstOrDefault(c => c.Id == Site.Number(d, "id"));
                if (command == null || command.Ok != null) continue;
                command.Ok = Site.Flag(d, "ok") == true;
                command.Reason = Site.Text(d, "reason");
                command.At = Site.Text(d, "at");
                long? cancel = Site.Number(command.Body, "cancel");
                if (command.Ok == true && cancel != null && map.Orders.TryGetValue((int)cancel, out Order order)) order.Cancelled = true;
            }
        }

        private static void TakeAcks(Map map, JsonArray acks)
        {
            if (acks == null) return;
            foreach (var a in acks.OfType<JsonObject>())
                if (Site.Number(a, "n") is long n && map.Orders.TryGetValue((int)n, out Order order))
                {
                    string by = Site.Text(a, "by") ?? "";
                    if (!order.AckedBy.Contains(by)) order.AckedBy.Add(by);
                }
        }

        // ----- queued by hand -----

        /// <summary>
        /// Runs one of the page's forms (or the same fields from curl) against the map. A form
        /// from the page carries back=1 and returns to the page; curl gets JSON.
        /// </summary>
        private async Task<IResult> Queue(string id, HttpRequest request, Func<Map, IFormCollection, string> act)
        {
            var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
            string problem;
            var answer = new JsonObject { ["ok"] = true };
            lock (_lock)
            {
                if (!_byId.TryGetValue(id, out Map map)) return Site.Refuse(404, "No such map.");
                long command = map.NextCommand;
                int order = Map.NextOrder;
                try { problem = act(map, form); }
                catch (Exception e) { problem = e.Message; }
                if (problem == null) map.Wake();
                if (map.NextCommand > command) answer["id"] = command;
                if (Map.NextOrder > order) answer["order"] = order;
            }
            if (form["back"] == "1")
                return problem == null ? Results.Redirect("/c/" + id) : Site.Page("Not queued", "<p>" + Site.H(problem) + "</p><p><a href=\"/c/" + Site.H(id) + "\">Back to the map</a></p>");
            if (problem != null) return Site.Refuse(400, problem);
            return Site.Json(answer);
        }

        private static string By(IFormCollection form)
        {
            string by = form["by"].ToString().Trim();
            return by.Length > 0 ? by : "Dispatcher";
        }

        private static Command Add(Map map, string what, JsonObject body)
        {
            var command = new Command { Id = map.NextCommand++, What = what, Body = body, Queued = DateTime.UtcNow };
            body["id"] = command.Id;
            map.Commands.Add(command);
            return command;
        }

        // The track version the map shows, so a game whose track changed since refuses the command.
        private static void Version(Map map, JsonObject body)
        {
            long? version = Site.Number(map.State, "track") ?? map.TrackVersion;
            if (version != null) body["tv"] = version;
        }

        private static string Switch(Map map, IFormCollection form)
        {
            string to = form["to"].ToString();
            if (!int.TryParse(form["sw"], out int index) || index < 0) return "Name a switch by its number.";
            if (to != "normal" && to != "reversed") return "A switch goes to normal or reversed.";
            var body = new JsonObject { ["sw"] = index, ["to"] = to, ["by"] = By(form) };
            Version(map, body);
            Add(map, "switch " + index + " to " + to, body);
            return null;
        }

        private static string Code(Map map, IFormCollection form)
        {
            string sig = form["sig"].ToString(), set = form["set"].ToString();
            if (sig.Length == 0) sig = null;
            if (set.Length == 0) set = null;
            if (!int.TryParse(form["code"], out int column) || column < 0) return "Name a CTC column by its number.";
            if (!HubMapWire.ReadCode(sig, set, out _, out _)) return "Code signals stop, left or right, and the switch normal or reversed.";
            var body = new JsonObject { ["code"] = column, ["by"] = By(form) };
            if (sig != null) body["sig"] = sig;
            if (set != null) body["set"] = set;
            Version(map, body);
            Add(map, "code column " + column + (sig != null ? ", signals " + sig : "") + (set != null ? ", switch " + set : ""), body);
            return null;
        }

        private static string WrittenOrder(Map map, IFormCollection form)
        {
            string text = form["text"].ToString().Trim(), to = form["to"].ToString().Trim();
            if (text.Length == 0) return "An order needs words.";
            int number = Map.NextOrder++;
            var body = new JsonObject { ["order"] = number, ["text"] = text, ["by"] = By(form) };
            if (int.TryParse(form["train"], out int train)) body["train"] = train;
            if (to.Length > 0) body["to"] = to;
            var command = Add(map, "order " + number, body);
            map.Orders[number] = new Order { Number = number, Command = command.Id, To = to.Length > 0 ? to : body["train"] != null ? "train " + train : "All trains", Text = text };
            return null;
        }

        private static string Cancel(Map map, IFormCollection form)
        {
            if (!int.TryParse(form["order"], out int number) || !map.Orders.ContainsKey(number)) return "There is no such order.";
            Add(map, "cancel order " + number, new JsonObject { ["cancel"] = number });
            return null;
        }

        // A WAV file named by path or sent along becomes one talk, spoken from when the one before
        // it ends, a piece every 0.2 s.
        private static string Speak(Map map, IFormCollection form)
        {
            var file = form.Files["file"];
            string path = form["path"].ToString().Trim();
            byte[] wav;
            if (file != null && file.Length > 0)
                using (var stream = new System.IO.MemoryStream()) { file.CopyTo(stream); wav = stream.ToArray(); }
            else if (path.Length > 0) wav = System.IO.File.ReadAllBytes(path);
            else return "Send a WAV file, or name one with path.";
            var audio = Talk.Pieces(wav);
            var now = DateTime.UtcNow;
            map.Pieces.RemoveAll(p => p.At < now.AddMinutes(-5));
            string talk = map.Id + "-" + map.NextTalk++;
            var start = map.TalkFree > now ? map.TalkFree : now;
            for (int i = 0; i < audio.Count; i++)
            {
                var at = start.AddSeconds(i * PieceSeconds - LeadSeconds);
                map.Pieces.Add(new Piece { Number = ++map.LastPiece, Audio = audio[i], Talk = talk, At = at < now ? now : at });
            }
            var ends = start.AddSeconds(audio.Count * PieceSeconds);
            map.Pieces.Add(new Piece { Number = ++map.LastPiece, Audio = null, Talk = talk, At = ends });
            map.Talks[talk] = new Spoken { Name = By(form), End = map.LastPiece };
            map.TalkFree = ends;
            return null;
        }

        // The page's way of pointing a map at another save; left empty, the next push teaches it.
        private static string ChangeSave(Map map, IFormCollection form)
        {
            string save = form["save"].ToString().Trim();
            map.Save = save.Length > 0 ? save : null;
            return null;
        }

        // Any command as JSON, queued as it is with the next id: for what the forms don't make.
        private async Task<IResult> RawCommand(string id, HttpRequest request)
        {
            var body = await Site.ReadJson(request);
            if (body == null) return Site.Refuse(400, "That isn't a JSON object.");
            lock (_lock)
            {
                if (!_byId.TryGetValue(id, out Map map)) return Site.Refuse(404, "No such map.");
                var command = Add(map, "as sent: " + body.ToJsonString(), body);
                map.Wake();
                return Site.Json(new JsonObject { ["ok"] = true, ["id"] = command.Id });
            }
        }
    }
}
