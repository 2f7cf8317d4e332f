/*
 * Drives the player ship during a run: it reads keyboard movement and dash input, keeps the ship
 * on walkable floor, chooses an aim direction from the cursor or the nearest enemy, and fires
 * bolts on a timer. Update runs the steps in a fixed order (timers, movement, position guard, aim,
 * fire, visuals), so firing uses the aim chosen in the same frame. ApplyUpgrade changes the public
 * stat and augment fields, and ResetForRun restores per-run state. Incoming damage goes through
 * TakeDamage, which respects dash and recovery invulnerability and the once-per-run Second Wind.
 */
using UnityEngine;

namespace Meltavik
{
    public class PlayerController : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so if more than one instance exists, the last one awakened wins.
        /// </summary>
        public static PlayerController I;

        // stats
        public float MaxHp = 100f;
        /// <summary>
        /// Reset to MaxHp by Awake, ResetForRun and the MaxHealth upgrade. Heal caps it at MaxHp,
        /// and a lethal hit clamps it to exactly 0.
        /// </summary>
        public float Hp = 100f;
        public float Damage = 12f;
        /// <summary>
        /// This is the base rate. CurrentRate scales it by Overclock, and HandleFire floors the
        /// effective rate at 0.25, so shots are never more than 4 seconds apart.
        /// </summary>
        public float FireRate = 2.4f; // shots per second
        /// <summary>
        /// Fire clamps this to 1..9, and the ExtraProjectile upgrade stops at 9.
        /// </summary>
        public int Projectiles = 1;
        public float ProjSpeed = 24f;
        /// <summary>
        /// Also sets bolt travel time, the nearest-enemy radius, the soft-lock reach (1.3x) and the
        /// seeker search bound (at least 16).
        /// </summary>
        public float Range = 20f;
        public float MoveSpeed = 7f;
        public float PickupRadius = 4.5f;
        public float DashCooldown = 1.2f;
        public float ChainMult = 0.45f;
        public float CritMult = 2.4f;

        // weapon augments
        public int Pierce;            // extra bodies each bolt punches through
        public int ChainTargets;      // extra chain bursts off each kill
        public float CritChance;      // 0..1
        public float ExplodeRadius;   // 0 = off; kills burst
        public float ExplodeDamage;
        public float LifestealPerKill;
        /// <summary>
        /// Example: with a bonus of 0.9 and half the hull gone, CurrentRate = 2.4 * (1 + 0.5 * 0.9)
        /// = 3.48 shots per second.
        /// </summary>
        public float OverclockBonus;  // extra fire rate per missing-hull fraction
        public bool HasDrone;
        public bool SecondWind;       // capstone: cheat death once, hull to 25%
        public bool Volley;           // capstone: every 5th shot flares
        public bool HasWake;          // dash lays a wake behind the ship

        public Vector3 AimDir = Vector3.forward;
        /// <summary>
        /// Recomputed every frame by SoftLock along AimDir; null when nothing is in the cone.
        /// </summary>
        public Enemy AimTarget;       // soft-lock target for Aim()
        public Vector3 ReticlePoint;  // where the aim reticle is (also the aim point, mouse or assisted)
        public bool MouseAim;          // aim is tracking the cursor rather than the nearest threat
        /// <summary>
        /// Half-angle of the soft-lock cone. At 12 degrees, an enemy needs a dot product of at
        /// least about 0.978 with the aim direction.
        /// </summary>
        public float AimAssistDegrees = 12f;
        private Transform _reticle;
        private Material _retCyan;
        private Material _retAmber;

        /// <summary>
        /// Counts down each frame; a shot goes out once it reaches 0 or below.
        /// </summary>
        private float _fireTimer;
        private float _dashTimer;
        private float _dashCdTimer;
        /// <summary>
        /// A copy of the dash cooldown clamped at 0, so public readers never see the negative
        /// leftovers of the private timer.
        /// </summary>
        public float DashCooldownRemaining;
        /// <summary>
        /// Grace time. The dash grants 0.26 s, recovery 0.5 s, run start 0.6 s and Second Wind 1.4
        /// s; each grant only ever raises the value, never shortens it.
        /// </summary>
        private float _iframe;
        /// <summary>
        /// Set to 1 on a hit and decays at 3.2 per second, so the squash lasts about 0.31 s.
        /// </summary>
        private float _hurtPulse;
        private float _badPosTime;   // seconds the player has been off any walkable surface
        public float RecoverNotice;  // seconds remaining on the "position recovered" toast
        private Vector3 _dashDir;
        private bool _secondWindSpent;
        private int _shotIndex;      // which shot in the current volley (for the capstone flare)
        /// <summary>
        /// A dash covers 27 * 0.16 = 4.32 units, and its i-frames outlast the movement by 0.1 s.
        /// </summary>
        private const float DashDuration = 0.16f;
        private const float DashSpeed = 27f;
        private const float DashIFrames = 0.26f;

