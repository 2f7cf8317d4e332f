/*
 * Detects a session that ended without passing through a quit hook and turns its leftovers into a
 * crash report. Awake reads any leftover marker and the mirrored log tail, then writes a fresh
 * marker. Update rewrites the marker on each phase change and every five seconds, and each write
 * also mirrors the console log's tail. The quit hooks delete the marker. Start then runs a
 * coroutine that parses and claims the old marker, merges its log with the previous session's log,
 * dumps the report locally, and decides whether to submit it. The static fields tie the instance,
 * the static quit callbacks and the boot snapshot together, so the order of steps in Awake
 * matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Meltavik {
    // Dirty-exit diagnostics. A session marker is kept on disk while the game
    // runs and removed on a clean quit. If the marker is still there at the next
    // launch, the previous session ended unexpectedly: its marker and log tail
    // are dumped locally and, unless the evidence points to a clean exit,
    // submitted as a crash report through the feedback panel.
    public class CrashReporter : MonoBehaviour {
        /// <summary>
        /// Rewritten throughout the session and deleted by the first quit hook that succeeds, so
        /// finding it at launch means the previous session never reached one.
        /// </summary>
        public const string MarkerFileName = "vf-session.json";
        /// <summary>
        /// Holds a copy of the previous marker while its report is in flight. It is deleted after a
        /// send, a suppression or a share-off exit, so finding it in Awake means an earlier attempt
        /// never completed.
        /// </summary>
        public const string ReportedFileName = "vf-session-reported.json";
        /// <summary>
        /// Copy of the console log's last bytes, rewritten after every successful marker write.
        /// </summary>
        public const string PrevTailFileName = "vf-prevtail.log";

        /// <summary>
        /// Real seconds between routine marker rewrites in Update.
        /// </summary>
        const float FlushSeconds = 5f;
        /// <summary>
        /// Most lines sent after the marker log and the previous log are merged; the oldest lines
        /// are dropped first.
        /// </summary>
        const int LogBudget = 60;
        /// <summary>
        /// Byte cap when reading a candidate previous-session log file for the report.
        /// </summary>
        const int PrevLogMaxBytes = 262144;
        /// <summary>
        /// Cap on non-empty lines kept from the end of a tail in SanitiseTail.
        /// </summary>
        const int PrevLogMaxLines = 40;
        /// <summary>
        /// Number of crash-*.json dumps left after pruning; older ones by write time are deleted.
        /// </summary>
        const int MaxDumps = 5;
        /// <summary>
        /// Byte cap for mirroring the console log and for reading snapshots used only as evidence.
        /// </summary>
        const int PrevMirrorMaxBytes = 65536;

        /// <summary>
        /// Lowercase needles, because ContainsAny lowercases each line before an ordinal search.
        /// Any hit forces the report to be sent, whatever the clean markers say.
        /// </summary>
        static readonly string[] CrashMarkers = new string[] {
            "crash!!!", "received signal", "sigsegv", "sigabrt", "sigbus", "sigill",
            "nullreferenceexception", "stackoverflow", "outofmemory", "unhandled exception",
            "assertion failed", "dllnotfound", "entrypointnotfound"
        };
        /// <summary>
        /// Lowercase needles that suggest an orderly engine shutdown; ShouldSuppress only consults
        /// them when no crash needle matched.
        /// </summary>
        static readonly string[] CleanMarkers = new string[] {
            "input system module state changed to: shutdown", "playerconnection::cleanup",
            "shutdowninprogress", "gfxdevice"
        };

        /// <summary>
        /// The live reporter. The static callbacks and WriteMarkerNow read it at call time and do
        /// nothing when it is null.
        /// </summary>
        static CrashReporter _instance;
        /// <summary>
        /// Previous session's mirrored tail, captured in Awake before this session's first marker
        /// write replaces the file.
        /// </summary>
        static string _bootPrevTail;
        /// <summary>
        /// Static so a later reporter in the same process does not read back the marker this
        /// session has already rewritten.
        /// </summary>
        static bool _markerChecked;
        /// <summary>
        /// Phase last written into the marker; Update compares it with ComputePhase to detect
        /// changes.
        /// </summary>
        string _phase = "menu";
        string _startedAt;
        /// <summary>
        /// Unscaled time the current phase began; PhaseSeconds uses it outside runs.
        /// </summary>
        float _phaseSince;
        /// <summary>
        /// Starts at zero, so the first Update already performs a routine flush.
        /// </summary>
        float _nextFlush;
        /// <summary>
        /// Text of the leftover marker. A non-empty value makes Start launch the report coroutine,
        /// and FinishBootReport clears it.
        /// </summary>
        string _previousRaw;
        /// <summary>
        /// Set once a quit path has deleted the marker, so the other quit hooks that fire later do
        /// nothing.
        /// </summary>
        bool _markerCleared;
        ExtractionZone _zone;

        /// <summary>
        /// Fields of a leftover marker, already defaulted and clamped by ParseMarker.
        /// </summary>
        struct Previous {
            public string Raw;
            public string Build;
            public string Bstamp;
            public string Phase;
            public string StartedAt;
            public int RunSeconds;
            public int Level;
            public int Salvage;
            public bool Qa;
            public string StatsJson;
            public string LogJson;
        }

        /// <summary>
        /// The marker, the claim and the tail mirror all live in persistentDataPath, the same
        /// folder the dumps are written to and pruned from.
        /// </summary>
        public static string MarkerPath {
            get { return Path.Combine(Application.persistentDataPath, MarkerFileName); }
        }

        public static string ReportedPath {
            get { return Path.Combine(Application.persistentDataPath, ReportedFileName); }
        }

        public static string PrevTailPath {
            get { return Path.Combine(Application.persistentDataPath, PrevTailFileName); }
        }

        public static CrashReporter I {
            get { return _instance; }
        }

        void Awake() {
            _instance = this;
            // Invariant culture keeps the stored timestamp independent of the player's locale.
            _startedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            _phaseSince = Time.unscaledTime;
            // A claimed marker left by a failed upload: keep a local dump, then
            // clear the claim.
            try {
                if (File.Exists(ReportedPath)) {
                    // Tagged "claimed" so this copy is told apart from the report-body dumps; both
                    // still match the pattern that PruneDumps scans.
                    string claimed = DumpLocal(File.ReadAllText(ReportedPath), "claimed");
                    Trace.Log("CRASH claimed marker from a failed upload kept locally=" + (claimed ?? "no"));
                    File.Delete(ReportedPath);
                }
            } catch (Exception e) { Trace.Log("CRASH reported-marker cleanup failed: " + e.Message); }

            try {
                if (!_markerChecked && File.Exists(MarkerPath)) {
                    // Must run before the boot write at the end of Awake, which overwrites the
                    // same path with this session's marker.
                    _previousRaw = File.ReadAllText(MarkerPath);
                    Trace.Log("CRASH dirty exit detected marker=" + MarkerPath + " bytes=" + (_previousRaw != null ? _previousRaw.Length : 0));
                }
            } catch (Exception e) { Trace.Log("CRASH marker read failed: " + e.Message); }
            // Set even when the read threw, so the check is never retried in this process.
            _markerChecked = true;

            // The mirrored log tail is overwritten by the first marker write, so
            // read the previous session's copy before that happens.
            if (!string.IsNullOrEmpty(_previousRaw)) {
                try {
                    _bootPrevTail = ReadTailText(PrevTailPath, PrevMirrorMaxBytes);
                } catch (Exception e) { Trace.Log("CRASH prev-mirror read failed: " + e.Message); }
            }

            // Both hooks end in ClearMarker, which deletes only once per instance.
            Application.quitting += OnQuitting;
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
            // Starts this session's marker and overwrites the tail mirror with the current console
            // log.
            WriteMarkerNow("boot");
        }

        static void OnQuitting() { ClearMarker("Application.quitting"); }

        /// <summary>
        /// Static handlers resolve the reporter through _instance when they fire; after
        /// OnApplicationQuit or OnDestroy has nulled it, they delete nothing.
        /// </summary>
        static void OnProcessExit(object sender, EventArgs e) { ClearMarker("ProcessExit"); }

        /// <summary>
        /// Handling runs as a coroutine so it can wait for the upload callback across frames.
        /// </summary>
        void Start() {
            if (!string.IsNullOrEmpty(_previousRaw)) {
                StartCoroutine(HandlePreviousRoutine());
            }
        }

        void Update() {
            string phase = ComputePhase();
            // A phase change writes at once and logs a reason, independently of the flush timer.
            if (phase != _phase) {
                _phase = phase;
                _phaseSince = Time.unscaledTime;
                WriteMarkerNow("phase=" + phase);
            }
            // Routine flush; passing null keeps these periodic writes out of the trace.
            if (Time.unscaledTime >= _nextFlush) {
                _nextFlush = Time.unscaledTime + FlushSeconds;
                WriteMarkerNow(null);
            }
        }

        void OnApplicationQuit() {
            ClearMarker("OnApplicationQuit");
            // Once _instance is null, WriteMarkerNow and the other hooks return early, so nothing
            // recreates the marker after it is deleted.
            if (_instance == this) { _instance = null; }
        }

        static void ClearMarker(string reason) {
            CrashReporter reporter = _instance;
            // Only the first hook that reaches this point does the work.
            if (reporter == null || reporter._markerCleared) return;
            try {
                bool existed = File.Exists(MarkerPath);
                if (existed) File.Delete(MarkerPath);
                // Set only after a successful delete; if the delete throws, the flag stays false
                // and a later hook tries again.
                reporter._markerCleared = true;
                Trace.Log("CRASH clean quit marker cleared why=" + reason + " existed=" + (existed ? 1 : 0));
            } catch (Exception e) { Trace.Log("CRASH clean quit marker delete failed why=" + reason + " " + e.Message); }
        }

        /// <summary>
        /// ReferenceEquals bypasses Unity's overloaded equality and compares the raw references.
        /// </summary>
        void OnDestroy() { if (ReferenceEquals(_instance, this)) { _instance = null; } }

        /// <summary>
        /// A running run outranks an open forge. Inside a run, an extraction zone that is
        /// channeling or has its window open gives "extract".
        /// </summary>
        static string ComputePhase() {
            RunManager rm = RunManager.I;
            if (rm != null && rm.State == RunState.Running) {
                ExtractionZone zone = Zone();
                if (zone != null && (zone.Channeling || zone.WindowOpen)) {
                    return "extract";
                }
                return "run";
            }
            if (GameHUD.ForgeOpen) return "forge";
            return "menu";
        }

        /// <summary>
        /// Caches the first zone found. If none exists, null is stored and the search repeats on
        /// the next call. The cached check uses Unity's equality, so a destroyed zone also triggers
        /// a new search.
        /// </summary>
        static ExtractionZone Zone() {
            if (_instance != null && _instance._zone != null) return _instance._zone;
            ExtractionZone zone = FindFirstObjectByType<ExtractionZone>();
            if (_instance != null) _instance._zone = zone;
            return zone;
        }

        /// <summary>
        /// During a run this reports the run's time; otherwise it reports seconds in the current
        /// phase. For example, a phase starting at 100.4 read at 112.6 rounds 12.2 to 12. Results
        /// are floored at zero.
        /// </summary>
        int PhaseSeconds() {
            RunManager rm = RunManager.I;
            if (rm != null && rm.State == RunState.Running) {
                return Mathf.Max(0, Mathf.RoundToInt(rm.RunTime));
            }
            return Mathf.Max(0, Mathf.RoundToInt(Time.unscaledTime - _phaseSince));
        }

        /// <summary>
        /// Returns the character count of the marker written, or 0 when there is no reporter or
        /// composing or writing fails.
        /// </summary>
        public static int WriteMarkerNow(string why) {
            CrashReporter reporter = _instance;
            if (reporter == null) return 0;
            string json;
            try {
                json = reporter.ComposeMarker();
            } catch (Exception e) {
                Trace.Log("CRASH marker compose failed: " + e.Message);
                return 0;
            }
            try {
                // The write goes through a temp file and a replace rather than writing the marker
                // file in place.
                WriteAtomic(MarkerPath, json);
                // Mirroring follows the marker write, so when the marker write throws, the tail
                // copy is not refreshed either.
                MirrorLog();
                if (!string.IsNullOrEmpty(why)) {
                    Trace.Log("CRASH marker phase=" + reporter._phase + " bytes=" + json.Length + " why=" + why);
                }
                return json.Length;
            } catch (Exception e) {
                Trace.Log("CRASH marker write failed: " + e.Message);
                return 0;
            }
        }

        string ComposeMarker() {
            RunManager rm = RunManager.I;
            string stats = FeedbackPanel.StatsSnapshotJson();
            string logTail = FeedbackPanel.LogTailJson();
            // stats and logTail are appended raw below, not escaped, so anything without the
            // expected opening bracket is replaced by an empty object or array.
            if (string.IsNullOrEmpty(stats) || stats[0] != '{') stats = "{}";
            if (string.IsNullOrEmpty(logTail) || logTail[0] != '[') logTail = "[]";

            StringBuilder sb = new StringBuilder(4096);
            sb.Append('{');
            sb.Append("\"v\":1,\"build\":");
            Esc(sb, BuildInfo.Version);
            sb.Append(",\"bstamp\":");
            Esc(sb, BuildInfo.BuildStamp);
            sb.Append(",\"startedAt\":");
            Esc(sb, _startedAt);
            sb.Append(",\"phase\":");
            Esc(sb, _phase);
            sb.Append(",\"runSeconds\":").Append(PhaseSeconds().ToString(CultureInfo.InvariantCulture));
            // Floored at 1, the same lower bound ParseMarker clamps level to when reading it back.
            sb.Append(",\"level\":").Append((rm != null ? Mathf.Max(1, rm.Level) : 1).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"salvage\":").Append(SalvageNow(rm).ToString(CultureInfo.InvariantCulture));
            // Written as 1 or 0 so LongValue can read it back as a number.
            sb.Append(",\"qa\":").Append(RunTelemetry.QaLaunched ? "1" : "0");
            sb.Append(",\"stats\":").Append(stats);
            sb.Append(",\"logTail\":").Append(logTail);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// During a run this is the credit value of carried salvage; otherwise it is Meta.Total.
        /// </summary>
        static int SalvageNow(RunManager rm) {
            if (rm != null && rm.State == RunState.Running) {
                return Economy.Credits(rm.SalvageCarried);
            }
            return Meta.Total;
        }

        static void WriteAtomic(string path, string json) {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            try {
                if (File.Exists(path)) {
                    // File.Replace requires the destination to exist, so a missing file goes
                    // through Move instead.
                    File.Replace(tmp, path, null);
                } else {
                    File.Move(tmp, path);
                }
            } catch (Exception) {
                // If the Replace or Move fails, the destination is deleted and the temp file is
                // moved in; an exception here reaches the caller's catch.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
        }

        static bool HasCrashEvidence(IList<string> lines) { return ContainsAny(lines, CrashMarkers); }

        static bool LooksCleanExit(IList<string> lines) { return ContainsAny(lines, CleanMarkers); }

        /// <summary>
        /// A null list or empty lines never match. For example, "Received signal SIGSEGV"
        /// lowercases to a line that contains "received signal", so the result is true.
        /// </summary>
        static bool ContainsAny(IList<string> lines, string[] needles) {
            if (lines == null) return false;
            for (int i = 0; i < lines.Count; i++) {
                string line = lines[i];
                if (string.IsNullOrEmpty(line)) continue;
                string lower = line.ToLowerInvariant();
                for (int n = 0; n < needles.Length; n++) {
                    if (lower.IndexOf(needles[n], StringComparison.Ordinal) >= 0) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks run in this order: QA sessions are never suppressed, then crash evidence is never
        /// suppressed, then clean markers suppress. With no log at all, only a "menu" or "forge"
        /// phase is suppressed. For example, "run" with no evidence, no clean marker and no tail
        /// returns false and is reported.
        /// </summary>
        static bool ShouldSuppress(bool evidence, bool cleanExit, bool hasTail, string phase, bool qa) {
            if (qa) return false;
            if (evidence) return false;
            if (cleanExit) return true;
            if (!hasTail && (string.Equals(phase, "menu", StringComparison.Ordinal) || string.Equals(phase, "forge", StringComparison.Ordinal))) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Requires only a leading '{'. Keys are located by substring search, and any missing or
        /// malformed key falls back to the defaults shown.
        /// </summary>
        static bool ParseMarker(string raw, out Previous prev) {
            prev = default(Previous);
            if (string.IsNullOrEmpty(raw) || raw[0] != '{') return false;
            prev.Raw = raw;
            prev.Build = StrValue(raw, "build") ?? "?";
            prev.Bstamp = StrValue(raw, "bstamp") ?? "?";
            prev.Phase = StrValue(raw, "phase") ?? "unknown";
            prev.StartedAt = StrValue(raw, "startedAt") ?? "?";
            // Clamps hostile or stale values, for example level 0 becomes 1, level 5000 becomes
            // 999, and salvage -5 becomes 0.
            prev.RunSeconds = (int)Mathf.Clamp(LongValue(raw, "runSeconds", 0L), 0f, 1e8f);
            prev.Level = (int)Mathf.Clamp(LongValue(raw, "level", 1L), 1f, 999f);
            prev.Salvage = (int)Mathf.Clamp(LongValue(raw, "salvage", 0L), 0f, 2e9f);
            prev.Qa = LongValue(raw, "qa", 0L) != 0L;
            prev.StatsJson = RawValue(raw, "stats");
            prev.LogJson = RawValue(raw, "logTail");
            // Applies the same first-character guards as ComposeMarker, since both values later go
            // into the report unescaped.
            if (prev.StatsJson == null || prev.StatsJson[0] != '{') prev.StatsJson = "{}";
            if (prev.LogJson == null || prev.LogJson[0] != '[') prev.LogJson = "[]";
            return true;
        }

        IEnumerator HandlePreviousRoutine() {
            // Resumes on the next frame before doing any work.
            yield return null;
            Previous prev;
            bool parsed = ParseMarker(_previousRaw, out prev);
            // Copies the marker into ReportedPath before any upload. If this session dies
            // mid-report, the next Awake dumps that copy as "claimed" and deletes it instead of
            // resending.
            string claim = ClaimMarker(_previousRaw);
            // A parse or a successful claim is enough to continue; an unparsed marker goes ahead
            // with the unknown phase and zero seconds.
            if (!parsed && claim == null) {
                Trace.Log("CRASH previous marker unreadable and unclaimable; discarded");
                yield break;
            }

            string phase = parsed ? prev.Phase : "unknown";
            int seconds = parsed ? prev.RunSeconds : 0;
            Trace.Log("CRASH AUTO previous phase=" + phase + " seconds=" + seconds + " build=" + (parsed ? prev.Build : "?") + " claim=" + (claim ?? "none"));

            string message = "AUTO CRASH REPORT — previous session ended unexpectedly while in " + phase + " after " + seconds + "s";
            string context = BuildCrashContext(prev, parsed);
            // QA sessions mark the report's contact field with "qa-crash".
            string contact = prev.Qa ? "qa-crash" : "";

            string prevLogPath;
            // Prefers the boot snapshot of the mirrored tail and falls back to previous-session
            // log files.
            List<string> prevLog = ReadPrevLogTail(out prevLogPath);
            if (prevLog == null || prevLog.Count == 0) {
                Trace.Log("CRASH prev-log none");
            } else {
                Trace.Log("CRASH prev-log lines=" + prevLog.Count + " path=" + prevLogPath);
            }

            // Marker log lines come first, then the "[prev]" lines, trimmed to the newest
            // LogBudget entries.
            List<string> merged = MergeCrashLog(prev.LogJson, prevLog);
            string logJson = FeedbackPanel.LogArrayJson(merged);
            int prevCount = prevLog != null ? prevLog.Count : 0;
            Trace.Log("CRASH AUTO log lines=" + merged.Count + " marker=" + (merged.Count - prevCount) + " prev=" + prevCount);

            string body = FeedbackPanel.ReportBody("crash", message, contact, context, prev.StatsJson, logJson);
            // Dumped before any gating, so every detected dirty exit leaves a local file, even
            // when the report is suppressed or unsent.
            string dump = DumpCrashBody(body);
            Trace.Log("CRASH AUTO dump=" + (dump ?? "failed"));

            bool hasTail;
            // Evidence draws on more lines than the report: the merged log plus the whole boot
            // snapshot and each candidate file, unsanitised.
            List<string> evidenceLines = BuildEvidenceLines(merged, out hasTail);
            bool evidence = HasCrashEvidence(evidenceLines);
            bool cleanExit = LooksCleanExit(evidenceLines);
            // Unlike the contact tag, the QA gate requires a parsed marker.
            bool qa = parsed && prev.Qa;
            Trace.Log("CRASH AUTO gate phase=" + phase + " evidence=" + (evidence ? 1 : 0) + " clean=" + (cleanExit ? 1 : 0) + " tail=" + (hasTail ? 1 : 0) + " qa=" + (qa ? 1 : 0));

            if (ShouldSuppress(evidence, cleanExit, hasTail, phase, qa)) {
                Trace.Log("CRASH AUTO suppressed clean-exit phase=" + phase + " evidence=0 clean=" + (cleanExit ? 1 : 0) + " tail=" + (hasTail ? 1 : 0) + " dump=" + (dump ?? "failed"));
                // Removes the claim so the next launch does not dump it again.
                DeleteQuiet(ReportedPath);
                FinishBootReport();
                yield break;
            }

            // With sharing off, the report is kept only as the local dump. A QA session still
            // quits, with exit code 0.
            if (!Settings.ShareRuns) {
                Trace.Log("CRASH AUTO share-off local=" + (dump ?? "failed") + " phase=" + phase);
                DeleteQuiet(ReportedPath);
                FinishBootReport();
                if (prev.Qa) QuitSoon(0);
                yield break;
            }

            bool done = false;
            bool sent = false;
            // Stays "no-panel" when SubmitCrash does not start.
            string detail = "no-panel";
            // The callback may arrive after the wait below has given up; it then only changes
            // locals that are no longer read.
            bool started = FeedbackPanel.SubmitCrash(message, contact, context, prev.StatsJson, logJson, (ok, info) => {
                done = true;
                sent = ok;
                detail = info;
            });
            // Waits up to 25 real seconds for the callback. If the submit never started, control
            // falls through with sent false.
            if (started) {
                float t0 = Time.unscaledTime;
                while (!done && Time.unscaledTime - t0 < 25f) {
                    yield return null;
                }
            }

            Trace.Log("CRASH AUTO " + (sent ? "sent id=" : "failed ") + detail + " contact=" + contact + " phase=" + phase + " seconds=" + seconds + " dump=" + (dump ?? "failed"));
            // After a failure the claim file stays, so the next Awake keeps it as a "claimed" dump
            // rather than submitting again.
            if (sent) {
                DeleteQuiet(ReportedPath);
            } else {
                Trace.Log("CRASH AUTO kept unsent payload locally=" + (dump ?? "failed"));
            }
            FinishBootReport();
            // A QA session exits with 0 after a send and 1 otherwise.
            if (prev.Qa) QuitSoon(sent ? 0 : 1);
        }

        static List<string> ReadPrevLogTail(out string usedPath) {
            usedPath = null;
            if (!string.IsNullOrEmpty(_bootPrevTail)) {
                List<string> lines = SanitiseTail(_bootPrevTail);
                if (lines != null && lines.Count > 0) {
                    // The "#boot" suffix only marks in the trace that the lines came from the
                    // Awake snapshot rather than a file read now.
                    usedPath = PrevTailPath + "#boot";
                    return lines;
                }
            }
            return TailFromCandidates(out usedPath);
        }

        /// <summary>
        /// The first candidate, in PrevLogCandidates order, that yields any usable line wins.
        /// </summary>
        static List<string> TailFromCandidates(out string usedPath) {
            usedPath = null;
            List<string> candidates = PrevLogCandidates();
            for (int i = 0; i < candidates.Count; i++) {
                List<string> lines = SanitiseTail(ReadTailText(candidates[i], PrevLogMaxBytes));
                if (lines != null && lines.Count != 0) {
                    usedPath = candidates[i];
                    return lines;
                }
            }
            return null;
        }

        /// <summary>
        /// Normalises CRLF and lone CR, then walks backwards collecting up to PrevLogMaxLines
        /// sanitised lines, each prefixed "[prev] ". It then reverses them to restore file order,
        /// so with 100 usable lines the last 40 come out in order. Lines that sanitise to empty do
        /// not count toward the cap.
        /// </summary>
        static List<string> SanitiseTail(string text) {
            if (string.IsNullOrEmpty(text)) return null;
            string[] rows = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            List<string> lines = new List<string>(PrevLogMaxLines);
            for (int i = rows.Length - 1; i >= 0 && lines.Count < PrevLogMaxLines; i--) {
                string row = rows[i].Trim();
                if (row.Length == 0) continue;
                string clean = FeedbackPanel.SanitiseLogLine(row);
                if (!string.IsNullOrEmpty(clean)) lines.Add("[prev] " + clean);
            }
            lines.Reverse();
            return lines;
        }

        /// <summary>
        /// hasTail becomes true when any source contributes text, including the merged report log
        /// alone, since that log carries the marker's own lines.
        /// </summary>
        static List<string> BuildEvidenceLines(List<string> reportLog, out bool hasTail) {
            List<string> lines = new List<string>(512);
            hasTail = false;
            if (reportLog != null && reportLog.Count > 0) {
                lines.AddRange(reportLog);
                hasTail = true;
            }
            AddSnapshotLines(lines, _bootPrevTail, ref hasTail);
            List<string> candidates = PrevLogCandidates();
            for (int i = 0; i < candidates.Count; i++) {
                AddSnapshotLines(lines, ReadTailText(candidates[i], PrevMirrorMaxBytes), ref hasTail);
            }
            return lines;
        }

        /// <summary>
        /// Any non-empty text sets hasTail, even when every row is blank. The 4096-line cap counts
        /// lines already in the list and takes rows from the start of the text, so with 60 lines
        /// present, at most 4036 more are added.
        /// </summary>
        static void AddSnapshotLines(List<string> lines, string text, ref bool hasTail) {
            if (string.IsNullOrEmpty(text)) return;
            hasTail = true;
            string[] rows = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < rows.Length && lines.Count < 4096; i++) {
                string row = rows[i].Trim();
                if (row.Length > 0) lines.Add(row);
            }
        }

        /// <summary>
        /// Lists the sibling of the current console log first, then a per-platform log folder on
        /// macOS and Windows; other platforms get only the sibling. Lookup failures just leave a
        /// path out.
        /// </summary>
        static List<string> PrevLogCandidates() {
            List<string> paths = new List<string>(4);
            try {
                string consoleLog = Application.consoleLogPath;
                if (!string.IsNullOrEmpty(consoleLog)) {
                    string dir = Path.GetDirectoryName(consoleLog);
                    if (!string.IsNullOrEmpty(dir)) paths.Add(Path.Combine(dir, "Player-prev.log"));
                }
            } catch (Exception) { }

            string company = Application.companyName;
            string product = Application.productName;
            if (!string.IsNullOrEmpty(company) && !string.IsNullOrEmpty(product)) {
                try {
                    RuntimePlatform platform = Application.platform;
                    if (platform == RuntimePlatform.OSXPlayer || platform == RuntimePlatform.OSXEditor) {
                        paths.Add(Path.Combine(new string[] { Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Library", "Logs", company, product, "Player-prev.log" }));
                    } else if (platform == RuntimePlatform.WindowsPlayer || platform == RuntimePlatform.WindowsEditor) {
                        // Appends "Low" to the LocalApplicationData path string, so
                        // "...\AppData\Local" becomes "...\AppData\LocalLow".
                        paths.Add(Path.Combine(new string[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "Low", company, product, "Player-prev.log" }));
                    }
                } catch (Exception) { }
            }

            // Removes later duplicates and keeps the first occurrence. Scanning from the end keeps
            // the indices still to be visited valid after RemoveAt.
            for (int i = paths.Count - 1; i >= 0; i--) {
                for (int j = 0; j < i; j++) {
                    if (string.Equals(paths[i], paths[j], StringComparison.Ordinal)) {
                        paths.RemoveAt(i);
                        break;
                    }
                }
            }
            return paths;
        }

        /// <summary>
        /// FileShare.ReadWrite allows reading a log that is still open for writing. For a
        /// 300000-byte file and a 65536 cap, it seeks to 234464 and reads the last 65536 bytes. It
        /// returns null for a missing path or any error, and an empty string for an empty file.
        /// </summary>
        static string ReadTailText(string path, int maxBytes) {
            try {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    long length = fs.Length;
                    long start = Math.Max(0L, length - maxBytes);
                    fs.Seek(start, SeekOrigin.Begin);
                    byte[] buffer = new byte[length - start];
                    int read = 0;
                    while (read < buffer.Length) {
                        int n = fs.Read(buffer, read, buffer.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    return Encoding.UTF8.GetString(buffer, 0, read);
                }
            } catch (Exception e) {
                Trace.Log("CRASH tail read failed path=" + path + " " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// When there is no console log or it is empty, the previous mirror file is left as it was.
        /// </summary>
        static void MirrorLog() {
            try {
                string consoleLog = Application.consoleLogPath;
                if (string.IsNullOrEmpty(consoleLog)) return;
                string tail = ReadTailText(consoleLog, PrevMirrorMaxBytes);
                if (string.IsNullOrEmpty(tail)) return;
                WriteAtomic(PrevTailPath, tail);
            } catch (Exception e) { Trace.Log("CRASH prevtail mirror failed: " + e.Message); }
        }

        /// <summary>
        /// For example, 50 marker lines plus 40 previous lines make 90; the first 30 marker lines
        /// are removed, leaving 20 marker lines and all 40 previous lines.
        /// </summary>
        static List<string> MergeCrashLog(string markerLogJson, List<string> prevTail) {
            List<string> merged = new List<string>(68);
            List<string> markerLines = ParseStringArray(markerLogJson);
            if (markerLines.Count > 0) merged.AddRange(markerLines);
            if (prevTail != null && prevTail.Count > 0) merged.AddRange(prevTail);
            if (merged.Count > LogBudget) merged.RemoveRange(0, merged.Count - LogBudget);
            return merged;
        }

        /// <summary>
        /// Minimal scanner. It skips to the first '[' and then reads consecutive quoted strings
        /// separated by commas or whitespace. It stops at the first token that is not a string,
        /// such as ']'. Text without '[' yields an empty list, and an unterminated final string
        /// runs to the end of the text.
        /// </summary>
        static List<string> ParseStringArray(string json) {
            List<string> items = new List<string>();
            if (string.IsNullOrEmpty(json)) return items;
            int i = 0;
            while (i < json.Length && json[i] != '[') i++;
            i++;
            while (i < json.Length) {
                while (i < json.Length && (json[i] == ',' || char.IsWhiteSpace(json[i]))) i++;
                if (i >= json.Length || json[i] != '"') break;
                int start = i + 1;
                bool escaped = false;
                int end = start;
                for (; end < json.Length; end++) {
                    char ch = json[end];
                    if (escaped) escaped = false;
                    else if (ch == '\\') escaped = true;
                    else if (ch == '"') break;
                }
                items.Add(Unescape(json.Substring(start, end - start)));
                i = end + 1;
            }
            return items;
        }

        /// <summary>
        /// Unparsed markers fall back to the current build info. The platform always comes from the
        /// running player, not from the marker.
        /// </summary>
        static string BuildCrashContext(Previous prev, bool parsed) {
            StringBuilder sb = new StringBuilder(320);
            sb.Append('{');
            sb.Append("\"build\":");
            Esc(sb, parsed ? prev.Build : BuildInfo.Version);
            sb.Append(",\"bstamp\":");
            Esc(sb, parsed ? prev.Bstamp : BuildInfo.BuildStamp);
            sb.Append(",\"phase\":");
            Esc(sb, parsed ? prev.Phase : "unknown");
            sb.Append(",\"platform\":");
            Esc(sb, Application.platform.ToString());
            sb.Append(",\"runSeconds\":").Append((parsed ? prev.RunSeconds : 0).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"level\":").Append((parsed ? prev.Level : 1).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"salvage\":").Append((parsed ? prev.Salvage : 0).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"startedAt\":");
            Esc(sb, parsed ? prev.StartedAt : "?");
            sb.Append(",\"qa\":").Append(prev.Qa ? "1" : "0");
            sb.Append(",\"marker\":");
            Esc(sb, MarkerFileName);
            sb.Append('}');
            return sb.ToString();
        }

        void FinishBootReport() { _previousRaw = null; }

        /// <summary>
        /// Quits through a delayed coroutine when a reporter exists; otherwise it quits at once.
        /// </summary>
        static void QuitSoon(int code) {
            CrashReporter reporter = _instance;
            if (reporter != null) {
                reporter.StartCoroutine(reporter.QuitRoutine(code));
                return;
            }
            Application.Quit(code);
        }

        IEnumerator QuitRoutine(int code) {
            yield return null;
            // Waits in real time, so timeScale does not stretch the delay.
            yield return new WaitForSecondsRealtime(0.5f);
            Trace.Log("CRASH AUTO qa-crash quitting code=" + code);
            Application.Quit(code);
        }

        /// <summary>
        /// Returns the claim path, or null for empty input or a failed write.
        /// </summary>
        static string ClaimMarker(string raw) {
            try {
                if (string.IsNullOrEmpty(raw)) return null;
                WriteAtomic(ReportedPath, raw);
                return ReportedPath;
            } catch (Exception e) {
                Trace.Log("CRASH claim failed: " + e.Message);
                return null;
            }
        }

        static string DumpLocal(string raw, string tag) {
            try {
                // The name uses local time to the second. Unlike DumpCrashBody, this method
                // neither adds a counter suffix nor prunes.
                string path = Path.Combine(Application.persistentDataPath, "crash-" + DateTime.Now.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture) + "-" + tag + ".json");
                File.WriteAllText(path, raw ?? "{}", new UTF8Encoding(false));
                return path;
            } catch (Exception e) {
                Trace.Log("CRASH dump failed: " + e.Message);
                return null;
            }
        }

        static string DumpCrashBody(string body) {
            try {
                // The stem has millisecond resolution, and a "-1", "-2" suffix is added until the
                // name is free.
                string stem = "crash-" + DateTime.Now.ToString("yyyyMMddTHHmmssfff", CultureInfo.InvariantCulture);
                string path = Path.Combine(Application.persistentDataPath, stem + ".json");
                int n = 1;
                while (File.Exists(path)) {
                    path = Path.Combine(Application.persistentDataPath, stem + "-" + n.ToString(CultureInfo.InvariantCulture) + ".json");
                    n++;
                }
                File.WriteAllText(path, body ?? "{}", new UTF8Encoding(false));
                // Pruning runs after the write, so the new file counts toward the MaxDumps that
                // are kept.
                PruneDumps();
                return path;
            } catch (Exception e) {
                Trace.Log("CRASH dump failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Both body dumps and "claimed" dumps match the pattern. For example, with 7 files they
        /// are sorted oldest first by write time and the first 2 are deleted.
        /// </summary>
        static void PruneDumps() {
            try {
                string[] files = Directory.GetFiles(Application.persistentDataPath, "crash-*.json");
                if (files.Length <= MaxDumps) return;
                Array.Sort(files, (a, b) => File.GetLastWriteTimeUtc(a).CompareTo(File.GetLastWriteTimeUtc(b)));
                for (int i = 0; i < files.Length - MaxDumps; i++) {
                    DeleteQuiet(files[i]);
                }
            } catch (Exception) { }
        }

        static void DeleteQuiet(string path) {
            try {
                if (File.Exists(path)) File.Delete(path);
            } catch (Exception) { }
        }

        /// <summary>
        /// Finds the first occurrence of "key": anywhere in the text, with no whitespace allowed
        /// after the colon. ComposeMarker writes the scalar keys before stats and logTail, so those
        /// matches are top-level. Objects and arrays are cut by depth counting outside strings,
        /// strings are returned with their quotes, and other values run to the next ',' or '}' and
        /// are trimmed. For example, {"level":7,"qa":0} gives "7" for level. An unbalanced value
        /// returns null.
        /// </summary>
        static string RawValue(string json, string key) {
            if (string.IsNullOrEmpty(json)) return null;
            string needle = "\"" + key + "\":";
            int start = json.IndexOf(needle, StringComparison.Ordinal);
            if (start < 0) return null;
            start += needle.Length;
            if (start >= json.Length) return null;

            char first = json[start];
            if (first == '{' || first == '[') {
                char close = first == '{' ? '}' : ']';
                int depth = 0;
                bool inString = false;
                bool escaped = false;
                for (int i = start; i < json.Length; i++) {
                    char ch = json[i];
                    if (inString) {
                        if (escaped) escaped = false;
                        else if (ch == '\\') escaped = true;
                        else if (ch == '"') inString = false;
                    } else if (ch == '"') {
                        inString = true;
                    } else if (ch == first) {
                        depth++;
                    } else if (ch == close) {
                        depth--;
                        if (depth == 0) return json.Substring(start, i - start + 1);
                    }
                }
                return null;
            }

            if (first == '"') {
                bool escaped = false;
                for (int i = start + 1; i < json.Length; i++) {
                    char ch = json[i];
                    if (escaped) escaped = false;
                    else if (ch == '\\') escaped = true;
                    else if (ch == '"') return json.Substring(start, i - start + 1);
                }
                return null;
            }

            int end = start;
            while (end < json.Length && json[end] != ',' && json[end] != '}') end++;
            return json.Substring(start, end - start).Trim();
        }

        /// <summary>
        /// A value that is not a string yields null, so the caller's "?" or "unknown" default
        /// applies.
        /// </summary>
        static string StrValue(string json, string key) {
            string raw = RawValue(json, key);
            if (raw == null || raw.Length < 2 || raw[0] != '"') return null;
            return Unescape(raw.Substring(1, raw.Length - 2));
        }

        /// <summary>
        /// For example, "runSeconds":42 gives 42, while a quoted or missing value returns the
        /// fallback.
        /// </summary>
        static long LongValue(string json, string key, long fallback) {
            string raw = RawValue(json, key);
            long value;
            if (raw != null && long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) {
                return value;
            }
            return fallback;
        }

        static string Unescape(string s) {
            if (s.IndexOf('\\') < 0) return s;
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++) {
                char ch = s[i];
                if (ch != '\\' || i + 1 >= s.Length) {
                    sb.Append(ch);
                    continue;
                }
                i++;
                char esc = s[i];
                switch (esc) {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (i + 4 < s.Length && int.TryParse(s.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) {
                            sb.Append((char)code);
                            i += 4;
                        } else {
                            sb.Append('u');
                        }
                        break;
                    default: sb.Append(esc); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A null value becomes an empty JSON string. Quote, backslash, newline, return and tab are
        /// escaped, and other control characters are dropped, so a"b followed by a newline is
        /// written as "a\"b\n".
        /// </summary>
        static void Esc(StringBuilder sb, string s) {
            sb.Append('"');
            if (s != null) {
                for (int i = 0; i < s.Length; i++) {
                    char ch = s[i];
                    switch (ch) {
                        case '"': sb.Append("\\\""); break;
                        case '\\': sb.Append("\\\\"); break;
                        case '\n': sb.Append("\\n"); break;
                        case '\r': sb.Append("\\r"); break;
                        case '\t': sb.Append("\\t"); break;
                        default:
                            if (!char.IsControl(ch)) sb.Append(ch);
                            break;
                    }
                }
            }
            sb.Append('"');
        }
    }
}
