/*
 * Holds one finished run as public fields and lists, and writes them as a hand-built JSON string
 * whose keys follow RequiredKeys in order, with an optional killer placed after end. Callers fill
 * the fields, using Bump to grow the keyed ledgers, then call Validate, which returns the first
 * rule the record breaks or null, and ToJson, which renders the record and, if the text is longer
 * than MaxJsonBytes, renders it again with fewer ticks. ValidateJson checks a rendered string on
 * its own: braces, no NaN or Infinity text, every required key, and the size cap. Every number is
 * formatted with the invariant culture, so the output does not change with the machine's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Meltavik
{
    // One finished run, flattened to the exact JSON shape.
    // The JSON is the contract: tools read these keys, not this file.
    public class RunRecord
    {
        // Hard cap on the rendered JSON.
        public const int MaxJsonBytes = 24000;

        // Most ticks a valid record may carry.
        public const int MaxTicks = 360;

        // The uploaded key set. Fields go up as them, not as Pascal.
        public static readonly string[] RequiredKeys =
        {
            "v", "id", "tester", "build", "bstamp", "plat", "layout", "seed",
            "startedAt", "end", "seconds", "level", "chosen", "capstones",
            "augments", "offers", "kills", "killsTotal", "dmgDealt", "dmgTaken",
            "shots", "salvage", "tree", "peakSwarm", "avgSwarm", "ticks"
        };

        // Killer is present only when END is dead. These are the known killers.
        public static readonly string[] KillerNames =
            { "Chaser", "Brute", "Spitter", "Bomber", "Flayer", "Warden" };

        /// <summary>
        /// One pressure sample, written as the four-number array [T, Level, Live, Dmg] in that
        /// order; Validate needs T strictly rising from tick to tick, Level of at least 1, and Live
        /// and Dmg not negative.
        /// </summary>
        public sealed class RunTick
        {
            public int T;
            public int Level;
            public int Live;
            public int Dmg;
            public RunTick() { }

            public RunTick(int t, int level, int live, int dmg)
            {
                T = t; Level = level; Live = live; Dmg = dmg;
            }
        }

        // One ledger entry. List<RunCount> rather than a dictionary so the
        // order seen on the desk is the order uploaded.
        public sealed class RunCount
        {
            /// <summary>
            /// Written out through JsonString, so a key with a quote or backslash is escaped and
            /// any character outside printable ASCII becomes '?'.
            /// </summary>
            public string Key = "";
            public int Value;
            public RunCount() { }
            public RunCount(string key, int value) { Key = key; Value = value; }
        }

        /// <summary>
        /// One picked augment, written as {"id","at","lvl","offer"}; Validate needs a non-empty id
        /// of up to 64 chars, a finite At of zero or more that never falls below the previous
        /// augment's At, Lvl of at least 1, and at least one offered id.
        /// </summary>
        public sealed class RunAugment
        {
            public string Id = "";
            public float At;
            public int Lvl;
            public readonly List<string> Offer = new List<string>();
        }

        // --- identity ---
        public int V = 1;
        /// <summary>
        /// Must be exactly 23 chars: eight digits, 'T', six digits, 'Z', '-', then six lowercase
        /// hex digits (see LooksLikeRunId).
        /// </summary>
        public string Id = "";
        /// <summary>
        /// Exactly eight hex digits, either case.
        /// </summary>
        public string Tester = "";
        public string Build = "";
        public string Bstamp = "";
        /// <summary>
        /// Validate accepts only macOS, Windows or Linux here.
        /// </summary>
        public string Plat = "macOS";
        /// <summary>
        /// Validate accepts only CROSSFIRE, FOUNDRY or SPINE here.
        /// </summary>
        public string Layout = "SPINE";

        // --- run spine ---
        public int Seed;
        /// <summary>
        /// Validate only checks that this is non-empty and at most 64 chars; its format is not
        /// checked.
        /// </summary>
        public string StartedAt = "";
        /// <summary>
        /// One of dead, extracted or quit; the default is dead.
        /// </summary>
        public string End = "dead";
        /// <summary>
        /// Null or empty leaves the "killer" key out of the JSON; when set it must be one of
        /// KillerNames and End must be dead.
        /// </summary>
        public string Killer;
        /// <summary>
        /// Written with one decimal place; it must be finite and not negative.
        /// </summary>
        public float Seconds;
        public int Level = 1;
        /// <summary>
        /// Must equal Augments.Count, or Validate rejects the record.
        /// </summary>
        public int Chosen;
        /// <summary>
        /// At most three entries, each SECOND_WIND, VOLLEY or WAKE.
        /// </summary>
        public readonly List<string> Capstones = new List<string>();
        public readonly List<RunAugment> Augments = new List<RunAugment>();
        /// <summary>
        /// Written as a JSON object in list order; Bump keeps each key once, so no key is written
        /// twice.
        /// </summary>
        public readonly List<RunCount> Offers = new List<RunCount>();

        // --- ledgers ---
        public readonly List<RunCount> Kills = new List<RunCount>();
        /// <summary>
        /// Kept by hand beside Kills; Validate rejects any value other than the sum of the Kills
        /// values.
        /// </summary>
        public int KillsTotal;
        public readonly List<RunCount> DmgDealt = new List<RunCount>();
        public readonly List<RunCount> DmgTaken = new List<RunCount>();
        public int ShotsFired;
        /// <summary>
        /// May not be larger than ShotsFired; both go out nested under "shots" as fired and hit.
        /// </summary>
        public int ShotsHit;

        // --- economy ---
        public int SalvageEarned;
        public int SalvageSpent;
        /// <summary>
        /// Each value is a tier from 0 to 4 inclusive.
        /// </summary>
        public readonly List<RunCount> Tree = new List<RunCount>();

        // --- pressure ---
        public int PeakSwarm;
        /// <summary>
        /// Written with one decimal place; must be finite and not negative.
        /// </summary>
        public float AvgSwarm;
        /// <summary>
        /// Validate allows at most MaxTicks entries; ToJson may upload only the first part of the
        /// list.
        /// </summary>
        public readonly List<RunTick> Ticks = new List<RunTick>();

        // ----------------------------------------------------------------
        // Counters
        // ----------------------------------------------------------------

        // Number of keys every upload carries.
        public int FieldCount
        {
            // 26 keys; killer is optional and is not among them.
            get { return RequiredKeys.Length; }
        }

        /// <summary>
        /// Linear scan that returns the first entry whose key matches exactly (ordinal,
        /// case-sensitive), or null when none does.
        /// </summary>
        public RunCount Find(List<RunCount> list, string key)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Key == key) return list[i];
            }
            return null;
        }

        /// <summary>
        /// A missing key reads as 0, so callers cannot tell an absent key from a stored zero.
        /// </summary>
        public int Value(List<RunCount> list, string key)
        {
            RunCount entry = Find(list, key);
            return entry != null ? entry.Value : 0;
        }

        /// <summary>
        /// Adds delta to the existing entry, or appends a new entry holding delta; e.g. Bump(Kills,
        /// "Brute", 2) twice leaves one Brute entry of 4, and a new key always goes to the end,
        /// which fixes its upload order.
        /// </summary>
        public static void Bump(List<RunCount> list, string key, int delta)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Key != key) continue;
                list[i].Value += delta;
                return;
            }
            list.Add(new RunCount(key, delta));
        }

        // ----------------------------------------------------------------
        // Save
        // ----------------------------------------------------------------

        static string Int(int v)
        {
            // Invariant culture keeps the digits and minus sign free of locale symbols.
            return v.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats to one decimal with '.' as the separator whatever the locale, e.g. 95.27f
        /// becomes "95.3".
        /// </summary>
        static string Num(float v)
        {
            // NaN, infinity and C#'s literals are not JSON.
            if (float.IsNaN(v) || float.IsInfinity(v)) v = 0f;
            // A NaN or infinite value was replaced with 0 above, so it comes out as "0.0".
            return v.ToString("0.0", CultureInfo.InvariantCulture);
        }

        // Rounds, then clamps to the int range instead of overflowing.
        static string ClampInt(float v)
        {
            // NaN and infinities become "0".
            if (float.IsNaN(v) || float.IsInfinity(v)) return "0";

            // Math.Round defaults to rounding half to even, so 2.5 becomes 2 and 3.5 becomes 4;
            // then 3e10 is clamped to 2147483647 before the cast.
            double r = Math.Round(v);
            if (r > int.MaxValue) r = int.MaxValue;
            if (r < int.MinValue) r = int.MinValue;
            return ((long)r).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The cap is compared with string Length; JsonString emits only ASCII, so the character
        /// count is also the UTF-8 byte count.
        /// </summary>
        public string ToJson()
        {
            // The tick list is the largest thing this writes and the most
            // likely cause of anything passing validation then failing to POST.
            string json = Render(Ticks.Count);
            // The common case: the full tick list fits and is rendered only once.
            if (json.Length <= MaxJsonBytes) return json;

            // Only an oversized record reaches here. The upload drops ticks
            // until it fits; the run itself keeps all of them.
            for (int keep = Ticks.Count;
                 keep > 0 && json.Length > MaxJsonBytes;
                 json = Render(keep))
            {
                // Drops about an eighth of what is left each pass, at least one: 360 ticks go to
                // 315, then 276, then 242, so the loop needs few renders. The loop stops once the
                // text fits or keep reaches 0, and it returns the last render, which has no ticks
                // at all if nothing smaller fit.
                keep -= Math.Max(1, keep / 8);
                if (keep < 0) keep = 0;
            }
            return json;
        }

        /// <summary>
        /// Writes every key in RequiredKeys order by hand; any key added here must also go into
        /// RequiredKeys, or ValidateJson will not check for it. tickCount caps how many ticks are
        /// written, starting from the first.
        /// </summary>
        string Render(int tickCount)
        {
            // The starting capacity is only a size hint of about 22 chars per tick; the builder
            // grows past it if needed.
            StringBuilder sb = new StringBuilder(1024 + tickCount * 22);
            sb.Append('{');

            sb.Append("\"v\":").Append(Int(V));
            sb.Append(",\"id\":"); JsonString(sb, Id);
            sb.Append(",\"tester\":"); JsonString(sb, Tester);
            sb.Append(",\"build\":"); JsonString(sb, Build);
            sb.Append(",\"bstamp\":"); JsonString(sb, Bstamp);
            sb.Append(",\"plat\":"); JsonString(sb, Plat);
            sb.Append(",\"layout\":"); JsonString(sb, Layout);
            sb.Append(",\"seed\":").Append(Int(Seed));
            sb.Append(",\"startedAt\":"); JsonString(sb, StartedAt);
            sb.Append(",\"end\":"); JsonString(sb, End);
            // The key is written only when a killer is set, which is why it is not in
            // RequiredKeys.
            if (!string.IsNullOrEmpty(Killer))
            {
                sb.Append(",\"killer\":"); JsonString(sb, Killer);
            }
            sb.Append(",\"seconds\":").Append(Num(Seconds));
            sb.Append(",\"level\":").Append(Int(Level));
            sb.Append(",\"chosen\":").Append(Int(Chosen));

            sb.Append(",\"capstones\":[");
            for (int i = 0; i < Capstones.Count; i++)
            {
                if (i > 0) sb.Append(',');
                JsonString(sb, Capstones[i]);
            }
            sb.Append(']');

            sb.Append(",\"augments\":[");
            for (int i = 0; i < Augments.Count; i++)
            {
                RunAugment a = Augments[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"id\":"); JsonString(sb, a.Id);
                sb.Append(",\"at\":").Append(Num(a.At));
                sb.Append(",\"lvl\":").Append(Int(a.Lvl));
                sb.Append(",\"offer\":[");
                for (int j = 0; j < a.Offer.Count; j++)
                {
                    if (j > 0) sb.Append(',');
                    JsonString(sb, a.Offer[j]);
                }
                sb.Append("]}");
            }
            sb.Append(']');

            Map(sb, "offers", Offers);
            Map(sb, "kills", Kills);

            sb.Append(",\"killsTotal\":").Append(Int(KillsTotal));
            Map(sb, "dmgDealt", DmgDealt);
            Map(sb, "dmgTaken", DmgTaken);

            // "shots" and "salvage" are nested objects, not flat fields, on the wire.
            sb.Append(",\"shots\":");
            sb.Append("{\"fired\":").Append(Int(ShotsFired));
            sb.Append(",\"hit\":").Append(Int(ShotsHit)).Append('}');

            sb.Append(",\"salvage\":");
            sb.Append("{\"earned\":").Append(Int(SalvageEarned));
            sb.Append(",\"spent\":").Append(Int(SalvageSpent)).Append('}');

            Map(sb, "tree", Tree);

            sb.Append(",\"peakSwarm\":").Append(Int(PeakSwarm));
            sb.Append(",\"avgSwarm\":").Append(Num(AvgSwarm));

            sb.Append(",\"ticks\":[");
            // Only the first tickCount ticks go up.
            {
                // Clamps to the list length, so a tickCount larger than the list is harmless.
                int n = tickCount < Ticks.Count ? tickCount : Ticks.Count;
                for (int i = 0; i < n; i++)
                {
                    RunTick t = Ticks[i];
                    if (i > 0) sb.Append(',');
                    sb.Append('[').Append(Int(t.T)).Append(',');
                    sb.Append(Int(t.Level)).Append(',');
                    sb.Append(Int(t.Live)).Append(',');
                    sb.Append(Int(t.Dmg)).Append(']');
                }
            }
            sb.Append(']');

            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Writes ,"name":{...} with the leading comma, so it must always follow a key that is
        /// already written; an empty list gives "name":{}.
        /// </summary>
        static void Map(StringBuilder sb, string name, List<RunCount> entries)
        {
            sb.Append(",\"").Append(name).Append("\":{");
            bool first = true;
            for (int i = 0; i < entries.Count; i++)
            {
                if (!first) sb.Append(',');
                first = false;
                JsonString(sb, entries[i].Key);
                sb.Append(':').Append(Int(entries[i].Value));
            }
            sb.Append('}');
        }

        // ----------------------------------------------------------------
        // Validate
        // ----------------------------------------------------------------

        // Returns null when the record is good, otherwise the first reason.
        public string Validate()
        {
            // Checks run in a fixed order and stop at the first failure, so the reason returned is
            // the earliest broken rule, not a list of all of them.
            if (V != 1) return "v must be 1";
            if (string.IsNullOrEmpty(Id) || Id.Length > 64)
                return "id missing/too long";
            // The null-or-empty test just above runs first, so LooksLikeRunId always receives a
            // non-null string.
            if (!LooksLikeRunId(Id)) return "id is not <yyyyMMddTHHmmssZ>-<6 hex>";
            if (!IsHex8(Tester)) return "tester is not 8 hex";
            if (string.IsNullOrEmpty(Build) || Build.Length > 64)
                return "build missing/too long";
            // An empty bstamp passes; only null or more than 40 chars fails.
            if (Bstamp == null || Bstamp.Length > 40) return "bstamp too long";
            if (!IsOneOf(Plat, "macOS", "Windows", "Linux"))
                return "plat not macOS|Windows|Linux";
            if (!IsOneOf(Layout, "CROSSFIRE", "FOUNDRY", "SPINE"))
                return "layout not CROSSFIRE|FOUNDRY|SPINE";
            if (!IsOneOf(End, "dead", "extracted", "quit"))
                return "end not dead|extracted|quit";

            if (!string.IsNullOrEmpty(Killer))
            {
                // killer is omitted unless the run ended in death.
                if (End != "dead") return "killer on non-death run";
                // Ordinal, case-sensitive match, so "chaser" is rejected.
                if (Array.IndexOf(KillerNames, Killer) < 0)
                    return "killer not a known creature";
            }

            if (string.IsNullOrEmpty(StartedAt) || StartedAt.Length > 64)
                return "startedAt missing";

            if (!Finite(Seconds) || Seconds < 0f) return "seconds not finite/negative";
            if (Level < 1 || Level > 999) return "level out of range";
            if (Chosen < 0) return "chosen negative";
            // Ties the chosen count to the augment list one-to-one.
            if (Chosen != Augments.Count) return "chosen != augments.length";
            if (Capstones.Count > 3) return "capstones > 3";
            for (int i = 0; i < Capstones.Count; i++)
            {
                if (!IsOneOf(Capstones[i], "SECOND_WIND", "VOLLEY", "WAKE"))
                    return "unknown capstone id";
            }

            for (int i = 0; i < Augments.Count; i++)
            {
                RunAugment a = Augments[i];
                if (string.IsNullOrEmpty(a.Id) || a.Id.Length > 64)
                    return "augment id missing/too long";
                if (!Finite(a.At) || a.At < 0f) return "augment at not finite";
                if (a.Lvl < 1) return "augment lvl < 1";
                if (a.Offer.Count == 0) return "augment offer empty";
                // Equal At values pass; only a pick timed earlier than the one before it fails.
                if (i > 0 && a.At < Augments[i - 1].At)
                    return "augments not in pick order";
            }

            // The server re-derives these and rejects a mismatch.
            if (KillsTotal != Sum(Kills)) return "killsTotal != sum(kills)";
            // Each list sum is checked rather than each entry, so a negative entry offset by
            // larger positive ones passes.
            if (Sum(Kills) < 0 || Sum(DmgDealt) < 0 || Sum(DmgTaken) < 0)
                return "negative counters";
            if (ShotsFired < 0 || ShotsHit < 0) return "negative shots";
            if (ShotsHit > ShotsFired) return "shots.hit > shots.fired";
            if (SalvageEarned < 0 || SalvageSpent < 0) return "negative salvage";
            if (!Finite(AvgSwarm) || AvgSwarm < 0f) return "avgSwarm not finite";
            if (PeakSwarm < 0) return "peakSwarm negative";

            // The message text repeats MaxTicks as a literal.
            if (Ticks.Count > MaxTicks) return "ticks > 360";
            // Starts below any real T, so the first tick always passes the ordering test.
            int lastT = int.MinValue;
            int peak = 0;
            for (int i = 0; i < Ticks.Count; i++)
            {
                RunTick t = Ticks[i];
                if (t.T <= lastT) return "ticks not monotonic";
                lastT = t.T;
                if (t.Level < 1 || t.Live < 0 || t.Dmg < 0)
                    return "tick value out of range";
                if (t.Live > peak) peak = t.Live;
            }
            // e.g. tick Live values 3, 9, 5 give a peak of 9, so a PeakSwarm of 8 is rejected
            // while 9 or more passes.
            if (peak > PeakSwarm) return "peakSwarm < max tick live";

            for (int i = 0; i < Tree.Count; i++)
            {
                // Tiers run from 0 to 4 inclusive.
                if (Tree[i].Value < 0 || Tree[i].Value > 4)
                    return "tree tier out of range";
            }
            return null;
        }

        // The wire-format gate, split out from Validate so a test can feed
        // it a string without the rest of the record.
        public static string ValidateJson(string json)
        {
            // Checks are plain substring tests on the text, not a parse, so they work on any
            // string passed in.
            if (string.IsNullOrEmpty(json)) return "json empty";
            if (json[0] != '{' || json[json.Length - 1] != '}')
                return "json not an object";
            // Matches anywhere, including inside string values, so an id containing the letters
            // NaN would also fail here.
            if (json.IndexOf("NaN", StringComparison.Ordinal) >= 0)
                return "json contains NaN";
            if (json.IndexOf("Infinity", StringComparison.Ordinal) >= 0)
                return "json contains Infinity";
            // Looks for the quoted key followed by a colon anywhere in the text, at any nesting
            // depth.
            for (int i = 0; i < RequiredKeys.Length; i++)
            {
                if (json.IndexOf("\"" + RequiredKeys[i] + "\":",
                        StringComparison.Ordinal) < 0)
                    return "json missing key " + RequiredKeys[i];
            }
            // The size check comes last, so an oversized string that is also missing a key reports
            // the missing key.
            if (json.Length > MaxJsonBytes) return "json over 24 KB";
            return null;
        }

        /// <summary>
        /// Plain int sum in list order; an empty list gives 0.
        /// </summary>
        static int Sum(List<RunCount> list)
        {
            int n = 0;
            for (int i = 0; i < list.Count; i++) n += list[i].Value;
            return n;
        }

        static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>
        /// Ordinal string equality; null matches none of the three.
        /// </summary>
        static bool IsOneOf(string value, string a, string b, string c)
        {
            return value == a || value == b || value == c;
        }

        /// <summary>
        /// Accepts 0-9, a-f and A-F; null or any length other than 8 fails.
        /// </summary>
        static bool IsHex8(string s)
        {
            if (s == null || s.Length != 8) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') ||
                      (c >= 'A' && c <= 'F'))) return false;
            }
            return true;
        }

        static bool LooksLikeRunId(string id)
        {
            // yyyyMMddTHHmmssZ-xxxxxx
            if (id.Length != 23) return false;
            // Fixed positions: 'T' at index 8, 'Z' at 15, '-' at 16; indexes 0-7 and 9-14 must be
            // digits and 17-22 lowercase hex, so "A1B2C3" as the suffix fails.
            if (id[8] != 'T' || id[15] != 'Z' || id[16] != '-') return false;
            for (int i = 0; i < 8; i++)
            {
                if (id[i] < '0' || id[i] > '9') return false;
            }
            for (int i = 9; i < 15; i++)
            {
                if (id[i] < '0' || id[i] > '9') return false;
            }
            for (int i = 17; i < 23; i++)
            {
                char c = id[i];
                bool hex = (c >= '0' && c <= '9') ||
                           (c >= 'a' && c <= 'f');
                if (!hex) return false;
            }
            return true;
        }

        // RFC 8259 Section 7. Every id crosses this on its way out; the ones
        // the game writes today are already inside the grammar, so those
        // come out byte for byte.
        static void JsonString(StringBuilder sb, string value)
        {
            // Null and empty both come out as "".
            sb.Append('"');
            if (!string.IsNullOrEmpty(value))
            {
                for (int i = 0; i < value.Length; i++)
                {
                    char c = value[i];
                    switch (c)
                    {
                        // Quote, backslash and the three common whitespace controls get their
                        // two-character JSON escapes; every other character falls through to the
                        // range checks below.
                        case '"': sb.Append("\\\""); continue;
                        case '\\': sb.Append("\\\\"); continue;
                        case '\n': sb.Append("\\n"); continue;
                        case '\r': sb.Append("\\r"); continue;
                        case '\t': sb.Append("\\t"); continue;
                    }
                    if (c < 0x20)
                    {
                        // Other controls go out as a placeholder.
                        sb.Append('?');
                        continue;
                    }
                    // Covers 0x7F and every non-ASCII char, so é becomes one '?' and a surrogate
                    // pair becomes two; the output is always printable ASCII.
                    if (c > 0x7E)
                    {
                        // Anything outside printable ASCII likewise.
                        sb.Append('?');
                        continue;
                    }
                    sb.Append(c);
                }
            }
            sb.Append('"');
        }
    }
}
