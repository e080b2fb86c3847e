using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace VoiceRadio.Hub
{
    // The map's pure core: no Unity, no Newtonsoft, no session --- testable from the
    // probe, which pins the wire contract two processes must agree on.
    internal static class HubMapWire
    {
        // rhm_ + 32 nonce chars, not followed by another nonce char.
        private static readonly Regex KeyPattern = new Regex(@"rhm_[A-Za-z0-9_-]{32}(?![A-Za-z0-9_-])");

        // The first key embedded anywhere in the text, or none.
        internal static string FindKey(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var match = KeyPattern.Match(text);
            return match.Success ? match.Value : null;
        }

        // Two saves, one hub. Hubs key them by case-folded identity, so a differing letter
        // case must reach the same key here --- and precomposed and decomposed spellings
        // are one save, or a name sent decomposed would fork it under another key.
        internal static string SaveKey(string value)
        {
            if (value == null) return "";
            string form = value.Normalize(NormalizationForm.FormKD);
            var chars = new StringBuilder(form.Length);
            for (int i = 0; i < form.Length; i++)
            {
                bool pair = char.IsHighSurrogate(form[i]) && i + 1 < form.Length && char.IsLowSurrogate(form[i + 1]);
                // This reads a surrogate pair as one code point, so a letter outside the BMP is
                // judged by its real category.
                var category = CharUnicodeInfo.GetUnicodeCategory(form, i);
                // Only letters and digits count: a name must not forge another
                // save's with whitespace, a joiner, or a zero-width character.
                if (category <= UnicodeCategory.OtherLetter || (category >= UnicodeCategory.DecimalDigitNumber && category <= UnicodeCategory.OtherNumber))
                {
                    // A pair is copied as it is, with no case fold, because ToLowerInvariant works
                    // on one char at a time.
                    if (pair) chars.Append(form, i, 2);
                    else chars.Append(char.ToLowerInvariant(form[i]));
                }
                // This skips the low half already handled with its high surrogate.
                if (pair) i++;
            }
            // A name with no letters or digits falls back to its trimmed, lower-cased text, so
            // "--" and "**" stay distinct instead of both keying as "".
            return chars.Length > 0 ? chars.ToString() : value.Trim().ToLowerInvariant();
        }

        internal static bool SameSave(string a, string b)
        {
            // Null on either side is never the same save, even two nulls, although SaveKey(null)
            // is "".
            return a != null && b != null && string.Equals(SaveKey(a), SaveKey(b), StringComparison.Ordinal);
        }

        // JSON string literal with the escapes the server's parser requires; line and
        // paragraph separators leave as \u too.
        internal static string Quote(string text)
        {
            var b = new StringBuilder((text?.Length ?? 0) + 2);
            b.Append('"');
            // Null quotes as the empty literal "".
            string s = text ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c == '\u2028' || c == '\u2029') b.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else b.Append(c);
                        break;
                }
            }
            b.Append('"');
            return b.ToString();
        }

        // offline makes the server keep the save list: it is this save's only way onto it
        // before control or a handoff arrives.
        // control announces exactly whether THIS player runs the save (a name, or a named
        // heartbeat withdrawing one): absent means no claim either way, which a fact that
        // defaults to false could not say.
        // hears/talk are absent-unknown: a region hub must learn this id hears a save and
        // counts toward it even when no train crossed the border in that update, and a hub
        // lacking talk must see talk refused rather than ignored. `radio` is relayed
        // verbatim --- a phrase atom defined in voice/HUB.md, which must key the held
        // words' cache and stale-state check exactly as on an ordinary full state update.
        // talk/orders are the like-for-like booleans for operator talk and the dispatcher
        // order rail: absent is pure silence, false is an answering server lacking the
        // feature, true is a live speaking service.
        internal static string Body(string save, string version, string moves = null, string state = null, string details = null, string track = null, bool offline = false, bool? control = null, bool? hears = null, string radio = null, bool? talk = null, bool? orders = null)
        {
            var b = new StringBuilder(64 + (moves?.Length ?? 0) + (state?.Length ?? 0) + (details?.Length ?? 0) + (track?.Length ?? 0) + (radio?.Length ?? 0));
            // The version always leaves prefixed, so "1.4" is sent as "railcom-1.4".
            b.Append("{\"save\":").Append(Quote(save ?? "")).Append(",\"version\":").Append(Quote("railcom-" + version));
            if (offline) b.Append(",\"offline\":true");
            if (control.HasValue) b.Append(",\"control\":").Append(control.Value ? "true" : "false");
            if (hears.HasValue) b.Append(",\"hears\":").Append(hears.Value ? "true" : "false");
            if (talk.HasValue) b.Append(",\"talk\":").Append(talk.Value ? "true" : "false");
            if (orders.HasValue) b.Append(",\"orders\":").Append(orders.Value ? "true" : "false");
            // radio, moves, state, details and track are appended unquoted, so each must already
            // be a complete JSON value.
            if (radio != null) b.Append(",\"radio\":").Append(radio);
            if (moves != null) b.Append(",\"moves\":").Append(moves);
            if (state != null) { b.Append(",\"state\":").Append(state); }
            if (details != null) b.Append(",\"details\":").Append(details);
            if (track != null) b.Append(",\"track\":").Append(track);
            b.Append('}');
            return b.ToString();
        }

        /// <summary>
        /// This is one command result in a control round's done list. Reason and At are written
        /// only when non-empty.
        /// </summary>
        internal struct Done
        {
            internal long Id;
            internal bool Ok;
            internal string Reason;
            internal string At;
        }

        // A setting the browser asked for, as lever positions. A write naming an unknown
        // signal or switch setting is refused, and so is one naming neither.
        internal static bool ReadCode(string signal, string setting, out int signalLever, out int switchLever)
        {
            // stop=0, right=1, left=2, and -1 when the name is unknown or null.
            signalLever = signal == "stop" ? 0 : signal == "right" ? 1 : signal == "left" ? 2 : -1;
            switchLever = setting == "normal" ? 0 : setting == "reversed" ? 1 : -1;
            // Null means that lever was not asked for. A non-null name that maps to nothing
            // refuses the whole write.
            if (signal != null && signalLever < 0) return false;
            if (setting != null && switchLever < 0) return false;
            // With both null this is false. ("left", null) gives true with levers 2 and -1.
            return signalLever >= 0 || switchLever >= 0;
        }

        // A poll round carries its acknowledgements as part of the same body: one round
        // trip settles a batch, and a failed round loses neither.
        internal struct TalkPiece
        {
            internal long Number;
            // absent = silence the client skips past
            internal string Audio;
            // the keyed phrase the place wore when spoken (HUB.md "Holding a word"): a
            // client plays it only where that rule proves it true, and counts it among a
            // talk's skipped pieces. null from a predecessor --- it never plays.
            internal string Talk;
        }

        internal struct TalkAbout
        {
            internal string Name;
            internal bool End;
        }

        // A control round carries this save's operator talk and dispatcher orders. heard
        // travels only with talk; acks name the number and who confirmed it.
        internal static string ControlBody(string save, string version, bool control, long after, IList<Done> done, bool ctc = false, bool talk = false, long heard = -1, bool orders = false, IList<KeyValuePair<int, string>> acks = null)
        {
            var b = new StringBuilder(128);
            b.Append("{\"save\":").Append(Quote(save ?? "")).Append(",\"version\":").Append(Quote("railcom-" + version));
            // Unlike Body, control, talk and orders are always written as explicit booleans here.
            b.Append(",\"control\":").Append(control ? "true" : "false");
            if (ctc) b.Append(",\"ctc\":true");
            b.Append(",\"talk\":").Append(talk ? "true" : "false");
            if (talk) b.Append(",\"heard\":").Append(heard.ToString(CultureInfo.InvariantCulture));
            b.Append(",\"orders\":").Append(orders ? "true" : "false");
            // acks are omitted when null or empty, but done is always written, as [] when null or
            // empty.
            if (acks != null && acks.Count > 0)
            {
                b.Append(",\"acks\":[");
                for (int i = 0; i < acks.Count; i++)
                {
                    if (i > 0) b.Append(',');
                    b.Append("{\"n\":").Append(acks[i].Key.ToString(CultureInfo.InvariantCulture)).Append(",\"by\":").Append(Quote(acks[i].Value ?? "")).Append('}');
                }
                b.Append(']');
            }
            b.Append(",\"after\":").Append(after.ToString(CultureInfo.InvariantCulture)).Append(",\"done\":[");
            for (int i = 0; done != null && i < done.Count; i++)
            {
                var d = done[i];
                if (i > 0) b.Append(',');
                b.Append("{\"id\":").Append(d.Id.ToString(CultureInfo.InvariantCulture)).Append(",\"ok\":").Append(d.Ok ? "true" : "false");
                if (!string.IsNullOrEmpty(d.Reason)) b.Append(",\"reason\":").Append(Quote(d.Reason));
                if (!string.IsNullOrEmpty(d.At)) b.Append(",\"at\":").Append(Quote(d.At));
                b.Append('}');
            }
            b.Append("]}");
            return b.ToString();
        }

        // The pieces a round learned of, through the highest number this client has heard,
        // split into what to say aloud and which talks ended. `talks` is the fleet's name
        // and close for a talk id (from its metadata) --- silence between talks is never
        // returned, so the caller never gates it.
        internal static long TakeTalk(long heard, long last, IList<TalkPiece> pieces, IDictionary<string, TalkAbout> talks, List<TalkPiece> play, List<string> ended)
        {
            // Both outputs are cleared first, so they never carry an earlier round's pieces, even
            // on the early return.
            play.Clear();
            ended.Clear();
            // A negative heard means not subscribed: nothing is taken and last is returned as
            // given.
            if (heard < 0 || last < heard) return last; // not subscribed, or nothing newer
            for (int i = 0; pieces != null && i < pieces.Count; i++)
            {
                var p = pieces[i];
                // Pieces at or below the running number are skipped, so a repeat never plays
                // twice. This only holds if pieces arrive in ascending order; a lower number after
                // a higher one is dropped.
                if (p.Number <= heard) continue;
                // The number advances even for pieces that are not played, so an unknown talk's
                // pieces are consumed, not retried.
                heard = p.Number;
                if (!string.IsNullOrEmpty(p.Talk) && talks != null && talks.TryGetValue(p.Talk, out TalkAbout about))
                {
                    if (!string.IsNullOrEmpty(p.Audio)) play.Add(p);
                    // A talk ends on a silent piece whose metadata says End, and each talk is
                    // listed at most once.
                    if (about.End && string.IsNullOrEmpty(p.Audio) && !ended.Contains(p.Talk)) ended.Add(p.Talk);
                }
            }
            return heard;
        }

        // Seconds to wait before the attempt after `failures` consecutive failures: zero on
        // success, then 2,4,8,16,30 and 30 --- so a hub that is briefly 429ing is left alone.
        internal static float Backoff(int failures)
        {
            if (failures <= 0) return 0f;
            // For example, 3 failures gives 2*2^2 = 8, and 5 gives 32, clamped to 30. The exponent
            // cap holds every larger count at 30.
            return Math.Min(30f, 2f * (float)Math.Pow(2, Math.Min(failures - 1, 5)));
        }
    }
}
