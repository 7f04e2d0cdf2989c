// Stand-in for the game's servers: the web services (server list, join codes, bug reports, design feed).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace VelteDor.Stubs.GameServer
{
    public sealed class BugReport
    {
        public int Id;
        public Guid AccountId;
        public string Username;
        public string Topic;
        public string Message;
        public string Log;
        public string ServerUrl;
        public string ClientVersion;
        public string Platform;
        public long CreatedMs;
        public bool IsRead;
    }

    /// <summary>HTTP endpoints under /api on the web port.</summary>
    public sealed class WebServices
    {
        private readonly GameServerHost _host;
        public WebServices(GameServerHost host)
        {
            _host = host;
        }

        /// <summary>"host:port" of a UDP game endpoint a join code can be introduced to (none in this stand-in unless set).</summary>
        public string UdpHostEndpoint { get; set; }

        /// <summary>The join code and address a published server answers to, or null when not published.</summary>
        internal (string code, string name, string[] tags, int players, int max, string url)? Published()
        {
            var st = _host.World.Settings;
            if (!st.Published || !st.Registered) return null;
            return (st.JoinCode, st.Name, st.TagList(), _host.World.SessionCount, st.MaxPlayers, string.IsNullOrEmpty(st.PublicUrl) ? _host.GameUrl : st.PublicUrl);
        }

        /// <summary>
        /// The UDP way into the same world, listed under its own code with no address: joining it takes
        /// an introduction. Null when not published or when the game has no UDP endpoint.
        /// </summary>
        internal (string code, string name, string[] tags, int players, int max)? PublishedUdp()
        {
            var pub = Published();
            string code = _host.World.Settings.UdpJoinCode;
            if (pub == null || string.IsNullOrEmpty(code) || string.IsNullOrEmpty(UdpHostEndpoint)) return null;
            return (code, pub.Value.name + " (UDP)", pub.Value.tags, pub.Value.players, pub.Value.max);
        }

        public async Task HandleAsync(HttpContext ctx)
        {
            string path = ctx.Request.Path.Value ?? "/";
            string verb = ctx.Request.Method;
            try
            {
                if (path == "/api/servers" && verb == "GET")
                {
                    var list = new JsonArray();
                    var pub = Published();
                    if (pub != null)
                    {
                        var p = pub.Value;
                        list.Add(new JsonObject { ["code"] = p.code, ["name"] = p.name, ["tags"] = new JsonArray(p.tags.Select(t => (JsonNode)t).ToArray()), ["method"] = "direct", ["players"] = p.players, ["maxPlayers"] = p.max, ["url"] = p.url });
                    }
                    var udp = PublishedUdp();
                    if (udp != null)
                    {
                        var u = udp.Value;
                        list.Add(new JsonObject { ["code"] = u.code, ["name"] = u.name, ["tags"] = new JsonArray(u.tags.Select(t => (JsonNode)t).ToArray()), ["method"] = "punch", ["players"] = u.players, ["maxPlayers"] = u.max, ["url"] = "" });
                    }
                    await Json(ctx, 200, new JsonObject { ["count"] = list.Count, ["servers"] = list });
                    return;
                }
                if (path == "/api/resolve" && verb == "GET")
                {
                    string code = Normalize(ctx.Request.Query["code"]);
                    var pub = Published();
                    var udp = PublishedUdp();
                    if (udp != null && code.Length > 0 && Normalize(udp.Value.code) == code)
                    {
                        // No address: the joiner asks the rendezvous to introduce it (JOIN code on UDP).
                        await Json(ctx, 200, new JsonObject { ["name"] = udp.Value.name, ["method"] = "punch", ["url"] = "", ["punchCode"] = udp.Value.code, ["gameSocketBound"] = true });
                        return;
                    }
                    if (pub == null || code.Length == 0 || Normalize(pub.Value.code) != code)
                    {
                        await Json(ctx, 404, new JsonObject { ["error"] = "unknown-code" });
                        return;
                    }
                    var p = pub.Value;
                    await Json(ctx, 200, new JsonObject { ["name"] = p.name, ["method"] = "direct", ["url"] = p.url, ["punchCode"] = "", ["gameSocketBound"] = true });
                    return;
                }
                if (path == "/api/bug-report" && verb == "POST")
                {
                    var acc = Bearer(ctx);
                    if (acc == null) { await Json(ctx, 401, new JsonObject { ["error"] = "Sign in to send a report." }); return; }
                    var body = await ReadJson(ctx);
                    var r = _host.World.AddReport(acc, Str(body, "topic"), Str(body, "message"), Str(body, "log"), Str(body, "serverUrl"), Str(body, "clientVersion"), Str(body, "platform"));
                    Log.Info("BugReport", $"#{r.Id} from {acc.Username}: [{r.Topic}] {r.Message} (log {r.Log.Length} chars)");
                    await Json(ctx, 200, new JsonObject { ["success"] = true, ["feedbackId"] = r.Id });
                    return;
                }
                if (path == "/api/fleet-feed" || path.StartsWith("/api/fleet-feed/", StringComparison.Ordinal))
                {
                    await FleetFeed(ctx, path.Substring("/api/fleet-feed".Length).Trim('/'), verb);
                    return;
                }
                await Json(ctx, 404, new JsonObject { ["error"] = "Not found: " + verb + " " + path });
            }
            catch (Exception ex)
            {
                Log.Warn("Web", $"{verb} {path} failed: {ex.Message}");
                await Json(ctx, 400, new JsonObject { ["error"] = ex.Message });
            }
        }

        private async Task FleetFeed(HttpContext ctx, string rest, string verb)
        {
            var acc = Bearer(ctx);
            if (acc == null) { await Json(ctx, 401, new JsonObject { ["error"] = "Your session has expired — sign in again." }); return; }
            var world = _host.World;
            string[] parts = rest.Length == 0 ? Array.Empty<string>() : rest.Split('/');

            if (parts.Length == 0 && verb == "GET")
            {
                int limit = int.TryParse(ctx.Request.Query["limit"], out var l) ? Math.Clamp(l, 1, 100) : 20;
                int offset = int.TryParse(ctx.Request.Query["offset"], out var o) ? Math.Max(0, o) : 0;
                int sort = int.TryParse(ctx.Request.Query["sort"], out var s) ? s : 0;
                var (entries, voted) = world.FeedPage(acc.Id, offset, limit, sort);
                await Json(ctx, 200, new JsonObject { ["entries"] = EntriesJson(entries), ["votedPostIds"] = new JsonArray(voted.Select(v => (JsonNode)v).ToArray()) });
                return;
            }
            if (parts.Length == 0 && verb == "POST")
            {
                var body = await ReadJson(ctx);
                var (ok, id, error) = world.SubmitDesign(acc.Id, acc.Username, Str(body, "dnaString"), Str(body, "description"), Str(body, "privacy"));
                if (!ok) { await Json(ctx, 400, new JsonObject { ["error"] = error }); return; }
                await Json(ctx, 200, new JsonObject { ["success"] = true, ["designId"] = id });
                return;
            }
            if (parts.Length == 1 && parts[0] == "saved" && verb == "GET")
            {
                await Json(ctx, 200, new JsonObject { ["entries"] = EntriesJson(world.SavedDesigns(acc.Id)) });
                return;
            }
            if (parts.Length == 1 && parts[0] == "mine" && verb == "GET")
            {
                var arr = new JsonArray();
                foreach (var d in world.MyDesigns(acc.Id))
                    arr.Add(new JsonObject { ["id"] = d.Id, ["name"] = d.Name, ["dnaString"] = d.Dna, ["comment"] = d.Description, ["isPublic"] = d.Published });
                await Json(ctx, 200, new JsonObject { ["designs"] = arr });
                return;
            }
            if (parts.Length >= 1 && int.TryParse(parts[0], out int designId))
            {
                string error;
                if (parts.Length == 1 && verb == "POST")
                {
                    var body = await ReadJson(ctx);
                    error = world.UpdateDesign(acc.Id, designId, Str(body, "name"), Str(body, "comment"), body?["isPublic"]?.GetValue<bool>() ?? false);
                    await Result(ctx, error, new JsonObject { ["success"] = true });
                    return;
                }
                if (parts.Length == 1 && verb == "DELETE")
                {
                    error = world.DeleteDesign(acc.Id, designId);
                    await Result(ctx, error, new JsonObject { ["success"] = true });
                    return;
                }
                if (parts.Length == 2 && parts[1] == "vote" && verb == "POST")
                {
                    var body = await ReadJson(ctx);
                    int value = body?["voteValue"]?.GetValue<int>() ?? 1;
                    error = world.VoteDesign(acc.Id, designId, value, out int score);
                    await Result(ctx, error, new JsonObject { ["success"] = true, ["newScore"] = score });
                    return;
                }
                if (parts.Length == 2 && parts[1] == "save" && verb == "POST")
                {
                    error = world.SaveFeedDesign(acc.Id, designId);
                    await Result(ctx, error, new JsonObject { ["success"] = true });
                    return;
                }
            }
            await Json(ctx, 404, new JsonObject { ["error"] = "Not found" });
        }

        private static JsonArray EntriesJson(IEnumerable<DesignRecord> designs)
        {
            var arr = new JsonArray();
            foreach (var d in designs)
                arr.Add(new JsonObject { ["id"] = d.Id, ["authorName"] = d.OwnerName, ["designName"] = d.Name, ["dnaString"] = d.Dna, ["moduleCount"] = VelteDor.Shared.Gameplay.ShipVisualDNA.DecodeModules(d.Dna ?? "").Count, ["weeklyAwards"] = d.Votes });
            return arr;
        }

        private static async Task Result(HttpContext ctx, string error, JsonObject ok)
        {
            if (error == null) await Json(ctx, 200, ok);
            else await Json(ctx, error.Contains("not found", StringComparison.OrdinalIgnoreCase) ? 404 : 400, new JsonObject { ["error"] = error });
        }

        private Account Bearer(HttpContext ctx)
        {
            string auth = ctx.Request.Headers["Authorization"].ToString();
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            return _host.Accounts.ValidateAccessToken(auth.Substring(7).Trim(), out _);
        }

        private static string Normalize(string code) => new string((code ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

        private static string Str(JsonNode node, string key)
        {
            try { return node?[key]?.GetValue<string>() ?? string.Empty; }
            catch { return node?[key]?.ToString() ?? string.Empty; }
        }

        private static async Task<JsonNode> ReadJson(HttpContext ctx)
        {
            using var reader = new StreamReader(ctx.Request.Body);
            string text = await reader.ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text);
        }

        private static async Task Json(HttpContext ctx, int status, JsonNode body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(body.ToJsonString());
        }
    }
}
