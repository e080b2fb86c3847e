/*
 * Builds the bodies the map uploads over HTTP and picks single answers out of the server's
 * replies. Part turns a JSON string into a file part, gzipped or not, and Multipart writes the
 * plain fields first, then the file parts, each framed by a boundary from NewBoundary. The reply
 * readers search the raw text with regexes instead of parsing JSON, so each returns the first
 * match found anywhere in the reply. Fnv and Mix give an int that changes when the data changes;
 * News.Write, for one, folds its sequence and item count in with Mix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Briritor.LiveMap
{
    // What travels over HTTP - framing and small parsing, no game or UI types.
    internal static class Protocol
    {
        /// <summary>
        /// One file in a multipart body: Data goes out byte for byte after its headers.
        /// </summary>
        internal sealed class FilePart
        {
            internal string Name;
            internal string FileName;
            internal string ContentType;
            internal byte[] Data;
        }

        private static readonly Regex OkPattern = new Regex("\"ok\"\\s*:\\s*true");
        private static readonly Regex TrackPattern = new Regex("\"track\"\\s*:\\s*(-?\\d+)");
        /// <summary>
        /// The capture lets backslash escapes through, so an escaped quote inside the reason
        /// doesn't end the match.
        /// </summary>
        private static readonly Regex ReasonPattern = new Regex("\"reason\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");

        // Why the server refused an accepted write - a word, not a prose line.
        private static readonly Regex RefusedPattern = new Regex("\"refused\"\\s*:\\s*\"([a-z]{1,20})\"");
        /// <summary>
        /// Only lowercase letters, digits and hyphens, 1 to 90 of them, are accepted; any other
        /// railroad value reads as null.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex RailroadPattern =
            new System.Text.RegularExpressions.Regex("\"railroad\"\\s*:\\s*\"([a-z0-9-]{1,90})\"");

        internal static FilePart Part(string kind, string json, bool compress)
        {
            byte[] raw = Encoding.UTF8.GetBytes(json);
            // For kind "state", compressing gives "state.json.gz" as application/gzip; otherwise
            // "state.json" as application/json.
            return compress
                ? new FilePart { Name = kind, FileName = kind + ".json.gz", ContentType = "application/gzip", Data = Gzip(raw) }
                : new FilePart { Name = kind, FileName = kind + ".json", ContentType = "application/json", Data = raw };
        }

        internal static byte[] Gzip(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true so disposing the gzip stream writes its trailer into ms while
                // ms is still usable for ToArray.
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, true))
                    gz.Write(data, 0, data.Length);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The "N" format is 32 hex digits with no hyphens.
        /// </summary>
        internal static string NewBoundary() => "BriritorLiveMap" + System.Guid.NewGuid().ToString("N");

        internal static byte[] Multipart(string boundary, IList<KeyValuePair<string, string>> fields, IList<FilePart> files)
        {
            using (MemoryStream body = new MemoryStream())
            {
                foreach (KeyValuePair<string, string> field in fields)
                {
                    Text(body, "--" + boundary + "\r\n");
                    // Keys and values go in as given, unescaped.
                    Text(body, "Content-Disposition: form-data; name=\"" + field.Key + "\"\r\n\r\n");
                    Text(body, field.Value ?? "");
                    Text(body, "\r\n");
                }
                foreach (FilePart file in files)
                {
                    Text(body, "--" + boundary + "\r\n");
                    Text(body, "Content-Disposition: form-data; name=\"" + file.Name + "\"; filename=\"" + file.FileName + "\"\r\n");
                    Text(body, "Content-Type: " + file.ContentType + "\r\n\r\n");
                    body.Write(file.Data, 0, file.Data.Length);
                    Text(body, "\r\n");
                }
                // The closing boundary carries a trailing "--", which ends the body.
                Text(body, "--" + boundary + "--\r\n");
                return body.ToArray();
            }
        }

        internal static string ReplyRailroad(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            System.Text.RegularExpressions.Match m = RailroadPattern.Match(text);
            return m.Success ? m.Groups[1].Value : null;
        }

        // The server's answer to an accepted write: did it go through, which track, and why not.
        internal static void ParseReply(string text, out bool ok, out int? track, out string reason)
        {
            ok = false;
            track = null;
            reason = null;
            if (string.IsNullOrEmpty(text)) return;
            // ok is true if "ok": true appears anywhere, nested or not.
            ok = OkPattern.IsMatch(text);
            Match t = TrackPattern.Match(text);
            int n;
            // A track number too big for an int fails TryParse and leaves track null.
            if (t.Success && int.TryParse(t.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) track = n;
            Match r = ReasonPattern.Match(text);
            if (r.Success)
                reason = r.Groups[1].Value.Replace("\\\"", "\"").Replace("\\/", "/").Replace("\\\\", "\\");
        }

        // The server refused the WRITE itself: the word - null when the answer carries none.
        internal static string ReplyRefusedKind(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            System.Text.RegularExpressions.Match m = RefusedPattern.Match(text);
            return m.Success ? m.Groups[1].Value : null;
        }

        // Did the server refuse to store anything?
        internal static bool ReplyRefused(string text) => ReplyRefusedKind(text) != null;

        // FNV-1a over the curated data - a change detector, not a security hash.
        internal static int Fnv(string text)
        {
            unchecked
            {
                // These are the 32-bit FNV-1a offset basis and prime; null text returns the basis
                // unchanged.
                int h = (int)2166136261u;
                if (text != null)
                    foreach (char ch in text)
                    {
                        // Each UTF-16 char is mixed in whole, not split into bytes.
                        h ^= ch;
                        h *= 16777619;
                    }
                return h;
            }
        }

        /// <summary>
        /// One FNV-style step with a whole int, so Mix(Mix(h, seq), count) changes when either
        /// value does.
        /// </summary>
        internal static int Mix(int hash, int value) => unchecked((hash ^ value) * 16777619);

        private static void Text(MemoryStream body, string text)
        {
            byte[] raw = Encoding.UTF8.GetBytes(text);
            body.Write(raw, 0, raw.Length);
        }
    }
}
