/*
 * Controls one run of play inside a scene through a single static instance, and owns the live
 * enemy, projectile and loot-orb lists that other code reads. Each frame `Update` advances a state
 * machine of Hangar, Running, LevelUp, Extracted and Dead. While Running it refreshes the arena
 * flow field, spawns enemies on a timer whose pace, batch size and health all rise with run time,
 * checks for a level-up and prunes destroyed entries. Kill callbacks add chaos, XP and loot, and
 * spawn the Warden once chaos reaches 80. A level-up freezes time until `Choose` applies an
 * upgrade. `OnExtracted` and `OnDeath` freeze the game and bank salvage into `Meta`.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;

namespace Meltavik
{
  // Runtime authority: run state, level-ups, run totals (salvage is the progression layer).
  public class RunManager : MonoBehaviour
  {
    /// <summary>
    /// Set in `Awake`, so the most recently awakened instance wins; a scene reload replaces it.
    /// </summary>
    public static RunManager I;

    /// <summary>
    /// Entries can become Unity-destroyed objects that compare equal to null; `Prune` removes them
    /// while Running, and `Explode` skips them.
    /// </summary>
    public readonly List<Enemy> Enemies = new List<Enemy>();
    public readonly List<Projectile> Projectiles = new List<Projectile>();
    public readonly List<LootOrb> Orbs = new List<LootOrb>();
    /// <summary>
    /// Current level-up choices; filled by `CheckLevelUp`, and emptied by `Choose` and
    /// `EnterHangar`.
    /// </summary>
    public readonly List<UpgradeOption> Offer = new List<UpgradeOption>();

    // hard cap on simultaneous enemies
    public const int MaxEnemies = 280;

    /// <summary>
    /// While the state is LevelUp, Extracted or Dead, `Time.timeScale` is 0, so scaled timers such
    /// as `RunTime` and the spawn and flow timers stop.
    /// </summary>
    public RunState State;
    public bool IsRunning { get { return State == RunState.Running; } }
    /// <summary>
    /// These static flags survive the scene reload done by `Restart`; the R key on the end screen
    /// sets `AutoDeploy` before reloading.
    /// </summary>
    public static bool AutoDeploy;
    public static bool AutoPick;
    public static bool GrantAll;

    public int Level = 1;
    public float XpNext = 6f;
    /// <summary>
    /// Starting at -99 makes `CanChoose` true before any level-up has opened. The check uses
    /// unscaled time because the level-up screen runs with timeScale 0.
    /// </summary>
    public float LevelUpShownAt = -99f;
    public bool CanChoose { get { return Time.unscaledTime - LevelUpShownAt >= 0.5f; } }
    public float RunTime;
    public float Chaos;
    public float SalvageCarried;   // salvage picked up this run
    public int Kills;
    public float Xp;
    /// <summary>
    /// Applied only by `AddOrbValue`, not by direct `AddSalvage` calls; default 1 leaves orb values
    /// unchanged.
    /// </summary>
    public float SalvageMultiplier = 1f;
    /// <summary>
    /// Reset in `BeginRun`, so the Warden appears at most once per run.
    /// </summary>
    public bool WardenSpawned;

    public int ChosenUpgrades;
    public float PeakChaos;
    /// <summary>
    /// Snapshot of `BestRunSalvage` taken at run start, kept so it can be compared with this run's
    /// result after `OnExtracted` or `OnDeath` may have raised the best.
    /// </summary>
    public int BestBeforeRun;
    public readonly List<string> TakenTitles = new List<string>();
    public float FinalTime, FinalSalvage, FinalCarried;
    public int FinalKills, FinalLevel;
    public int TotalSalvage, BestRunSalvage, Runs;
    public float DeathRetain;            // fraction of carried salvage kept on death
    /// <summary>
    /// An instance field, so a scene reload gives a fresh `false` and `Meta.ApplyTree` runs once
    /// per loaded scene, not once per `BeginRun`.
    /// </summary>
    public bool ForgeApplied;

    public static bool PerfLog;                 // debug perf logging
    public static bool GodMode;
    public static bool Stress;                  // 3x spawn burst (perf QA)
    public static bool AutoAim;
    /// <summary>
    /// Set only for the span of the damage loop in `Explode`; `OnEnemyKilled` checks it so kills
    /// caused by a blast do not start another blast.
    /// </summary>
    private bool _inExplosion;                  // guards recursive explosion chains
    private int _perfFrames;
    private float _perfTime;
    /// <summary>
    /// Lets `SpawnKind` trace the first spawn of each enemy kind once per run, because
    /// `HashSet.Add` returns false for kinds already seen.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<Enemy.Kind> _seenKinds = new System.Collections.Generic.HashSet<Enemy.Kind>();

    private Transform _entityRoot;
    private float _spawnTimer;
    private float _flowTimer;
    private bool _seenElite;
    private float _pulse;

    private const string Prefix = "vf_";

    void Awake()
    {
      // Static instance is assigned before anything else, then the stored salvage total is
      // repaired before the cached totals are read from `Meta`.
      I = this;
      RepairEconomyOnLoad();
      TotalSalvage = Meta.Total;
      BestRunSalvage = Meta.Best;
      Runs = Meta.Runs;
      // All spawned enemies and loot orbs are parented under this object.
      var root = new GameObject("Entities");
      _entityRoot = root.transform;
    }

    // One-time economy repair: migrate a wrapped/inflated cumulative total to its
    // true value.
    private void RepairEconomyOnLoad()
    {
      int raw = Meta.RawTotal;
      int repaired;
      // When `Economy.Repair` reports no change, `Meta` is left alone and nothing is logged.
      if (!Economy.Repair(raw, out repaired)) return;
      Meta.RawTotal = repaired;
      Debug.Log("[MELTAVIK] economy repaired total=" + raw + " -> " + repaired);
      Trace.Log("ECONOMY repaired total=" + raw + " -> " + repaired);
    }

    public void BeginRun()
    {
      Trace.Log("RUN start level=" + Level);
      State = RunState.Running;
      Time.timeScale = 1f;

      // Every per-run counter is reset here, so a second run in the same scene starts from level 1
      // with XP 0 and a threshold of 6.
      RunTime = 0f;
      Chaos = 0f;
      SalvageCarried = 0f;
      Kills = 0;
      Level = 1;
      Xp = 0f;
      XpNext = 6f;
      WardenSpawned = false;
      ChosenUpgrades = 0;
      TakenTitles.Clear();
      PeakChaos = 0f;
      BestBeforeRun = BestRunSalvage;
      if (RunSummary.I != null) RunSummary.Hide();
      // The first spawn comes 0.7 s into the run; after that `UpdateSpawning` sets the interval.
      _spawnTimer = 0.7f;
      _seenKinds.Clear();
      _seenElite = false;

      // Spawn-safety net: if the player hull came to rest off the walkable
      // surface (rail, void), nudge it to the nearest walkable cell. Evaluated once
      // per run start, and Trace-logged so it cannot silently mask arena bugs.
      ArenaGrid arena = GameBootstrap.Arena;
      if (arena != null && PlayerController.I != null
          && !arena.WalkableAt(PlayerController.I.transform.position))
      {
        Vector3 safe = arena.NearestWalkable(arena.PlayerSpawn);
        // Only x and z come from the walkable point; the hull height is set to 0.95 here.
        PlayerController.I.transform.position = new Vector3(safe.x, 0.95f, safe.z);
        Trace.Log("RUN snapshot: hull was off-deck at start, moved to spawn");
      }

      // Snapshot the arena + flow field for this run (also the field the player
      // pathfinds against until the first 0.2 s refresh).
      if (arena != null)
      {
        Vector3 pp = PlayerController.I != null
          ? PlayerController.I.transform.position : arena.PlayerSpawn;
        // Built around the player's actual position, which may have just been moved, or around the
        // arena spawn when there is no player.
        arena.RebuildFlow(pp);
        arena.WriteDump(System.IO.Path.Combine(Application.persistentDataPath,
                                               "vf-arena.txt"), pp);
        Trace.Log("ARENA name=" + arena.Name
          + " walkable=" + arena.WalkableCells()
          + " reachable=" + arena.ReachableCells()
          + " spawn=" + arena.PlayerSpawn.x.ToString("0.0") + "," + arena.PlayerSpawn.z.ToString("0.0")
          + " pad=" + arena.PadSpawn.x.ToString("0.0") + "," + arena.PadSpawn.z.ToString("0.0"));
      }

      // launching costs nothing — run any time.
      Runs++;
      // Launch count is persisted at start, so a run that never ends is still counted.
      Meta.Runs = Runs;
      TotalSalvage = Meta.Total;
      DeathRetain = 0f;
      // Permanent tree bonuses are applied once per loaded scene.
      if (!ForgeApplied)
      {
        Meta.ApplyTree(PlayerController.I, this);
        ForgeApplied = true;
      }

      // `GrantAll` applies every `UpgradeId` value to the player at run start; the note text from
      // `ApplyUpgrade` is discarded.
      if (GrantAll && PlayerController.I != null)
        foreach (UpgradeId u in System.Enum.GetValues(typeof(UpgradeId)))
        { string t; PlayerController.I.ApplyUpgrade(u, out t); }
      RunTelemetry.OnRunStart();
    }

    // ---------------------------------------------------------------- hangar

    public void EnterHangar()
    {
      State = RunState.Hangar;
      Time.timeScale = 1f;   // Time.timeScale is 0 on DIED/EXTRACTED — never inherit it
      TotalSalvage = Meta.Total;
      BestRunSalvage = Meta.Best;
      Offer.Clear();
      Debug.Log("[MELTAVIK] Hangar entered — banked salvage " + Meta.Total + ", runs " + Meta.Runs);
    }

    private void Update()
    {
      // Unscaled time keeps `_pulse` and the perf sampler ticking while the game is frozen at
      // timeScale 0. `RunTime` below uses scaled time so that it pauses.
      float dt = Time.unscaledDeltaTime;
      _pulse += dt;
      // Peak chaos is tracked in every state, not only while Running.
      if (Chaos > PeakChaos) PeakChaos = Chaos;

      // audio toggle (M) works in every state. Never while a UI blocks input.
      if (!UiState.Blocking && Input.GetKeyDown(KeyCode.M)) SoundManager.ToggleMute();

      // perf: fps + entity counts every 5 s when PerfLog is on
      if (PerfLog)
      {
        _perfFrames++;
        _perfTime += dt;
        if (_perfTime >= 5f)
        {
          // FPS is the frame count divided by the elapsed unscaled seconds, so 300 frames in 5.0 s
          // logs 60.0.
          Debug.Log("[PERF] t=" + RunTime.ToString("0") + "s fps=" + (_perfFrames / _perfTime).ToString("0.0")
                    + " enemies=" + Enemies.Count + " proj=" + Projectiles.Count + " orbs=" + Orbs.Count);
          _perfFrames = 0; _perfTime = 0f;
        }
      }

      if (State == RunState.Running)
      {
        RunTime += Time.deltaTime;
        // R returns a drifting/abandoned hull to its deck.
        // Never while a UI has focus — debug text fields own the keyboard.
        if (!UiState.Blocking
            && Input.GetKeyDown(KeyCode.R) && PlayerController.I != null)
          PlayerController.I.RecoverToDeck("key");

        // Order matters each Running frame: the field is refreshed, new enemies spawn, any
        // level-up can freeze time, and destroyed entries are pruned last.
        UpdateFlowField();
        UpdateSpawning();
        CheckLevelUp();
        Prune();
      }
      else if (State == RunState.LevelUp)
      {
        if (AutoPick)
        {
          // AutoPick takes a random index at once and ignores the 0.5 s `CanChoose` lock.
          if (Offer.Count > 0) Choose(Random.Range(0, Offer.Count), "AUTOPICK");
        }
        else if (CanChoose)
        {
          // 1/2/3 pick
          if (!UiState.Blocking && Input.GetKeyDown(KeyCode.Alpha1)) Choose(0, "KEY-1");
          else if (!UiState.Blocking && Input.GetKeyDown(KeyCode.Alpha2)) Choose(1, "KEY-2");
          else if (!UiState.Blocking && Input.GetKeyDown(KeyCode.Alpha3)) Choose(2, "KEY-3");
        }
      }
      else if (State == RunState.Extracted || State == RunState.Dead)
      {
        // While the run summary is open, only the feedback panel blocks the R key; otherwise any
        // blocking UI does. The key sets `AutoDeploy` and then reloads the scene.
        if ((RunSummary.IsOpen ? !FeedbackPanel.IsOpen : !UiState.Blocking) && Input.GetKeyDown(KeyCode.R)) { AutoDeploy = true; Restart(); }
      }
    }

    private void UpdateFlowField()
    {
      ArenaGrid arena = GameBootstrap.Arena;
      PlayerController player = PlayerController.I;
      if (arena == null || player == null) return;
      // The timer counts down in scaled time, so the field is rebuilt at most every 0.2 s of play
      // and never while frozen.
      _flowTimer -= Time.deltaTime;
      if (_flowTimer > 0f) return;
      _flowTimer = 0.2f;
      arena.RebuildFlow(player.transform.position);
    }

    private void UpdateSpawning()
    {
      // `SpawnNear` does not check this cap, so the Warden can still spawn when the cap is full.
      if (Enemies.Count >= MaxEnemies) return;   // cost cap
      _spawnTimer -= Time.deltaTime;
      if (_spawnTimer > 0f) return;

      float t = RunTime;
      // Spawn interval shrinks from 1 s to a 0.18 s floor over about five minutes.
      float rate = Mathf.Max(0.18f, 1f - t * 0.0028f);
      // Stress mode shortens the interval to 45% and triples the batch, so at t = 100 s it spawns
      // 9 enemies every 0.324 s.
      _spawnTimer = Stress ? rate * 0.45f : rate;
      // Batch size is 1 before 50 s, 2 from 50 s and 3 from 100 s onward. At t = 100 s the health
      // scale is 1 + 100/110 ≈ 1.91.
      int batch = Mathf.Clamp(1 + Mathf.FloorToInt(t / 50f), 1, 3);
      if (Stress) batch *= 3;
      float hpScale = 1f + t / 110f;
      // The cap is rechecked on each spawn, so a batch stops partway when the list fills.
      for (int i = 0; i < batch && Enemies.Count < MaxEnemies; i++) SpawnEnemy(hpScale);
    }

    private void SpawnEnemy(float hpScale)
    {
      float t = RunTime;
      // Affix chance ramps 1.5% -> 10% across the first 200s.
      bool elite = Random.value < Mathf.Lerp(0.015f, 0.10f, Mathf.Clamp01(t / 200f));
      SpawnKind(PickKind(t), hpScale, elite);
    }

    private Enemy.Kind PickKind(float t)
    {
      // `r` ramps from 0 to 1 over the first 180 s. Each special kind contributes nothing until
      // its unlock time.
      float r = Mathf.Clamp01(t / 180f);
      float spit = t > 25f ? Mathf.Lerp(0.08f, 0.20f, r) : 0f;
      float bomb = t > 45f ? Mathf.Lerp(0.06f, 0.16f, r) : 0f;
      float flay = t > 75f ? Mathf.Lerp(0.05f, 0.14f, r) : 0f;
      float brute = Mathf.Lerp(0.26f, 0.32f, r);
      // The roll is one uniform draw consumed band by band, in the order Spitter, Bomber, Flayer,
      // Brute; anything left over is a Chaser. At t = 90 s the bands are 0.14, 0.11, 0.095 and
      // 0.29, leaving Chaser 0.365. At t = 0 a Brute has a 0.26 chance and a Chaser 0.74.
      float x = Random.value;
      if (x < spit) return Enemy.Kind.Spitter;
      x -= spit;
      if (x < bomb) return Enemy.Kind.Bomber;
      x -= bomb;
      if (x < flay) return Enemy.Kind.Flayer;
      x -= flay;
      if (x < brute) return Enemy.Kind.Brute;
      return Enemy.Kind.Chaser;
    }

    private void SpawnKind(Enemy.Kind kind, float hpScale, bool elite = false)
    {
      if (_seenKinds.Add(kind))
        Trace.Log("SPAWN first kind=" + kind + " t=" + RunTime.ToString("0.0") + " hp=" + hpScale.ToString("0.00"));
      if (elite && !_seenElite)
      {
        _seenElite = true;
        Trace.Log("SPAWN first elite kind=" + kind + " t=" + RunTime.ToString("0.0"));
      }
      Vector3 center = PlayerController.I != null ? PlayerController.I.transform.position : Vector3.zero;
      ArenaGrid arena = GameBootstrap.Arena;
      Vector3 pos;
      if (arena != null)
      {
        // Pick a walkable spawn point, then move it so it keeps clearance from
        // the player.
        pos = arena.PickSpawn(center, 9, 40);
        // `SafePoint` is asked to keep a 7 m clearance from the player.
        pos = arena.SafePoint(pos, center, 7f);
      }
      else
      {
        // Without an arena, enemies spawn on a ring 26–32 m from the player, clamped into a ±32 m
        // square.
        float ang = Random.value * Mathf.PI * 2f;
        float dist = Random.Range(26f, 32f);
        pos = center + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
        pos.x = Mathf.Clamp(pos.x, -32f, 32f); pos.z = Mathf.Clamp(pos.z, -32f, 32f);
      }
      // Spawn height is always flattened to ground level.
      pos.y = 0f;
      // first few spawns only: log the spawn point and its path length
      if (Enemies.Count < 3 && arena != null)
        Trace.Log("SPAWN at=" + pos.x.ToString("0.0") + "," + pos.z.ToString("0.0")
          + " path=" + arena.PathCells(pos));
      var e = Enemy.Create(kind, pos, hpScale, _entityRoot, elite);
      Enemies.Add(e);
    }

    private void SpawnWarden(float hpScale)
    {
      PlayerController pl = PlayerController.I;
      Vector3 pc = pl != null ? pl.transform.position : Vector3.zero;
      ArenaGrid arena = GameBootstrap.Arena;
      // Without an arena the Warden spawns like any other enemy, with no breach effects.
      if (arena == null) { SpawnKind(Enemy.Kind.Warden, hpScale); return; }

      // a theatrical BREACH: a ring point that has LINE OF SIGHT to the player in the
      // 10–18 m band (scored), so the telegraph is visible and the boss lands ON-screen.
      Vector3 best = pc + Vector3.forward * 14f;
      float bestScore = float.MinValue;
      for (int i = 0; i < 60; i++)
      {
        float ang = Random.value * Mathf.PI * 2f;
        float dist = Random.Range(11f, 17f);
        Vector3 cand = pc + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
        // Candidates are drawn 11–17 m out, but snapping to the walkable surface can shift them,
        // so the distance is rechecked against the wider 10–18 m band after the snap.
        if (!arena.WalkableAt(cand)) continue;
        Vector3 snap = arena.NearestWalkable(cand);
        float d = Vector3.Distance(new Vector3(snap.x, 0f, snap.z), new Vector3(pc.x, 0f, pc.z));
        if (d < 10f || d > 18f) continue;
        // Line of sight adds 100, so any visible point beats any hidden one. Among equals, the
        // point closest to 14 m wins; for example, a visible point at 12 m scores 98 and beats a
        // visible point at 17 m, which scores 97.
        float score = arena.LineOfSight(snap, pc) ? 100f : 0f;
        score -= Mathf.Abs(d - 14f);
        if (score > bestScore) { bestScore = score; best = snap; }
      }

      Trace.Log("BOSS breach at=" + best.x.ToString("0.0") + "," + best.z.ToString("0.0")
                + " t=" + RunTime.ToString("0.0"));
      Telegraph.Show(best, 4.5f, new Color(1f, 0.3f, 0.24f), 0.8f);
      GameBootstrap.I.Shake(0.9f);
      SoundManager.PlayBoom();
      // `SpawnNear` snaps the point again and applies the 7 m player clearance.
      SpawnNear(Enemy.Kind.Warden, best, hpScale);
    }

    // Spawn a named enemy at a world position.
    public Enemy SpawnNear(Enemy.Kind kind, Vector3 position, float hpScale, bool elite = false)
    {
      ArenaGrid arena = GameBootstrap.Arena;
      // The position is snapped to the nearest walkable cell at ground height before the clearance
      // step.
      Vector3 pos = arena != null ? arena.NearestWalkable(new Vector3(position.x, 0f, position.z)) : position;
      pos.y = 0f;
      // These spawns keep the player's clearance too, so move them onto a safe point.
      if (arena != null && PlayerController.I != null)
      {
        Vector3 playerPos = PlayerController.I.transform.position;
        float before = ArenaGrid.GroundDistance(pos, playerPos);
        pos = arena.SafePoint(pos, playerPos, 7f);
        float after = ArenaGrid.GroundDistance(pos, playerPos);
        // The move is logged only when the clearance step pushed the point more than 1 cm further
        // from the player.
        if (after > before + 0.01f)
          Trace.Log("SPAWN guard kind=" + kind + " moved " + before.ToString("0.00") + " -> " + after.ToString("0.00") + " m from the player");
      }
      Enemy e = Enemy.Create(kind, pos, hpScale, _entityRoot, elite);
      Enemies.Add(e);
      return e;
    }

    // ---------------------------------------------------------------- rewards

    public void OnEnemyKilled(Enemy e)
    {
      // Kills outside the Running state give no rewards, orbs or Warden trigger.
      if (State != RunState.Running) return;
      Kills++;
      RunTelemetry.OnEnemyKilled(e.kind);
      Chaos += e.chaosValue;
      Xp += e.xpValue;

      PlayerController pl = PlayerController.I;
      if (pl != null)
      {
        if (pl.LifestealPerKill > 0f) pl.Heal(pl.LifestealPerKill);
        // A kill caused by an explosion is still rewarded but does not detonate again, because
        // `_inExplosion` is true during the blast.
        if (pl.ExplodeRadius > 0f && !_inExplosion)
          Explode(e.transform.position, pl.ExplodeRadius, pl.ExplodeDamage, e);
      }

      // Loot is split into 1–7 orbs whose values sum to the loot value: 3.4 becomes 3 orbs of
      // ≈1.13, 0.4 becomes 1 orb of 0.4, and 10 becomes 7 orbs of ≈1.43.
      int orbs = Mathf.Clamp(Mathf.RoundToInt(e.lootValue), 1, 7);
      float each = e.lootValue / orbs;
      for (int i = 0; i < orbs; i++)
      {
        Vector3 offset = new Vector3(Random.Range(-0.5f, 0.5f), 0f, Random.Range(-0.5f, 0.5f));
        LootOrb.Create(e.transform.position + offset, each, _entityRoot);
      }

      if (e.kind == Enemy.Kind.Warden)
      {
        GameBootstrap.I.Shake(1.1f);
        // a bonus salvage burst when the warden falls
        for (int i = 0; i < 12; i++)
        {
          // The burst is scattered on the ground plane within 2.5 m of the Warden; the vertical
          // offset is zeroed.
          Vector3 offset = Random.insideUnitSphere * 2.5f; offset.y = 0f;
          LootOrb.Create(e.transform.position + offset, 6f, _entityRoot);
        }
      }
      else GameBootstrap.I.Shake(0.07f);

      // The Warden appears on the first rewarded kill at or after 80 chaos. Its health scale grows
      // with run time: at 130 s it is 1 + 130/260 = 1.5.
      if (!WardenSpawned && Chaos >= 80f)
      {
        WardenSpawned = true;
        SpawnWarden(1f + RunTime / 260f);
        GameBootstrap.I.Shake(1.2f);
      }
    }

    // Kill detonation: radial damage to nearby enemies.
    // _inExplosion caps re-entry (a kill inside the blast can't chain-detonate).
    private void Explode(Vector3 pos, float radius, float damage, Enemy source)
    {
      _inExplosion = true;
      // Distances are compared squared and on the ground plane, so height differences are ignored
      // and no square root is needed.
      float r2 = radius * radius;
      for (int i = Enemies.Count - 1; i >= 0; i--)
      {
        Enemy other = Enemies[i];
        // The enemy whose death caused the blast is excluded from its own damage.
        if (other == null || other == source) continue;
        Vector3 d = other.transform.position - pos; d.y = 0f;
        if (d.sqrMagnitude > r2) continue;
        other.TakeDamage(damage, false, "other");
      }
      _inExplosion = false;
      // Both effects scale with the radius; the burst size has a 0.8 floor.
      Fx.Burst(pos, new Color(1f, 0.62f, 0.24f), 13, 9f, Mathf.Max(0.8f, radius * 0.34f), 0.34f, 2.2f);
      Fx.Flash(pos, new Color(1f, 0.72f, 0.32f), radius * 1.7f, 0.2f, 2.4f);
    }

    private void CheckLevelUp()
    {
      // Only one level is gained per call. Leftover XP carries over and is checked again on the
      // next Running frame after `Choose`.
      if (Xp < XpNext) return;
      Xp -= XpNext;
      Level++;
      // The threshold is set from the new level, so reaching level 2 makes the next threshold
      // round(6 + 2 × 5.5) = 17.
      XpNext = Mathf.Round(6f + Level * 5.5f);
      Offer.Clear();
      Offer.AddRange(RollUpgrades(3));
      State = RunState.LevelUp;
      // Time is frozen until `Choose` restores timeScale 1, which pauses spawning, `RunTime` and
      // the flow timer.
      Time.timeScale = 0f;
      LevelUpShownAt = Time.unscaledTime; // anchors the 0.5 s decision lock
      Trace.Log("LEVELUP open lv=" + Level + " offer=" + Offer.Count + " t=" + RunTime.ToString("0.0") + " build=" + (Debug.isDebugBuild ? "DEV" : "RELEASE"));
      SoundManager.PlayLevelUp();
    }

    // -------------------------------------------------------- augment system

    // Rolls `n` DISTINCT augments by rarity weight.
    // Duplicates are impossible: each roll removes its pick from the pool.
    public List<UpgradeOption> RollUpgrades(int n)
    {
      // The pool is rebuilt on every call, so removals during sampling never carry over to later
      // level-ups.
      var pool = new List<UpgradeOption>
      {
        new UpgradeOption { Id = UpgradeId.Damage,           Glyph = "DMG", Title = "OVERCHARGE CORE", Desc = "+30% weapon damage",            Rarity = Rarity.Common },
        new UpgradeOption { Id = UpgradeId.FireRate,         Glyph = "ROF", Title = "CYCLER TWEAK",    Desc = "+22% fire rate",                Rarity = Rarity.Common },
        new UpgradeOption { Id = UpgradeId.ExtraProjectile,  Glyph = "SPL", Title = "SPLIT BARREL",    Desc = "+1 projectile (spread)",        Rarity = Rarity.Common },
        new UpgradeOption { Id = UpgradeId.MoveSpeed,        Glyph = "SPD", Title = "THRUSTERS",       Desc = "+12% move speed",               Rarity = Rarity.Common },
        new UpgradeOption { Id = UpgradeId.PickupRadius,     Glyph = "MAG", Title = "TRACTOR FIELD",   Desc = "+40% salvage pickup radius",    Rarity = Rarity.Common },
        new UpgradeOption { Id = UpgradeId.MaxHealth,        Glyph = "HUL", Title = "PLATE WELD",      Desc = "+25 max hull, fully repaired",  Rarity = Rarity.Common },
        new UpgradeOption { Id = UpgradeId.Pierce,           Glyph = "PEN", Title = "PIERCE ROUNDS",   Desc = "+1 projectile pierce",          Rarity = Rarity.Common },
        new UpgradeOption { Id = UpgradeId.ProjSpeed,        Glyph = "VEL", Title = "COIL ACCELERATOR",Desc = "+18% bolt speed & range",       Rarity = Rarity.Common },
        new UpgradeOption { Id = UpgradeId.DashCooldown,     Glyph = "DSH", Title = "PHASE CAPACITOR", Desc = "-22% dash cooldown",            Rarity = Rarity.Common },
        new UpgradeOption { Id = UpgradeId.Magnetism,        Glyph = "AUT", Title = "SALVAGE DRONE",   Desc = "+18% salvage value",            Rarity = Rarity.Common },
        new UpgradeOption { Id = UpgradeId.CritMatrix,       Glyph = "CRT", Title = "CRIT MATRIX",     Desc = "+15% crit chance, crits hit 2.4x", Rarity = Rarity.Rare },
        new UpgradeOption { Id = UpgradeId.Overclock,        Glyph = "OVC", Title = "OVERCLOCK",       Desc = "fire rate rises as hull falls", Rarity = Rarity.Rare },
        new UpgradeOption { Id = UpgradeId.ExplosiveRounds,  Glyph = "XPL", Title = "EXPLOSIVE ROUNDS",Desc = "kills detonate for area damage",  Rarity = Rarity.Rare },
        new UpgradeOption { Id = UpgradeId.ChainLightning,   Glyph = "ARC", Title = "CHAIN LIGHTNING", Desc = "shots arc to 3 nearby foes",     Rarity = Rarity.Relic },
        new UpgradeOption { Id = UpgradeId.VampiricPlating,  Glyph = "VMP", Title = "VAMPIRIC PLATING",Desc = "repair 1 hull per kill",         Rarity = Rarity.Relic },
        new UpgradeOption { Id = UpgradeId.OrbitalSentry,    Glyph = "SAT", Title = "ORBITAL SENTRY",  Desc = "a drone fights alongside you",  Rarity = Rarity.Relic },
      };

      // relics are banked discoveries — the pool withholds them until the salvage
      // TOTAL unlocks them.
      var gated = new List<UpgradeOption>();
      for (int i = 0; i < pool.Count; i++)
      {
        int req = RelicUnlockAt(pool[i].Id);
        // A relic enters the pool only once the banked total reaches its threshold. With a total
        // of 400, Chain Lightning (350) is offered but the other two relics are not.
        if (req <= 0 || Meta.Total >= req) gated.Add(pool[i]);
      }

      // WEIGHTED SAMPLING WITHOUT REPLACEMENT
      var result = new List<UpgradeOption>();
      // When fewer upgrades are eligible than requested, the result is shorter than `n`.
      int picks = Mathf.Min(n, gated.Count);
      for (int k = 0; k < picks; k++)
      {
        float sum = 0f;
        // With everything unlocked the weights sum to 10 × 1 + 3 × 0.42 + 3 × 0.17 = 11.77, so a
        // given rare has ≈3.6% odds on the first draw.
        for (int i = 0; i < gated.Count; i++) sum += RarityWeight(gated[i].Rarity);
        float roll = Random.value * sum;
        // Defaults to the last entry in case float rounding leaves the roll just above zero after
        // the full scan.
        int pick = gated.Count - 1;
        for (int i = 0; i < gated.Count; i++)
        {
          roll -= RarityWeight(gated[i].Rarity);
          if (roll <= 0f) { pick = i; break; }
        }
        result.Add(gated[pick]);
        gated.RemoveAt(pick);  // no duplicate offers, ever
      }
      RunTelemetry.OnOffersRolled(result);
      return result;
    }

    private static float RarityWeight(Rarity r)
    {
      if (r == Rarity.Common) return 1f;
      if (r == Rarity.Rare) return 0.42f;
      return 0.17f;
    }

    // Relic pool: banked-discovery gates (Meta.Total thresholds). Everything else
    // is always available.
    private static int RelicUnlockAt(UpgradeId id)
    {
      switch (id)
      {
        case UpgradeId.ChainLightning:  return 350;
        case UpgradeId.VampiricPlating: return 650;
        case UpgradeId.OrbitalSentry:   return 1100;
        default:                        return 0;
      }
    }

    public void Choose(int index, string source = "UI")
    {
      // Out-of-range indexes are ignored and leave the game frozen in LevelUp.
      if (index < 0 || index >= Offer.Count) return;
      UpgradeOption pick = Offer[index];
      if (PlayerController.I != null)
      { string note; PlayerController.I.ApplyUpgrade(pick.Id, out note); }
      ChosenUpgrades++;
      TakenTitles.Add(pick.Title);
      // Offer age is the unscaled time since the level-up opened, which includes the 0.5 s lock.
      string age = (Time.unscaledTime - LevelUpShownAt).ToString("0.00");
      Debug.Log("[MELTAVIK] AUGMENT " + pick.Title + " [" + pick.Rarity + "] via " + source + " (offerAge=" + age + "s)");
      Trace.Log("CHOOSE #" + index + " " + pick.Title + " via=" + source + " offerAge=" + age + "s");
      RunTelemetry.OnAugmentChosen(pick, Offer);
      // Resumes play; the state and timeScale must both be restored, because the spawn and flow
      // timers run on scaled time.
      State = RunState.Running;
      Time.timeScale = 1f;
      Offer.Clear();
    }

    public void AddSalvage(float amount)
    {
      SalvageCarried += amount;
      RunTelemetry.OnSalvageEarned(amount);
    }
    public void AddOrbValue(float v) { AddSalvage(v * SalvageMultiplier); }

    // ---------------------------------------------------------------- end

    public void OnExtracted()
    {
      // The end is logged before the state guard, so a repeated call still writes this line but
      // changes nothing else.
      Trace.Log("RUN end EXTRACTED t=" + RunTime.ToString("0.0") + " salvage=" + SalvageCarried.ToString("0"));
      if (State != RunState.Running) return;
      State = RunState.Extracted;
      Time.timeScale = 0f;
      FinalTime = RunTime; FinalKills = Kills; FinalLevel = Level; FinalCarried = SalvageCarried;
      // truncation + saturation at extraction, not HUD-side
      int banked = Economy.Banked(SalvageCarried);
      FinalSalvage = banked;
      // The banked amount is added to the persisted total through `Economy.Add`, and the per-run
      // best is updated only on a strictly higher result.
      TotalSalvage = Economy.Add(Meta.Total, banked);
      Meta.Total = TotalSalvage;
      if (banked > BestRunSalvage) { BestRunSalvage = banked; Meta.Best = banked; }
      SoundManager.PlayExtract();
      if (RunSummary.I != null) RunSummary.I.Show();
      RunTelemetry.OnRunEnd("extracted");
    }

    public void OnDeath()
    {
      Trace.Log("RUN end DEAD t=" + RunTime.ToString("0.0") + " salvage=" + SalvageCarried.ToString("0"));
      if (State != RunState.Running) return;
      State = RunState.Dead;
      Time.timeScale = 0f;
      FinalTime = RunTime; FinalKills = Kills; FinalLevel = Level;
      // Only the `DeathRetain` fraction, clamped to 0–1, is banked. With `DeathRetain` 0.25 and
      // 200 carried, 50 goes to `Economy.Banked`; at the reset value 0, nothing is banked.
      int banked = Economy.Banked(SalvageCarried * Mathf.Clamp01(DeathRetain));
      FinalSalvage = banked;
      FinalCarried = SalvageCarried;
      // The total in `Meta` is written only when something was kept.
      if (banked > 0) { TotalSalvage = Economy.Add(Meta.Total, banked); Meta.Total = TotalSalvage; }
      if (banked > BestRunSalvage) { BestRunSalvage = banked; Meta.Best = banked; }
      Meta.Runs = Runs;
      SoundManager.PlayKill(true);
      GameBootstrap.I.Shake(1.3f);
      if (RunSummary.I != null) RunSummary.I.Show();
      RunTelemetry.OnRunEnd("dead");
    }

    public void Restart()
    {
      Time.timeScale = 1f;
      Scene s = SceneManager.GetActiveScene();
      // `buildIndex` is -1 for a scene that is not in the build list, so the code falls back to
      // scene 0.
      SceneManager.LoadScene(s.buildIndex >= 0 ? s.buildIndex : 0);
    }

    private void Prune()
    {
      // Each list is walked backwards so that `RemoveAt` does not shift the entries still to be
      // checked.
      for (int i = Enemies.Count - 1; i >= 0; i--) if (Enemies[i] == null) Enemies.RemoveAt(i);
      for (int i = Projectiles.Count - 1; i >= 0; i--) if (Projectiles[i] == null) Projectiles.RemoveAt(i);
      for (int i = Orbs.Count - 1; i >= 0; i--) if (Orbs[i] == null) Orbs.RemoveAt(i);
    }

    /// <summary>
    /// Seconds of unscaled time since this instance started; it keeps rising while the game is
    /// frozen.
    /// </summary>
    public float Pulse { get { return _pulse; } }
  }
}