        public bool IsDashing => _dashTimer > 0f;
        public bool IsInvulnerable => _dashTimer > 0f || _iframe > 0f;

        /// <summary>
        /// Captured in Awake so the hurt squash and ResetForRun both work relative to the authored
        /// scale.
        /// </summary>
        private Vector3 _baseScale = Vector3.one;

        void Awake()
        {
            I = this;
            MaxHp = 100f;
            Hp = MaxHp;
            _baseScale = transform.localScale;
        }

        void Update()
        {
            // Outside a run the method returns early, so timers, movement, aim and firing all
            // freeze.
            if (RunManager.I == null || !RunManager.I.IsRunning)
            {
                // hide the reticle in the hub
                if (_reticle != null && _reticle.gameObject.activeSelf) _reticle.gameObject.SetActive(false);
                return;
            }
            if (_reticle != null && !_reticle.gameObject.activeSelf) _reticle.gameObject.SetActive(true);
            float dt = Time.deltaTime;
            // Aim must run after movement so the aim direction is measured from this frame's
            // position, and before HandleFire, which reads AimDir and AimTarget.
            TickTimers(dt);
            HandleMovement(dt);
            GuardPosition(dt);
            UpdateAim(dt);
            HandleFire(dt);
            Visuals(dt);
        }

        void OnDestroy()
        {
            // The reticle is created without a parent and its materials are created by this
            // component, so they are destroyed here explicitly.
            if (_reticle != null) Destroy(_reticle.gameObject);
            if (_retCyan != null) Destroy(_retCyan);
            if (_retAmber != null) Destroy(_retAmber);
        }

        void TickTimers(float dt)
        {
            // Timers may go slightly negative; every check compares against 0, so the overshoot is
            // harmless.
            if (_dashTimer > 0f) _dashTimer -= dt;
            if (_iframe > 0f) _iframe -= dt;
            if (_hurtPulse > 0f) _hurtPulse -= dt * 3.2f;
            if (_dashCdTimer > 0f) _dashCdTimer -= dt;
            DashCooldownRemaining = Mathf.Max(0f, _dashCdTimer);
        }

