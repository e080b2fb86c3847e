// Stands in for the hub web site that src/VoiceRadio/Hub talks to: a small local web server that
// keeps everything in memory. It answers the account link and career stats calls
// (HubLink.cs) and the live map calls (HubMaps.cs, HubMapWire.cs), and its plain
// HTML pages approve link codes, make map keys, show a map's state and queue dispatchers' commands,
// orders and talk. The mod finds it through RAILCOM_HUB_SITE.
//
//     dotnet run --project stubs/HubSite -- --urls http://127.0.0.1:5080
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace HubSite
{
    public static class Site
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>The site with its routes, not yet started. Without --urls it listens on 127.0.0.1:5080.</summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (!args.Any(a => a.StartsWith("--urls", StringComparison.Ordinal)) &&
                string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ASPNETCORE_URLS")))
                builder.WebHost.UseUrls("http://127.0.0.1:5080");
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            var accounts = new Accounts();
            var maps = new Maps();
            app.MapGet("/", () => Page("Hub site (stand-in)",
                "<p><a href=\"/link\">Link a game</a> · <a href=\"/me\">Accounts and career stats</a> · <a href=\"/maps\">Live maps</a></p>"));
            accounts.Routes(app);
            maps.Routes(app);
            return app;
        }

        // ----- shared helpers -----

        internal static IResult Page(string title, string body)
        {
            return Results.Content("<!doctype html><html><head><meta charset=\"utf-8\"><title>" + H(title) + "</title></head><body><h1>" +
                H(title) + "</h1>" + body + "<p><a href=\"/\">Home</a></p></body></html>", "text/html; charset=utf-8");
        }

        internal static string H(object text)
        {
            return WebUtility.HtmlEncode(text == null ? "" : text.ToString());
        }

        // Quotes and accents as they are, so an answer reads plainly under curl.
        private static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        internal static IResult Json(JsonNode body, int status = 200)
        {
            return Results.Text(body.ToJsonString(Plain), "application/json", Encoding.UTF8, status);
        }

        internal static IResult Refuse(int status, string reason)
        {
            return Json(new JsonObject { ["ok"] = false, ["reason"] = reason }, status);
        }

        /// <summary>The JSON object in the request body, gunzipped when it says gzip; null when it isn't one.</summary>
        internal static async Task<JsonObject> ReadJson(HttpRequest request)
        {
            Stream body = request.Body;
            if (string.Equals(request.Headers.ContentEncoding, "gzip", StringComparison.OrdinalIgnoreCase))
                body = new GZipStream(body, CompressionMode.Decompress);
            try
            {
                using (var reader = new StreamReader(body, Encoding.UTF8))
                    return JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject;
            }
            catch (Exception) { return null; }
        }

        internal static string Bearer(HttpRequest request)
        {
            string value = request.Headers.Authorization;
            return value != null && value.StartsWith("Bearer ", StringComparison.Ordinal) ? value.Substring(7).Trim() : null;
        }

        internal static string Random(string chars, int length)
        {
            return RandomNumberGenerator.GetString(chars, length);
        }

        internal const string Letters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        internal static string Text(JsonNode node, string name)
        {
            var value = node?[name] as JsonValue;
            return value != null && value.TryGetValue(out string text) ? text : null;
        }

        // Read from the JSON text, so a number parsed from a request and one this site put in read alike.
        internal static long? Number(JsonNode node, string name)
        {
            double real = Real(node, name);
            return real == Math.Floor(real) && Math.Abs(real) < 1e15 ? (long)real : null;
        }

        internal static bool? Flag(JsonNode node, string name)
        {
            var value = node?[name] as JsonValue;
            return value != null && value.TryGetValue(out bool flag) ? flag : null;
        }

        internal static double Real(JsonNode node, string name)
        {
            var value = node?[name] as JsonValue;
            return value != null && value.GetValueKind() == JsonValueKind.Number &&
                double.TryParse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double real) ? real : double.NaN;
        }
    }
}
