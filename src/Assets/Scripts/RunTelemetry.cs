using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Meltavik
{
    /// Per-run telemetry. Builds one RunRecord while a run is playing, then
    /// finalizes it once and submits it.
    ///
    /// This type OWNS the record; it never computes damage, drops or XP. Every
    /// On* hook below is an additive observer fired next to mechanics the game
    /// already decided, and no-ops while no record is active.
    ///
    /// No capture work in the frame loop beyond two float accumulations, a
    /// live count and, once per cadence window (10 s unscaled), an append.
    /// Finalization builds the JSON and runs the validation ONCE, at run end.
    [DefaultExecutionOrder(-400)]
    public class RunTelemetry : MonoBehaviour
    {
        /// <summary>
        /// Public handle set in Awake. The static hooks below read _instance instead, and OnDestroy
        /// clears only that one.
        /// </summary>
        public static RunTelemetry I;
        public static bool Recording
        {
            get { return _instance != null && _instance._active; }
        }
        public static bool Synthetic
        {
            get { return _instance != null && _instance._synthetic; }
        }
        /// QA launch marker. Process-static: every run made in that process
        /// carries it into the submission.
        public static bool QaLaunched { get; private set; }
        /// Test seam: QaLaunched's setter is private so ordinary code can never
        /// clear the marker, but a test must restore it afterwards.
        public static void SetQaLaunched(bool value) { QaLaunched = value; }
        public static RunRecord LastRecord
        {
            get { return _instance != null ? _instance._rec : null; }
        }

        /// <summary>
        /// These counts must match the lengths of the name tables below. UpgradeCount also bounds
        /// which UpgradeId values can be counted as offers.
        /// </summary>
        const int DealtCount = 4, TakenCount = 4, KindCount = 6, UpgradeCount = 16;
        const float TickSeconds = 10f;
        static readonly string[] DealtSources = { "bolt", "drone", "chain", "other" };
        static readonly string[] TakenSources = { "contact", "bolt", "explode", "slam" };
        static readonly string[] KindNames = { "Chaser", "Brute", "Spitter", "Bomber", "Flayer", "Warden" };
        public const string CapSecondWind = "SECOND_WIND";
        public const string CapVolley = "VOLLEY";
        public const string CapWake = "WAKE";

        // Run-id tiebreak, rolled from the engine stream.
        static string RandomHex6()
        {
            // The int Range max is exclusive, so the value is 0 to 0xFFFFFF and always fits six
            // hex digits. x6 zero-pads, so 0xA3 becomes "0000a3".
            return ((uint)UnityEngine.Random.Range(0, 0x1000000)).ToString("x6", CultureInfo.InvariantCulture);
        }

        RunRecord _rec;          // the run being built; kept after finish so
                                 // the QA mode + tests can inspect it
        bool _active;            // counters count only while true
        bool _finalized;
        bool _synthetic;        // QA mode: deterministic fixture, no game clocks
        float _runClock;        // scaled seconds since run start (fallback clock)
        float _tickClock;       // unscaled seconds into the current 10 s window
        int _dmgSoFar;          // damageSoFar at the last tick
        float _salvageEarned;   // exact earned credits, rounded once at finalize
        int _peakSwarm;
        string _lastKiller;
        readonly int[] _kills = new int[KindCount];
        readonly int[] _dealt = new int[DealtCount];
        readonly int[] _taken = new int[TakenCount];
        readonly int[] _offers = new int[UpgradeCount];
        static RunTelemetry _instance;

        int _shotsFired;     // shots the player fired this run
        int _shotsHit;       // shots that landed

        void Awake()
        {
            // The last instance to wake wins. The -400 order makes this Awake run before
            // default-order scripts.
            _instance = this;
            I = this;
        }

        /// Crash safety: teardown and quit call the same finalize the win /
        /// death hooks do, so an unfinalized active record becomes end "quit".
        void OnDestroy()
        {
            if (_active && !_finalized) Finish("quit", true);
            if (_instance == this) _instance = null;
        }

        void OnApplicationQuit()
        {
            if (_active && !_finalized) Finish("quit", true);
        }

        void Update()
        {
            if (!_active) return;
            RunManager rm = RunManager.I;
            // Clocks freeze outside Running. Unscaled time keeps flowing in a pause, so without
            // this check a pause would still advance the tick window.
            if (_synthetic || rm == null || rm.State != RunState.Running) return;
            // The tick cadence follows wall time even when the time scale is slowed. The fallback
            // run clock follows game time.
            _tickClock += Time.unscaledDeltaTime;
            _runClock += Time.deltaTime;
            int live = rm.Enemies != null ? rm.Enemies.Count : 0;
            if (live > _peakSwarm) _peakSwarm = live;
            if (_tickClock >= TickSeconds)
            {
                // Subtracting keeps the overshoot, so 10.3 s leaves 0.3 s for the next window. A
                // 25 s stall leaves 15, which is reset to 0, so it yields one tick.
                _tickClock -= TickSeconds;
                // A long stall never queues a burst of catch-up ticks.
                if (_tickClock >= TickSeconds) _tickClock = 0f;
                AddTick();
            }
        }

        public static void OnRunStart()
        {
            if (_instance == null) return;
            _instance.StartRecord(false);
        }

        public static void OnRunEnd(string end)
        {
            if (_instance == null) return;
            _instance.Finish(end, true);
        }

        /// Instance finish for callers already holding the telemetry object;
        /// a no-op once the record is finalized.
        public void FinishNow(string end)
        {
            if (_active && !_finalized) Finish(end, true);
        }

        void StartRecord(bool synthetic)
        {
            // An unfinished previous record is closed as a quit, without submitting.
            if (_active && !_finalized) Finish("quit", false);
            _synthetic = synthetic;
            _finalized = false;
            _active = true;
            _runClock = 0f;
            _tickClock = 0f;
            _dmgSoFar = 0;
            _salvageEarned = 0f;
            _peakSwarm = 0;
            _lastKiller = null;
            _shotsFired = 0;
            _shotsHit = 0;
            // The counter arrays are readonly and reused across runs, so they are cleared in
            // place.
            Array.Clear(_kills, 0, KindCount);
            Array.Clear(_dealt, 0, DealtCount);
            Array.Clear(_taken, 0, TakenCount);
            Array.Clear(_offers, 0, UpgradeCount);
            RunRecord rec = new RunRecord();
            DateTime utc = DateTime.UtcNow;
            // StartedAt and Id come from one UtcNow read, so they agree to the second. The hex
            // suffix separates starts within the same second.
            rec.StartedAt = utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            rec.Id = utc.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture) + "-" + RandomHex6();
            rec.Tester = Settings.TesterId;
            rec.Build = BuildInfo.Version;
            rec.Bstamp = BuildInfo.BuildStamp;
            rec.Plat = PlatformName();
            rec.Layout = LayoutName();
            rec.Seed = SeedValue();
            // Tree snapshot rides the record.
            for (int i = 0; i < Meta.Branches.Length; i++)
                rec.Tree.Add(new RunRecord.RunCount(i.ToString(CultureInfo.InvariantCulture), Meta.OwnedTier(Meta.Branches[i])));
            // Zeros up front so breakdown-vs-total identities hold structurally.
            for (int i = 0; i < DealtCount; i++) rec.DmgDealt.Add(new RunRecord.RunCount(DealtSources[i], 0));
            for (int i = 0; i < TakenCount; i++) rec.DmgTaken.Add(new RunRecord.RunCount(TakenSources[i], 0));
            _rec = rec;
            Trace.Log("RUNREC start id=" + rec.Id + " layout=" + rec.Layout + " tester=" + rec.Tester + " build=" + rec.Build);
        }

        /// Finalizes once: stats taken while RunManager is still ours,
        /// capstones off the player flags, end reason and the killing enemy's
        /// kind, then validation (warnings, never data changes) and JSON sizing.
        /// submit=false builds, validates and keeps the record, no upload.
        public RunRecord Finish(string end, bool submit)
        {
            if (!_active || _finalized) return _rec;
            // Set before any work so a nested call, such as a teardown during submission, returns
            // early instead of finishing twice.
            _finalized = true;
            RunRecord rec = _rec;
            RunManager rm = RunManager.I;
            PlayerController pc = PlayerController.I;
            // These fields are only empty if the record was filled from outside StartRecord.
            if (string.IsNullOrEmpty(rec.StartedAt))
                rec.StartedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(rec.Id))
                rec.Id = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture) + "-" + RandomHex6();
            rec.End = string.IsNullOrEmpty(end) ? "quit" : end;
            // Killer is kept only for a "dead" end, and can still be null if no hit carried a
            // kind.
            rec.Killer = rec.End == "dead" ? _lastKiller : null;
            rec.Seconds = Mathf.Max(0f, _synthetic ? _runClock : (rm != null ? rm.RunTime : _runClock));
            // A synthetic run keeps a preset positive Level. The result is never below 1.
            rec.Level = Mathf.Max(1, _synthetic && rec.Level > 0 ? rec.Level : (rm != null ? rm.Level : 1));
            // OnAugmentChosen caps this at 64.
            rec.Chosen = rec.Augments.Count;
            // Kill rows are emitted only for kinds with kills, and KillsTotal is their exact sum.
            rec.KillsTotal = 0;
            for (int i = 0; i < KindCount; i++)
            {
                if (_kills[i] <= 0) continue;
                rec.Kills.Add(new RunRecord.RunCount(KindNames[i], _kills[i]));
                rec.KillsTotal += _kills[i];
            }
            for (int i = 0; i < DealtCount; i++) rec.DmgDealt[i].Value = _dealt[i];
            for (int i = 0; i < TakenCount; i++) rec.DmgTaken[i].Value = _taken[i];
            for (int i = 0; i < UpgradeCount; i++)
            {
                if (_offers[i] > 0) rec.Offers.Add(new RunRecord.RunCount(AugmentId((UpgradeId)i), _offers[i]));
            }
            rec.ShotsFired = _shotsFired;
            rec.ShotsHit = _shotsHit;
            // Salvage is converted once from the accumulated float. Damage is converted per event
            // instead.
            rec.SalvageEarned = Economy.Credits(_salvageEarned);
            rec.SalvageSpent = 0;
            rec.Capstones.Clear();
            if (pc != null)
            {
                if (pc.SecondWind) rec.Capstones.Add(CapSecondWind);
                if (pc.Volley) rec.Capstones.Add(CapVolley);
                if (pc.HasWake) rec.Capstones.Add(CapWake);
            }
            // Peak also scans the tick list, so ticks from QaAddTick raise PeakSwarm even though
            // Update never sampled them. With live counts 4, 6 and 11, AvgSwarm is 21 / 3 = 7.0.
            // With no ticks it is 0.
            int total = 0;
            for (int i = 0; i < rec.Ticks.Count; i++)
            {
                total += rec.Ticks[i].Live;
                if (rec.Ticks[i].Live > _peakSwarm) _peakSwarm = rec.Ticks[i].Live;
            }
            rec.PeakSwarm = _peakSwarm;
            rec.AvgSwarm = rec.Ticks.Count > 0 ? (float)total / rec.Ticks.Count : 0f;
            // Both checks only report. The record-level error takes precedence in the submission.
            string verr = rec.Validate();
            string json = rec.ToJson();
            string serr = RunRecord.ValidateJson(json);
            Trace.Log("RUNREC built id=" + rec.Id + " end=" + rec.End + " seconds=" + rec.Seconds.ToString("0.0", CultureInfo.InvariantCulture)
                + " ticks=" + rec.Ticks.Count + " json=" + json.Length + " valid=" + (verr == null && serr == null));
            // From here the hooks no-op. _rec stays reachable through LastRecord.
            _active = false;
            if (submit) AnalyticsClient.OnRunFinished(rec, json, verr ?? serr, QaLaunched);
            return rec;
        }

        void AddTick()
        {
            RunRecord rec = _rec;
            // Once MaxTicks is reached, further ticks are dropped.
            if (rec == null || rec.Ticks.Count >= RunRecord.MaxTicks) return;
            RunManager rm = RunManager.I;
            int t = Mathf.RoundToInt(rm != null ? rm.RunTime : _runClock);
            int level = rm != null ? Mathf.Max(1, rm.Level) : 1;
            int live = rm != null && rm.Enemies != null ? rm.Enemies.Count : 0;
            // T stays strictly increasing. If the rounded time equals or precedes the last tick,
            // for example 20 after 20, it becomes 21.
            if (rec.Ticks.Count > 0 && t <= rec.Ticks[rec.Ticks.Count - 1].T) t = rec.Ticks[rec.Ticks.Count - 1].T + 1;
            rec.Ticks.Add(new RunRecord.RunTick(t, level, live, _dmgSoFar));
        }

        /// QA seam: appends one tick straight into the tick list, the same
        /// shape the clocked path appends, under the same cap.
        public static void QaAddTick(int t, int level, int live, int dmg)
        {
            if (_instance == null || _instance._rec == null) return;
            List<RunRecord.RunTick> ticks = _instance._rec.Ticks;
            if (ticks.Count >= RunRecord.MaxTicks) return;
            // The QA path clamps level, live and damage but leaves T as given.
            ticks.Add(new RunRecord.RunTick(t, Mathf.Max(1, level), Mathf.Max(0, live), Mathf.Max(0, dmg)));
        }

        /// Damage the player dealt, in whole credits. Per-event round so the
        /// breakdown rows sum to the cadence total by construction rather than
        /// rounding only at the end.
        public static void OnDamageDealt(string source, float amount)
        {
            if (_instance == null || !_instance._active) return;
            // The negated comparison also rejects NaN.
            if (!(amount > 0f) || string.IsNullOrEmpty(source)) return;
            // Unknown sources land on the "other" row.
            int i = DealtIndex(source);
            int whole = Economy.Credits(amount);
            _instance._dealt[i] = Economy.Add(_instance._dealt[i], whole);
            _instance._dmgSoFar = Economy.Add(_instance._dmgSoFar, whole);
        }

        public static void OnDamageTaken(string source, float amount, Enemy.Kind? killer = null)
        {
            if (_instance == null || !_instance._active) return;
            if (!(amount > 0f)) return;
            // Any hit that carries a kind updates the killer, not only the lethal one, and the
            // last one wins.
            if (killer != null) _instance._lastKiller = killer.Value.ToString();
            // Null or unknown sources count as "contact", row 0.
            int i = TakenIndex(source);
            _instance._taken[i] = Economy.Add(_instance._taken[i], Economy.Credits(amount));
        }

        public static void OnEnemyKilled(Enemy.Kind kind)
        {
            if (_instance == null || !_instance._active) return;
            // Out-of-range kinds land on the last slot instead of being dropped.
            int i = (int)kind;
            // The last slot is "Warden".
            if (i < 0 || i >= KindCount) i = KindCount - 1;
            _instance._kills[i]++;
        }

        public static void OnShotsFired(int count)
        {
            if (_instance == null || !_instance._active || count <= 0) return;
            _instance._shotsFired += count;
        }

        public static void OnShotHit()
        {
            if (_instance == null || !_instance._active) return;
            _instance._shotsHit++;
        }

        public static void OnSalvageEarned(float amount)
        {
            if (_instance == null || !_instance._active || !(amount > 0f)) return;
            _instance._salvageEarned += amount;
        }

        public static void OnOffersRolled(List<UpgradeOption> offer)
        {
            if (_instance == null || !_instance._active || offer == null) return;
            for (int i = 0; i < offer.Count; i++)
            {
                int idx = (int)offer[i].Id;
                // Ids outside 0..15 are ignored here, unlike kills.
                if (idx >= 0 && idx < UpgradeCount) _instance._offers[idx]++;
            }
        }

        public static void OnAugmentChosen(UpgradeOption pick, List<UpgradeOption> offer)
        {
            if (_instance == null || !_instance._active) return;
            RunRecord rec = _instance._rec;
            if (rec == null || rec.Augments.Count >= 64) return;
            RunRecord.RunAugment aug = new RunRecord.RunAugment();
            aug.Id = AugmentId(pick.Id);
            RunManager rm = RunManager.I;
            aug.At = Mathf.Max(0f, _instance._synthetic || rm == null ? _instance._runClock : rm.RunTime);
            // Lvl is the pick's 1-based ordinal, not the player level.
            aug.Lvl = rec.Augments.Count + 1;
            if (offer != null)
                for (int i = 0; i < offer.Count; i++) aug.Offer.Add(AugmentId(offer[i].Id));
            rec.Augments.Add(aug);
        }

        /// Backend names: the enum name in upper snake case.
        public static string AugmentId(UpgradeId id)
        {
            return ToSnake(id.ToString());
        }

        /// <summary>
        /// Each capital after the first gets an underscore, so "ExtraBolt" becomes "EXTRA_BOLT" and
        /// "HPUp" becomes "H_P_UP".
        /// </summary>
        static string ToSnake(string name)
        {
            if (string.IsNullOrEmpty(name)) return "UNKNOWN";
            StringBuilder sb = new StringBuilder(name.Length + 6);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (i > 0 && char.IsUpper(c)) sb.Append('_');
                sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        public static int DealtIndex(string source)
        {
            switch (source)
            {
                case "bolt": return 0;
                case "drone": return 1;
                case "chain": return 2;
                default: return 3;
            }
        }

        public static int TakenIndex(string source)
        {
            switch (source)
            {
                // "bolt" is row 0 in dealt but row 1 here. These indices must follow the
                // TakenSources order.
                case "bolt": return 1;
                case "explode": return 2;
                case "slam": return 3;
                default: return 0;
            }
        }

        public static string PlatformName()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor: return "macOS";
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor: return "Windows";
                // Every platform other than macOS and Windows, editor included, reports "Linux".
                default: return "Linux";
            }
        }

        static string LayoutName()
        {
            ArenaGrid grid = GameBootstrap.Arena;
            // With no arena or an empty name, the layout is "SPINE".
            return grid != null && !string.IsNullOrEmpty(grid.Name) ? grid.Name.ToUpperInvariant() : "SPINE";
        }

        static int SeedValue()
        {
            // Any exception reading the seed yields 0.
            try { return UnityEngine.Random.seed; }
            catch (Exception) { return 0; }
        }
    }
}