        void HandleMovement(float dt)
        {
            // Each axis is -1, 0 or 1, and opposite keys held together cancel out.
            var input = new Vector3(
                (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow) ? 1f : 0f)
              - (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow) ? 1f : 0f),
                0,
                (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow) ? 1f : 0f)
              - (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow) ? 1f : 0f));
            // A diagonal such as (1,0,1) has length 1.414; normalizing it keeps diagonal movement
            // from being faster.
            if (input.sqrMagnitude > 1f) input.Normalize();

            // Dash: spacebar or left shift; without movement input the ship dashes forward
            if ((Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.LeftShift)) && _dashCdTimer <= 0f)
            {
                // With no input the dash follows transform.forward, which UpdateAim turns toward
                // the aim.
                _dashDir = input.sqrMagnitude > 0.01f ? input.normalized : transform.forward;
                _dashTimer = DashDuration;
                _dashCdTimer = DashCooldown;
                // Max keeps a longer grace period, such as the one granted by recovery, from being
                // cut short.
                _iframe = Mathf.Max(_iframe, DashIFrames);
                Fx.Burst(transform.position - _dashDir * 0.4f, new Color(0.4f, 0.9f, 1f), 9, 7f, 0.7f, 0.32f, 2f);
                if (HasWake) Wake.Spawn(transform.position, _dashDir);
                Fx.Flash(transform.position, new Color(0.45f, 0.95f, 1f), 3.2f, 0.2f, 2.4f);
            }

            Vector3 move;
            // While dashing, steering input is ignored and the ship moves at 27 units per second
            // along the locked direction.
            if (_dashTimer > 0f) move = _dashDir * DashSpeed * dt;
            else move = input * MoveSpeed * dt;

            var p = transform.position + move;
            // The arena grid decides where the ship may go; without one, clamp to a square play area.
            var arena = GameBootstrap.Arena;
            // When an arena exists, its Move result replaces the simple sum computed above.
            if (arena != null) p = arena.Move(transform.position, move, 0.55f);
            else { float half = 32.8f; p.x = Mathf.Clamp(p.x, -half, half); p.z = Mathf.Clamp(p.z, -half, half); }
            // Height is pinned to 0.95, the same plane used by the cursor raycast, recovery and
            // spawn.
            p.y = 0.95f;
            transform.position = p;
        }

        // SAFETY NET. A ship that ends up off any walkable surface for a moment gets set back onto the nearest
        // bit of floor, with a brief pulse + a toast ("POSITION RECOVERED").
        void GuardPosition(float dt)
        {
            var arena = GameBootstrap.Arena;
            if (arena == null) return;
            var p = transform.position;
            // NaN coordinates, a height outside -8..40, or a spot the arena reports as not
            // walkable all count as off-deck.
            bool bad = float.IsNaN(p.x) || float.IsNaN(p.z) || p.y < -8f || p.y > 40f || !arena.WalkableAt(p);
            // The recovery toast only counts down while the ship is on valid floor.
            if (!bad) { _badPosTime = 0f; if (RecoverNotice > 0f) RecoverNotice -= Time.deltaTime; return; }
            _badPosTime += dt;
            if (_badPosTime < 0.35f) return;   // a beat of tolerance — don't snap on a single transient glitch
            _badPosTime = 0f;
            RecoverToDeck("offdeck");
        }

        /// <summary>
        /// Public entry point. It moves the ship to the nearest walkable point, or to the origin
        /// when no arena exists, then gives at least 0.5 s of grace and starts a 2.6 s toast that
        /// GuardPosition counts down.
        /// </summary>
        public void RecoverToDeck(string reason)
        {
            var arena = GameBootstrap.Arena;
            var from = transform.position;
            Vector3 safe = arena != null ? arena.NearestWalkable(from) : new Vector3(0f, 0.95f, 0f);
            safe.y = 0.95f;
            transform.position = safe;
            if (_iframe < 0.5f) _iframe = 0.5f;
            RecoverNotice = 2.6f;
            Fx.Flash(safe, new Color(0.55f, 0.95f, 1f), 3.4f, 0.3f, 2.4f);
            if (GameBootstrap.I != null) GameBootstrap.I.Shake(0.16f);
            Trace.Log("RECOVER reason=" + reason + " from=" + from.x.ToString("0.00") + "," + from.z.ToString("0.00")
                + " to=" + safe.x.ToString("0.00") + "," + safe.z.ToString("0.00") + " t=" + Time.time.ToString("0.00"));
        }

        /// <summary>
        /// Aim priority: the cursor ground point (unless AutoAim is on), then the nearest enemy
        /// within Range; otherwise the previous AimDir is kept.
        /// </summary>
        void UpdateAim(float dt)
        {
            EnsureReticle();
            Vector3 dir = AimDir;
            // Default aim point is 8 units ahead along the previous direction.
            Vector3 aimPoint = transform.position + AimDir * 8f;
            bool mouse = false;

            // Cursor aim first: the bolts go wherever the cursor points on the ground plane.
            Camera cam = GameBootstrap.I != null ? GameBootstrap.I.Cam : Camera.main;
            if (cam != null && !RunManager.AutoAim)
            {
                var ray = cam.ScreenPointToRay(Input.mousePosition);
                // The ground plane sits at ship height, so the hit point is level with the ship.
                var ground = new Plane(Vector3.up, new Vector3(0f, 0.95f, 0f));
                if (ground.Raycast(ray, out float d))
                {
                    var hit = ray.GetPoint(d);
                    var to = hit - transform.position; to.y = 0f;
                    // A cursor within 0.6 units of the ship is ignored to avoid wild direction
                    // flips, and aim falls through to the nearest enemy.
                    if (to.sqrMagnitude > 0.6f * 0.6f) { dir = to.normalized; aimPoint = hit; mouse = true; }
                }
            }
            if (!mouse)
            {
                Enemy near = NearestEnemy(Range);
                if (near != null)
                {
                    var to = near.transform.position - transform.position; to.y = 0f;
                    if (to.sqrMagnitude > 0.0001f) { dir = to.normalized; aimPoint = near.transform.position; }
                }
            }
            MouseAim = mouse;
            AimDir = dir;
            AimTarget = SoftLock(dir);

            if (dir.sqrMagnitude > 0.0001f)
            {
                var target = Quaternion.LookRotation(dir);
                // turn fast — twitchier input, twitchier ship
                float turnRate = Quaternion.Angle(transform.rotation, target) > 32f ? 45f : 26f;
                transform.rotation = Quaternion.Slerp(transform.rotation, target, 1f - Mathf.Exp(-turnRate * dt));
            }

            // reticle sits on what the bolt is heading for — the soft-lock target, or the aim point
            var recPoint = AimTarget != null ? AimTarget.transform.position : aimPoint;
            // Sits just above the floor at 0.07.
            recPoint.y = 0.07f;
            ReticlePoint = recPoint;
            if (_reticle != null)
            {
                _reticle.position = recPoint;
                // Pulses between 0.92 and 1.0, scaled 1.25x when locked. It uses unscaled time, so
                // the pulse continues when time scale changes.
                float scale = (AimTarget != null ? 1.25f : 1f) * (0.96f + Mathf.Sin(Time.unscaledTime * 4f) * 0.04f);
                _reticle.localScale = new Vector3(scale, 1f, scale);
                var rmr = _reticle.GetComponent<MeshRenderer>();
                // Amber marks a soft lock and cyan marks free aim.
                if (rmr != null && _retCyan != null) rmr.sharedMaterial = AimTarget != null ? _retAmber : _retCyan;
            }
        }

        // Soft lock: the enemy most in line with the aim vector, weighted toward close ones. Null means
        // nothing is lockable — never a thing beyond 1.3x `Range` or outside the assist cone.
        Enemy SoftLock(Vector3 dir)
        {
            var list = RunManager.I != null ? RunManager.I.Enemies : null;
            if (list == null) return null;
            float cos = Mathf.Cos(AimAssistDegrees * Mathf.Deg2Rad);
            Enemy best = null; float bestScore = float.NegativeInfinity;
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                if (e == null || e.hp <= 0f) continue;
                var to = e.transform.position - transform.position; to.y = 0f;
                float d = to.magnitude;
                // Skipping very close enemies also avoids dividing by a near-zero distance. At
                // Range 20 the reach is 26 units.
                if (d < 0.05f || d > Range * 1.3f) continue;
                float align = Vector3.Dot(dir, to / d);
                if (align < cos) continue;                       // outside the cone — never lockable
                // Alignment outweighs distance. With Range 20, an enemy dead ahead at 10 units
                // scores 3 - 0.5 = 2.5, while one at alignment 0.98 and 2 units scores 2.94 - 0.1
                // = 2.84 and wins.
                float score = align * 3f - d / Mathf.Max(1f, Range);
                if (score > bestScore) { bestScore = score; best = e; }
            }
            return best;
        }

        public float CurrentRate => FireRate * (1f + MissingHull * OverclockBonus);
        /// <summary>
        /// Max(1, MaxHp) prevents division by zero, and Clamp01 treats overheal as 0 missing.
        /// </summary>
        public float MissingHull => 1f - Mathf.Clamp01(Hp / Mathf.Max(1f, MaxHp));
        public bool Overclocked => OverclockBonus > 0f && MissingHull > 0.02f;


        // True only if a still-living enemy exists.
        bool AnyHostileAlive()
        {
            // Returns false when there is no run manager.
            var run = RunManager.I;
            if (run == null) return false;
            var list = run.Enemies;
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                if (e != null && e.hp > 0f) return true;
            }
            return false;
        }

        void HandleFire(float dt)
        {
            _fireTimer -= dt;
            if (_fireTimer > 0f) return;
            // No living enemy on the field: hold fire and reset the timer rather than banking shots
            // for whatever arrives next.
            if (!AnyHostileAlive()) { _fireTimer = 0f; return; }
            var dir = AimDir;
            // With a soft lock, the shot aims straight at the locked enemy rather than along
            // AimDir.
            if (AimTarget != null)
            {
                var to = AimTarget.transform.position - transform.position; to.y = 0f;
                if (to.sqrMagnitude > 0.0001f) dir = to.normalized;
            }
            Fire(dir);
            // Example: 2.4 shots per second gives a stride of about 0.417 s.
            float stride = 1f / Mathf.Max(0.25f, CurrentRate);
            _fireTimer += stride;   // keep any leftover from the frame, don't reset to zero
            // After a long frame the timer can stay negative even after adding a stride, for
            // example -1 + 0.417. Resetting to a full stride caps output at one shot per frame
            // instead of a catch-up burst.
            if (_fireTimer <= 0f) _fireTimer = stride;   // FireRate<=0 guard
        }

        // The aim reticle: a flat cyan ring at ground level under wherever the bolts are going (the soft lock,
        // or the point you're aiming at). Built once, lazily.
        void EnsureReticle()
        {
            // Built once, and only after GameBootstrap exists, since its material factory is
            // needed.
            if (_reticle != null || GameBootstrap.I == null) return;
            var go = new GameObject("AimReticle");
            go.AddComponent<MeshFilter>().sharedMesh = VfMesh.Ring(28, 0.72f, 1.00f);
            var mr = go.AddComponent<MeshRenderer>();
            _retCyan = GameBootstrap.MakeMat(new Color(0.35f, 0.95f, 1f), 1.7f, 0f, 0.2f);
            _retAmber = GameBootstrap.MakeMat(new Color(1f, 0.62f, 0.15f), 2.1f, 0f, 0.2f);
            mr.sharedMaterial = _retCyan;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
            go.transform.position = new Vector3(0f, 0.07f, 3f);
            // Scale and position are overwritten every frame by UpdateAim.
            go.transform.localScale = new Vector3(1.5f, 1f, 1.5f);
            _reticle = go.transform;
        }

        void Fire(Vector3 dir)
        {
            int n = Mathf.Clamp(Projectiles, 1, 9);
            // CAPSTONE (Volley): every 5th shot is a volley flare — two more bodies of pierce plus a pair of seekers.
            bool flare = false;
            // _shotIndex only counts while Volley is held, so the flare lands on every fifth Fire
            // call after the capstone is taken.
            if (Volley) { _shotIndex++; flare = (_shotIndex % 5) == 0; }
            int pierce = Pierce + (flare ? 2 : 0);
            // Multi-shot fan: spread 9 degrees each
            for (int i = 0; i < n; i++)
            {
                // The fan is centered on dir. Three bolts go out at -9, 0 and 9 degrees; four at
                // -13.5, -4.5, 4.5 and 13.5.
                float offset = n == 1 ? 0f : (i - (n - 1) * 0.5f) * 9f;
                var shot = Quaternion.Euler(0f, offset, 0f) * dir;
                // Bolts start 0.95 units ahead and 0.12 units up. The travel-time argument is the
                // time to cover Range at ProjSpeed plus 0.55 s, for example 0.55 + 20 / 24 ≈ 1.38
                // s.
                Projectile.Spawn(transform.position + shot * 0.95f + Vector3.up * 0.12f,
                                 shot, ProjSpeed, Damage, 0.55f + Range / Mathf.Max(1f, ProjSpeed), pierce, 0.30f, "bolt");
            }
            // Counts only the fan bolts; seekers are reported separately in FireSeekers.
            RunTelemetry.OnShotsFired(n);
            if (flare) FireSeekers();
            Fx.Flash(transform.position + dir * 1f + Vector3.up * 0.12f, new Color(0.55f, 0.95f, 1f), 1.5f, 0.09f, 2.2f);
            GameBootstrap.I.Shake(0.035f);
            SoundManager.PlayShoot();
        }

        // Capstone flare: two extra bolts aimed at the two nearest threats within range.
        void FireSeekers()
        {
            var run = RunManager.I;
            if (run == null) return;
            // Keeps the two smallest squared distances. A new closest enemy pushes the old closest
            // into second place.
            Enemy a = null, b = null; float da = float.MaxValue, db = float.MaxValue;
            // The search reaches at least 16 units even when Range is smaller.
            float bound = Mathf.Max(Range, 16f), boundSqr = bound * bound;
            var list = run.Enemies;
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i]; if (e == null || e.hp <= 0f) continue;
                var to = e.transform.position - transform.position; to.y = 0f;
                float d = to.sqrMagnitude;
                if (d > boundSqr || d < 0.01f) continue;
                if (d < da) { b = a; db = da; a = e; da = d; } else if (d < db) { b = e; db = d; }
            }
            int seekersFired = 0;
            // Seekers travel at 92% speed, deal 80% damage and pierce 1. With a single target,
            // only one is fired.
            for (int copy = 0; copy < 2; copy++)
            {
                var tg = copy == 0 ? a : b; if (tg == null) continue;
                var to = tg.transform.position - transform.position; to.y = 0f; if (to.sqrMagnitude < 0.01f) continue;
                var d = to.normalized;
                Projectile.Spawn(transform.position + d * 0.95f + Vector3.up * 0.12f, d, ProjSpeed * 0.92f, Damage * 0.8f,
                                 0.6f + Range / Mathf.Max(1f, ProjSpeed), 1, 0.34f, "bolt");
                seekersFired++;
            }
            RunTelemetry.OnShotsFired(seekersFired);
            if (seekersFired > 0) Fx.Flash(transform.position + Vector3.up * 0.3f, new Color(1f, 0.81f, 0.36f), 2f, 0.12f, 2.4f);
        }

        public Enemy NearestEnemy(float range)
        {
            Enemy best = null;
            // Squared distances are compared, so the starting bound is range squared. An enemy
            // exactly at range is excluded, and on ties the earlier list entry stays.
            float bestDist = range * range;
            var list = RunManager.I.Enemies;
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                if (e == null || e.hp <= 0f) continue;
                var d = e.transform.position - transform.position;
                d.y = 0f;
                float sq = d.sqrMagnitude;
                if (sq < bestDist)
                {
                    bestDist = sq;
                    best = e;
                }
            }
            return best;
        }

        public void TakeDamage(float amount, string source = "other", Enemy.Kind? killer = null)
        {
            // In god mode every hit refills the hull and skips telemetry and feedback.
            if (RunManager.GodMode)
            {
                Hp = MaxHp;
                return;
            }
            // Hits during dash or grace time, or outside a running run, are dropped before any
            // telemetry.
            if (IsInvulnerable || RunManager.I == null || !RunManager.I.IsRunning) return;
            Hp -= amount;
            RunTelemetry.OnDamageTaken(source, amount, killer);
            _hurtPulse = 1f;
            GameBootstrap.I.Shake(0.22f);
            SoundManager.PlayDamage();
            if (Hp <= 0f)
            {
                // CAPSTONE (Second Wind): once per run, a lethal hit doesn't kill — it restores a quarter of the hull
                // and grants a burst of grace.
                if (SecondWind && !_secondWindSpent)
                {
                    _secondWindSpent = true;
                    // Example: with MaxHp 125, the ship comes back at 31.25 hull.
                    Hp = MaxHp * 0.25f;
                    _iframe = Mathf.Max(_iframe, 1.4f);
                    GameBootstrap.I.Shake(0.6f);
                    Fx.Flash(transform.position, new Color(1f, 0.81f, 0.36f), 4.5f, 0.35f, 3f);
                    Fx.Burst(transform.position, new Color(1f, 0.81f, 0.36f), 18, 8f, 0.9f, 0.6f, 2f);
                    SoundManager.PlayLevelUp();
                    Trace.Log("CAPSTONE second wind hp=" + Hp.ToString("0"));
                    return;
                }
                // Clamped to 0 before the run manager is told of the death.
                Hp = 0f;
                RunManager.I.OnDeath();
            }
        }

        public void Heal(float amount) => Hp = Mathf.Min(MaxHp, Hp + amount);

        /// <summary>
        /// Resets only hull, timers, transform and capstone counters; stats and augment fields keep
        /// their values here.
        /// </summary>
        public void ResetForRun()
        {
            Hp = MaxHp;
            _secondWindSpent = false;
            _shotIndex = 0;
            _fireTimer = 0f;
            _dashTimer = 0f;
            _dashCdTimer = 0f;
            _iframe = 0.6f;
            _hurtPulse = 0f;
            _badPosTime = 0f;
            RecoverNotice = 0f;
            // The spawn point is snapped to walkable floor; without an arena, the fallback is (0,
            // 0, -6).
            var spawn = GameBootstrap.Arena != null ? GameBootstrap.Arena.NearestWalkable(GameBootstrap.Arena.PlayerSpawn) : new Vector3(0f, 0f, -6f);
            transform.position = new Vector3(spawn.x, 0.95f, spawn.z);
            transform.rotation = Quaternion.identity;
            transform.localScale = _baseScale;
        }

        public void ApplyUpgrade(UpgradeId id, out string label)
        {
            // Ids with no case keep the enum name as their label.
            label = id.ToString();
            switch (id)
            {
                case UpgradeId.Damage:
                    Damage *= 1.30f; label = "DAMAGE +30%"; break;
                case UpgradeId.FireRate:
                    FireRate *= 1.22f; label = "FIRE RATE +22%"; break;
                case UpgradeId.ExtraProjectile:
                    Projectiles = Mathf.Min(9, Projectiles + 1); label = "+1 PROJECTILE"; break;
                case UpgradeId.MoveSpeed:
                    MoveSpeed *= 1.12f; label = "SPEED +12%"; break;
                case UpgradeId.PickupRadius:
                    PickupRadius *= 1.4f; label = "PICKUP +40%"; break;
                case UpgradeId.MaxHealth:
                    // Also fully repairs the hull.
                    MaxHp += 25f; Hp = MaxHp; label = "+25 HULL, REPAIRED"; break;
                case UpgradeId.Pierce:
                    Pierce++; label = "+1 PIERCE"; break;
                case UpgradeId.ProjSpeed:
                    ProjSpeed *= 1.18f; Range *= 1.12f; label = "BOLT VELOCITY +18%"; break;
                case UpgradeId.DashCooldown:
                    // Starting from 1.2, repeated picks give 0.936, 0.730, 0.570 and 0.444, and
                    // the fifth pick hits the 0.35 floor.
                    DashCooldown = Mathf.Max(0.35f, DashCooldown * 0.78f); label = "DASH CD -22%"; break;
                case UpgradeId.Magnetism:
                    // The label is set even when there is no run manager to scale.
                    if (RunManager.I != null) RunManager.I.SalvageMultiplier *= 1.18f; label = "SALVAGE VALUE +18%"; break;
                case UpgradeId.CritMatrix:
                    // Six picks would reach 0.90, so the sixth is capped at 0.85.
                    CritChance = Mathf.Min(0.85f, CritChance + 0.15f); label = "CRIT MATRIX +15%"; break;
                case UpgradeId.Overclock:
                    OverclockBonus += 0.9f; label = "OVERCLOCK ARMED"; break;
                case UpgradeId.ExplosiveRounds:
                    // The first pick jumps straight to radius 2.6 and damage 9 through the floors;
                    // the second gives 3.5 and 16.
                    ExplodeRadius = Mathf.Max(2.6f, ExplodeRadius + 0.9f);
                    ExplodeDamage = Mathf.Max(9f, ExplodeDamage + 7f); label = "EXPLOSIVE ROUNDS"; break;
                case UpgradeId.ChainLightning:
                    ChainTargets += 3; ChainMult += 0.10f; label = "CHAIN LIGHTNING x3"; break;
                case UpgradeId.VampiricPlating:
                    LifestealPerKill += 1.1f; label = "VAMPIRIC PLATING"; break;
                case UpgradeId.OrbitalSentry:
                    // Only the first pick spawns a drone; later picks only change the label.
                    if (!HasDrone) { HasDrone = true; Drone.Spawn(); }
                    label = "ORBITAL SENTRY ONLINE"; break;
            }
        }

        void Visuals(float dt)
        {
            float hurt = Mathf.Max(0f, _hurtPulse);
            float s = 1f + hurt * 0.16f;
            // A full hit pulse gives s = 1.16, widening x and z by 16% while y shrinks to 0.84.
            transform.localScale = new Vector3(_baseScale.x * s, _baseScale.y * (2f - s), _baseScale.z * s);
            // core pulse
            var core = transform.Find("Core");
            if (core != null)
            {
                // Pulses the core ±9% around 0.34.
                float p = 1f + Mathf.Sin(Time.unscaledTime * 5.5f) * 0.09f;
                core.localScale = new Vector3(0.34f, 0.34f, 0.34f) * p;
            }
        }
    }
}
