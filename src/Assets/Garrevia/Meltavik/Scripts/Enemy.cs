/*
 * Creates and runs one enemy. Create builds the object hierarchy and sets per-kind stats, scaled
 * by an HP factor and by elite status. Each frame, Update steers toward the player, using the
 * arena grid's flow direction when line of sight is blocked, then hands off to one routine per
 * kind. Those routines share Move, Face and Contact, and they set a per-frame scale factor that
 * Update combines with the hit punch. Ranged, bomber, blink and boss attacks run small timer state
 * machines where a cooldown arms a telegraph and the attack fires when that timer runs out.
 * TakeDamage drives the hit flash and calls Die at zero hp, which reports the kill to RunManager
 * and destroys the object.
 */
using UnityEngine;

namespace Meltavik
{
    public class Enemy : MonoBehaviour
    {
        /// <summary>
        /// Kind picks both the stat block in Create and the per-frame routine in Update; Chaser and
        /// Brute share the plain melee routine.
        /// </summary>
        public enum Kind { Chaser, Brute, Spitter, Bomber, Flayer, Warden }

        public Kind kind;
        public bool elite;
        /// <summary>
        /// hp is copied from maxHp only after all scaling in Create, and TakeDamage can push it
        /// below zero.
        /// </summary>
        public float hp;
        public float maxHp;
        public float speed;
        public float contactDamage;
        public float radius;
        /// <summary>
        /// These three values are only set and scaled in this class; elites multiply xp by 2.5 and
        /// loot by 3 but leave chaosValue unchanged.
        /// </summary>
        public float xpValue;
        public float lootValue;
        public float chaosValue;

        /// <summary>
        /// Times in seconds. Each telegraph constant is both the starting value of its timer and
        /// the divisor that turns the time left into a 0..1 wind-up fraction.
        /// </summary>
        public const float SpitterTelegraph = 0.45f;
        public const float FuseTime = 0.8f;
        public const float FlayerTelegraph = 0.55f;
        /// <summary>
        /// Passed to the grid's SafePoint together with the player position when picking a Flayer
        /// landing spot.
        /// </summary>
        const float BlinkSafeRadius = 3.4f;
        /// <summary>
        /// The slam hits the player when their ground-plane distance is below this, and the same
        /// value sizes the slam telegraph.
        /// </summary>
        public const float WardenSlamRadius = 7.2f;
        public const float WardenSlamTelegraph = 0.95f;

        /// <summary>
        /// _contactCooldown blocks repeat contact damage; _punch is a 0..1.5 hit kick that Update
        /// decays and turns into extra scale.
        /// </summary>
        float _contactCooldown;
        float _punch;
        Renderer _bodyRenderer;
        /// <summary>
        /// Per-renderer overrides, so the hit flash recolours only this enemy's body while the
        /// material stays shared.
        /// </summary>
        MaterialPropertyBlock _mpb;
        Color _bodyBase = Color.white;
        Vector3 _baseScale = Vector3.one;
        float _hitFlash;
        const float HitFlashTime = 0.13f;

        Transform _body;
        float _spin;
        Color _glowColor;
        float _glowBase = 1f;
        /// <summary>
        /// _phase offsets Spitter strafing so Spitters do not move in step; _kindScale is reset to
        /// 1 each frame and raised by the per-kind routines during wind-ups.
        /// </summary>
        float _phase;
        float _kindScale = 1f;

        /// <summary>
        /// Spitter and Warden attack timers: a cooldown counts down until an attack is armed, then
        /// a charge timer counts down to the shot or slam.
        /// </summary>
        float _fireCd;
        float _charge;
        float _wCharge;
        /// <summary>
        /// Starts at 1, so a Warden above 66% hp fires no phase-change effects on its first frame.
        /// </summary>
        int _wPhase = 1;
        /// <summary>
        /// Starting Warden cooldowns. The volley and summon timers tick only in phase 2+ and phase
        /// 3 respectively, so the first summon comes 7 s after reaching phase 3.
        /// </summary>
        float _wSlamCd = 3.5f;
        float _wVolleyCd = 5f;
        float _wSummonCd = 7f;

        /// <summary>
        /// _fuse above zero means a Bomber is primed and no longer moves; _exploded lets the blast
        /// run once, even if the fuse, Die and chain hits all reach Explode.
        /// </summary>
        float _fuse;
        bool _exploded;

        /// <summary>
        /// Flayer blink: state 0 chases while _blinkCd ticks, and state 1 is the telegraph during
        /// which _blinkT counts down to the teleport.
        /// </summary>
        float _blinkCd;
        float _blinkT;
        int _blinkState;

        /// <summary>
        /// Builds a root with the Kind's material, a spinning Body child holding the mesh, a glow
        /// sprite and an optional Warden halo or elite crown. Stats come from the switch, then
        /// hpScale, then the elite multipliers, and hp is set from maxHp only after all of them.
        /// </summary>
        public static Enemy Create(Kind kind, Vector3 pos, float hpScale, Transform parent, bool elite = false)
        {
            var root = new GameObject("Swarm_" + kind + (elite ? "_Elite" : ""));

            root.AddComponent<MeshFilter>();
            var rootRen = root.AddComponent<MeshRenderer>();
            rootRen.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            var enemy = root.AddComponent<Enemy>();
            enemy.kind = kind;
            enemy.elite = elite;
            // Random offset from 0 to about 2π.
            enemy._phase = Random.value * 6.283f;

            Vector3 baseScale;
            float yLift;
            Mesh mesh;
            Material mat;
            float glowRadius;
            Color glow;

            // Every case assigns all locals and stats; default covers Chaser and any kind without
            // its own case.
            switch (kind)
            {
                case Kind.Brute:
                    mat = GameBootstrap.I.MatBrute;
                    mesh = VfMesh.Shard();
                    baseScale = new Vector3(1.55f, 1.7f, 1.55f);
                    yLift = 0.78f;
                    enemy.maxHp = 85f;
                    enemy.speed = 1.85f;
                    enemy.contactDamage = 15f;
                    enemy.radius = 0.88f;
                    enemy.xpValue = 9f;
                    enemy.lootValue = 5f;
                    enemy.chaosValue = 4f;
                    glowRadius = 3.4f;
                    glow = new Color(1f, 0.58f, 0.22f);
                    break;
                case Kind.Spitter:
                    mat = GameBootstrap.I.MatSpitter;
                    mesh = VfMesh.Shard();
                    baseScale = new Vector3(0.95f, 1.35f, 0.95f);
                    yLift = 0.7f;
                    enemy.maxHp = 30f;
                    enemy.speed = 2.7f;
                    enemy.contactDamage = 6f;
                    enemy.radius = 0.5f;
                    enemy.xpValue = 5f;
                    enemy.lootValue = 2f;
                    enemy.chaosValue = 1.5f;
                    glowRadius = 2.4f;
                    glow = new Color(0.45f, 1f, 0.5f);
                    // Staggers the first shot to between 1.2 and 2.0 s after spawn.
                    enemy._fireCd = 1.2f + Random.value * 0.8f;
                    break;
                case Kind.Bomber:
                    mat = GameBootstrap.I.MatBomber;
                    mesh = VfMesh.Octahedron();
                    baseScale = new Vector3(1.15f, 1.15f, 1.15f);
                    yLift = 0.72f;
                    enemy.maxHp = 42f;
                    enemy.speed = 3.2f;
                    enemy.contactDamage = 0f;
                    enemy.radius = 0.62f;
                    enemy.xpValue = 6f;
                    enemy.lootValue = 3f;
                    enemy.chaosValue = 2f;
                    glowRadius = 2.8f;
                    glow = new Color(1f, 0.45f, 0.18f);
                    break;
                case Kind.Flayer:
                    mat = GameBootstrap.I.MatFlayer;
                    mesh = VfMesh.Octahedron();
                    baseScale = new Vector3(0.8f, 1.5f, 0.8f);
                    yLift = 0.85f;
                    enemy.maxHp = 26f;
                    enemy.speed = 4.3f;
                    enemy.contactDamage = 11f;
                    enemy.radius = 0.45f;
                    enemy.xpValue = 6f;
                    enemy.lootValue = 2f;
                    enemy.chaosValue = 2f;
                    glowRadius = 2.2f;
                    glow = new Color(0.75f, 0.42f, 1f);
                    // The first blink becomes possible between 2.2 and 3.6 s after spawn.
                    enemy._blinkCd = 2.2f + Random.value * 1.4f;
                    break;
                case Kind.Warden:
                    mat = GameBootstrap.I.MatWarden;
                    mesh = VfMesh.Shard();
                    baseScale = new Vector3(2.6f, 3.1f, 2.6f);
                    yLift = 2.9f;
                    enemy.maxHp = 900f;
                    enemy.speed = 2.35f;
                    enemy.contactDamage = 26f;
                    enemy.radius = 1.65f;
                    enemy.xpValue = 60f;
                    enemy.lootValue = 42f;
                    enemy.chaosValue = 0f;
                    glowRadius = 9f;
                    glow = new Color(0.66f, 0.5f, 1f);
                    break;
                default:
                    mat = GameBootstrap.I.MatChaser;
                    mesh = VfMesh.Octahedron();
                    baseScale = new Vector3(0.66f, 0.72f, 0.66f);
                    yLift = 0.58f;
                    enemy.maxHp = 18f;
                    enemy.speed = 3.45f;
                    enemy.contactDamage = 7f;
                    enemy.radius = 0.44f;
                    enemy.xpValue = 2f;
                    enemy.lootValue = 1f;
                    enemy.chaosValue = 1f;
                    glowRadius = 1.9f;
                    glow = new Color(1f, 0.26f, 0.36f);
                    break;
            }

            rootRen.sharedMaterial = mat;

            enemy._glowColor = glow;
            enemy._glowBase = glowRadius;
            enemy.maxHp *= hpScale;
            // Speed rises with hpScale by at most 16%. At hpScale 1.25, Clamp01(0.5) gives a
            // factor of 1.08; at 1 or less it is 1.0, and from 1.5 up it is capped at 1.16.
            enemy.speed *= Mathf.Lerp(1f, 1.16f, Mathf.Clamp01((hpScale - 1f) * 2f));
            // An elite Chaser at hpScale 1.25 has 18 × 1.25 = 22.5 hp, times 2.8 = 63. The glow
            // fields are stored again here because they were already written before this block.
            if (elite)
            {
                enemy.maxHp *= 2.8f;
                baseScale *= 1.35f;
                enemy.radius *= 1.2f;
                enemy.xpValue *= 2.5f;
                enemy.lootValue *= 3f;
                glowRadius *= 1.45f;
                glow = Color.Lerp(glow, new Color(1f, 0.85f, 0.42f), 0.55f);
                enemy._glowColor = glow;
                enemy._glowBase = glowRadius;
            }
            enemy.hp = enemy.maxHp;

            // Position is set after parenting, and y is replaced with the kind's lift whatever
            // pos.y was.
            root.transform.SetParent(parent, true);
            root.transform.position = new Vector3(pos.x, yLift, pos.z);
            root.transform.localScale = baseScale;
            // Kept because Update rewrites localScale every frame from this base times the punch
            // and kind factors.
            enemy._baseScale = baseScale;

            var bodyGo = new GameObject("Body");
            bodyGo.transform.SetParent(root.transform, false);
            var bf = bodyGo.AddComponent<MeshFilter>();
            bf.sharedMesh = mesh;
            var br = bodyGo.AddComponent<MeshRenderer>();
            br.sharedMaterial = mat;

            enemy._bodyRenderer = br;
            // ApplyHitFlash restores this colour when a flash ends; if the material has no _Color
            // it stays white.
            if (mat != null && mat.HasProperty("_Color"))
                enemy._bodyBase = mat.GetColor("_Color");
            enemy._body = bodyGo.transform;
            // Body spin in degrees per second, applied by Update around the body's local Y axis.
            enemy._spin = kind switch
            {
                Kind.Flayer => 300f,
                Kind.Bomber => 150f,
                Kind.Spitter => 90f,
                Kind.Brute => 70f,
                Kind.Chaser => 240f,
                _ => 40f
            };

            var glowSpr = GlowSprite.Attach(root.transform, Vector3.zero, glow, glowRadius, kind == Kind.Warden ? 0.55f : 0.75f);
            glowSpr.pulseAmount = kind == Kind.Warden ? 0.10f : 0.05f;
            glowSpr.pulseSpeed = 2.4f;

            if (kind == Kind.Warden)
            {
                // Update finds this child by the name "Halo" to spin it, so the two strings must
                // match.
                var halo = new GameObject("Halo");
                halo.transform.SetParent(root.transform, false);
                halo.transform.localPosition = new Vector3(0f, 0.28f, 0f);
                halo.transform.localScale = new Vector3(1.9f, 1f, 1.9f);
                halo.AddComponent<MeshFilter>().sharedMesh = VfMesh.Ring(28, 0.86f, 1.0f);
                var hr = halo.AddComponent<MeshRenderer>();
                hr.sharedMaterial = GameBootstrap.I.MatProjectile;
                hr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            if (elite)
            {
                // Update looks up "EliteCrown" by name to rotate it, so renaming one breaks the
                // spin.
                var crownGo = new GameObject("EliteCrown");
                crownGo.transform.SetParent(root.transform, false);
                crownGo.transform.localPosition = new Vector3(0f, 0.42f, 0f);
                crownGo.transform.localScale = new Vector3(1.7f, 1f, 1.7f);
                crownGo.AddComponent<MeshFilter>().sharedMesh = VfMesh.Ring(24, 0.8f, 1f);
                var crr = crownGo.AddComponent<MeshRenderer>();
                crr.sharedMaterial = GameBootstrap.I.GlowMaterial(new Color(1f, 0.78f, 0.35f), 1.6f);
                crr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                crr.receiveShadows = false;
            }

            return enemy;
        }

        /// <summary>
        /// Does nothing unless a run is active and a player exists. dir is the flat unit vector to
        /// the player, but when the grid reports no line of sight a non-zero flow direction
        /// replaces it. dist stays the straight-line distance even then.
        /// </summary>
        void Update()
        {
            if (RunManager.I == null || !RunManager.I.IsRunning) return;
            PlayerController p = PlayerController.I;
            if (p == null) return;

            Vector3 toP = p.transform.position - transform.position;
            toP.y = 0f;
            float dist = toP.magnitude;
            // Falls back to +Z when the enemy sits on the player, avoiding a divide by near zero.
            Vector3 dir = dist > 0.001f ? toP / dist : Vector3.forward;

            ArenaGrid grid = GameBootstrap.Arena;
            if (grid != null && !grid.LineOfSight(transform.position, p.transform.position))
            {
                Vector3 flow = grid.FlowDir(transform.position);
                if (flow.sqrMagnitude > 0.0001f) dir = flow;
            }

            // Reset before dispatch, so a wind-up scale lasts only while a routine keeps setting
            // it.
            _kindScale = 1f;
            switch (kind)
            {
                case Kind.Spitter: UpdateSpitter(p, dir, dist); break;
                case Kind.Bomber: UpdateBomber(p, dir, dist); break;
                case Kind.Flayer: UpdateFlayer(p, dir, dist); break;
                case Kind.Warden: UpdateWarden(p, dir, dist); break;
                default: UpdateMelee(p, dir, dist); break;
            }

            if (_contactCooldown > 0f) _contactCooldown -= Time.deltaTime;
            // A crit punch of 1.5 falls to zero in about 0.23 s at 6.5 per second.
            if (_punch > 0f) _punch = Mathf.Max(0f, _punch - Time.deltaTime * 6.5f);
            if (_hitFlash > 0f)
            {
                _hitFlash -= Time.deltaTime;
                if (_hitFlash <= 0f) _hitFlash = 0f;
                // Runs every frame while the flash lasts, and once more at zero so the base colour
                // is written back.
                ApplyHitFlash();
            }
            // The punch and kind factors multiply: a crit punch of 1.5 on a fully charged Spitter
            // gives (1 + 0.33) × 1.16 ≈ 1.54 times the base scale.
            float punchScale = (1f + _punch * 0.22f) * _kindScale;
            transform.localScale = new Vector3(_baseScale.x * punchScale, _baseScale.y * punchScale, _baseScale.z * punchScale);
            if (_body != null)
                _body.Rotate(0f, _spin * Time.deltaTime, 0f, Space.Self);
            if (kind == Kind.Warden)
            {
                var halo = transform.Find("Halo");
                if (halo != null) halo.Rotate(0f, 160f * Time.deltaTime, 0f, Space.Self);
            }
            if (elite)
            {
                var crown = transform.Find("EliteCrown");
                if (crown != null) crown.Rotate(0f, 120f * Time.deltaTime, 0f, Space.Self);
            }
        }

        /// <summary>
        /// Walks straight along dir, turns toward it, and deals contact damage inside radius plus
        /// 0.62.
        /// </summary>
        void UpdateMelee(PlayerController player, Vector3 dir, float dist)
        {
            Move(dir * speed * Time.deltaTime);
            Face(dir, 9f);
            if (dist < radius + 0.62f) Contact(contactDamage);
        }

        /// <summary>
        /// Boss routine with three hp phases: phase 1 above 66%, phase 2 above 33%, else phase 3.
        /// For example, 594 of 900 hp gives 0.66, which is not above 0.66, so phase 2. Later phases
        /// move faster (pace 0.85, 1.0, 1.15) and unlock volleys and then summons.
        /// </summary>
        void UpdateWarden(PlayerController player, Vector3 dir, float dist)
        {
            // HP phase 1/2/3
            float f = maxHp > 0.001f ? Mathf.Clamp01(hp / maxHp) : 1f;
            int phase = f > 0.66f ? 1 : f > 0.33f ? 2 : 3;
            // Fires only on a change of phase. Entering phase 3 summons 4 Chasers and 1 Bomber at
            // once, separate from the timed summons.
            if (phase != _wPhase)
            {
                _wPhase = phase;
                Trace.Log("BOSS phase=" + phase + " hp=" + f.ToString("0.00") + " t=" + (RunManager.I != null ? RunManager.I.RunTime.ToString("0.0") : "?"));
                Telegraph.Show(transform.position, 9f, new Color(1f, 0.36f, 0.24f), 0.65f);
                Fx.Burst(transform.position, new Color(1f, 0.45f, 0.25f), 28, 11f, 2.4f, 0.65f, 3.2f);
                Fx.Flash(transform.position, new Color(1f, 0.4f, 0.28f), 8f, 0.35f, 3f);
                GameBootstrap.I.Shake(0.55f);
                SoundManager.PlayBoom();
                if (phase == 3) SummonReinforcements(4, 1);
            }
            float pace = phase == 1 ? 0.85f : phase == 2 ? 1.0f : 1.15f;
            Move(dir * speed * pace * Time.deltaTime);
            Face(dir, 4.5f);
            if (dist < radius + 0.85f) Contact(contactDamage);

            // While charging, the Warden keeps moving and grows by up to 12%: at 0.475 s left the
            // scale is 1.06.
            if (_wCharge > 0f)
            {
                _wCharge -= Time.deltaTime;
                _kindScale = 1f + (1f - Mathf.Clamp01(_wCharge / WardenSlamTelegraph)) * 0.12f;
                if (_wCharge <= 0f) Slam();
            }
            else
            {
                if (_wSlamCd > 0f) _wSlamCd -= Time.deltaTime;
                // Arms a slam only within 14 units; otherwise the cooldown stays at or below zero,
                // so the slam arms as soon as the player comes close.
                if (_wSlamCd <= 0f && dist < 14f)
                {
                    _wCharge = WardenSlamTelegraph;
                    // Next slam cooldown by phase is 6.5, 5.2 and then 4.2 s. It is set when
                    // charging starts but ticks only after the slam, since the else branch is
                    // skipped while charging.
                    _wSlamCd = phase == 2 ? 5.2f : (phase == 1 ? 6.5f : 4.2f);
                    Telegraph.Show(transform.position, WardenSlamRadius, new Color(1f, 0.42f, 0.18f), WardenSlamTelegraph);
                    SoundManager.PlayFuse();
                }
            }

            // Phase 2+: radial volley.
            if (phase >= 2)
            {
                if (_wVolleyCd > 0f) _wVolleyCd -= Time.deltaTime;
                if (_wVolleyCd <= 0f && dist < 26f)
                {
                    _wVolleyCd = phase == 2 ? 6.5f : 5f;
                    Volley(phase == 2 ? 10 : 14);
                }
            }

            // Phase 3: summon reinforcements.
            if (phase >= 3)
            {
                if (_wSummonCd > 0f) _wSummonCd -= Time.deltaTime;
                if (_wSummonCd <= 0f)
                {
                    _wSummonCd = 9f;
                    SummonReinforcements(3, 1);
                }
            }
        }

        /// <summary>
        /// Resets the wind-up scale, plays effects, then deals 34 to the player if their
        /// ground-plane distance is below WardenSlamRadius. Flattening y keeps the Warden's large
        /// lift out of the distance.
        /// </summary>
        void Slam()
        {
            _kindScale = 1f;
            Vector3 c = transform.position;
            Fx.Flash(c, new Color(1f, 0.62f, 0.26f), 9.5f, 0.35f, 3.2f);
            Fx.Burst(c, new Color(1f, 0.62f, 0.26f), 24, 12f, 1.9f, 0.55f, 2.8f);
            GameBootstrap.I.Shake(0.8f);
            SoundManager.PlayBoom();
            PlayerController p = PlayerController.I;
            if (p == null) return;
            Vector3 fc = new Vector3(c.x, 0f, c.z);
            Vector3 pc = new Vector3(p.transform.position.x, 0f, p.transform.position.z);
            if (Vector3.Distance(fc, pc) < WardenSlamRadius)
                p.TakeDamage(34f, "slam", kind);
        }

        /// <summary>
        /// Fires count bolts evenly around a full circle from 1.2 units above the Warden. The start
        /// angle advances 1.7 rad per second of game time, so successive volleys leave gaps in
        /// different places; 10 bolts are 36° apart.
        /// </summary>
        void Volley(int count)
        {
            Vector3 origin = transform.position + Vector3.up * 1.2f;
            float off = Time.time * 1.7f;
            for (int i = 0; i < count; i++)
            {
                float a = off + (i / (float)count) * Mathf.PI * 2f;
                Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                EnemyBolt.Spawn(origin, d, 13.5f, 12f, 4.5f, new Color(1f, 0.45f, 0.34f), kind);
            }
            Fx.Flash(transform.position, new Color(1f, 0.4f, 0.3f), 5.5f, 0.3f, 2.8f);
            SoundManager.PlayEnemyShot();
        }

        /// <summary>
        /// Asks RunManager to spawn each Kind at a random point on a ring around the Warden:
        /// Chasers 3.5 to 6 units out, Bombers 4.5 to 7, all at hpScale 1 and not elite.
        /// </summary>
        void SummonReinforcements(int chasers, int bombers)
        {
            RunManager rm = RunManager.I;
            if (rm == null) return;
            for (int i = 0; i < chasers; i++)
            {
                float a = Random.value * Mathf.PI * 2f;
                Vector3 o = transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (3.5f + Random.value * 2.5f);
                rm.SpawnNear(Kind.Chaser, o, 1f, false);
            }
            for (int i = 0; i < bombers; i++)
            {
                float a = Random.value * Mathf.PI * 2f;
                Vector3 o = transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (4.5f + Random.value * 2.5f);
                rm.SpawnNear(Kind.Bomber, o, 1f, false);
            }
            Telegraph.Show(transform.position, 5.5f, new Color(1f, 0.30f, 0.52f), 0.5f);
            SoundManager.PlayBlink();
        }

        /// <summary>
        /// Holds a range band: it closes in beyond 16 units, backs off under 11 and holds between.
        /// It also strafes sideways on a sine with a period of about 4.8 s and an amplitude of 0.45
        /// × speed.
        /// </summary>
        void UpdateSpitter(PlayerController player, Vector3 dir, float dist)
        {
            float pref = dist > 16f ? 1f : dist < 11f ? -1f : 0f;
            // Up crossed with dir gives the horizontal perpendicular to dir.
            Vector3 strafe = Vector3.Cross(Vector3.up, dir);
            Vector3 desired = dir * (pref * speed) + strafe * (Mathf.Sin(Time.time * 1.3f + _phase) * speed * 0.45f);
            Move(desired * Time.deltaTime);
            Face(dir, 7f);
            if (dist < radius + 0.62f) Contact(contactDamage);

            // Wind-up: scale grows to 1.16 as _charge runs out, then Fire runs with this frame's
            // dir. The fire cooldown does not tick while charging.
            if (_charge > 0f)
            {
                _charge -= Time.deltaTime;
                float f = 1f - Mathf.Clamp01(_charge / SpitterTelegraph);
                _kindScale = 1f + f * 0.16f;
                if (_charge <= 0f) Fire(player, dir);
            }
            else
            {
                if (_fireCd > 0f) _fireCd -= Time.deltaTime;
                ArenaGrid grid = GameBootstrap.Arena;
                // A wind-up starts only when there is no grid or the straight segment to the
                // player hits no wall.
                bool clear = grid == null || !grid.SegmentHitsWall(transform.position, player.transform.position);
                if (_fireCd <= 0f && dist < 24f && clear)
                {
                    _charge = SpitterTelegraph;
                    // Because the cooldown pauses during the charge, shots come about 0.45 s plus
                    // 2.3 to 3.0 s apart.
                    _fireCd = 2.3f + Random.value * 0.7f;
                    Telegraph.Show(transform.position, 1.3f, _glowColor, SpitterTelegraph);
                }
            }
        }

        /// <summary>
        /// Aims from 0.75 units ahead and slightly above the Spitter toward the player's current
        /// position, with the height difference dropped. If that vector is near zero it uses the
        /// facing dir. The fourth argument is 9 + 0.6 × contactDamage, which is 12.6 for a base
        /// Spitter.
        /// </summary>
        void Fire(PlayerController player, Vector3 dir)
        {
            Vector3 origin = transform.position + dir * 0.75f + Vector3.up * 0.12f;
            Vector3 d = (player.transform.position + Vector3.up * 0.5f) - origin;
            d.y = 0f;
            if (d.sqrMagnitude < 0.0001f) d = dir;
            EnemyBolt.Spawn(origin, d.normalized, 11.5f, 9f + contactDamage * 0.6f, 5f, _glowColor, kind);
            Fx.Flash(origin, _glowColor, 1.5f, 0.14f, 2.4f);
            SoundManager.PlayEnemyShot();
        }

        /// <summary>
        /// Walks in until within 2.7 units, then primes a 0.8 s fuse and stops moving. While primed
        /// it pulses faster, from 11 rad/s at the start to 41 at the end. When the fuse runs out it
        /// calls Explode and destroys itself directly.
        /// </summary>
        void UpdateBomber(PlayerController player, Vector3 dir, float dist)
        {
            if (_fuse > 0f)
            {
                _fuse -= Time.deltaTime;
                float f = 1f - Mathf.Clamp01(_fuse / FuseTime);
                _kindScale = 1f + Mathf.Abs(Mathf.Sin(Time.time * (11f + 30f * f))) * 0.2f;
                if (_fuse <= 0f) { Explode(); Destroy(gameObject); }
                return;
            }
            Move(dir * speed * Time.deltaTime);
            Face(dir, 9f);
            // The 2.7 priming range is inside the 3.4 blast radius, so a player who stands still
            // is caught.
            if (dist < 2.7f)
            {
                _fuse = FuseTime;
                Telegraph.Show(transform.position, 3.4f, new Color(1f, 0.35f, 0.10f), FuseTime);
                SoundManager.PlayFuse();
            }
        }

        /// <summary>
        /// Chases like melee. When the blink cooldown is spent and the player is over 4.5 units
        /// away, it enters a 0.55 s flickering telegraph, then teleports and rolls a 2.8 to 4.0 s
        /// cooldown. During the telegraph it only turns and deals no contact damage.
        /// </summary>
        void UpdateFlayer(PlayerController player, Vector3 dir, float dist)
        {
            if (_blinkState == 1)
            {
                _blinkT -= Time.deltaTime;
                _kindScale = 0.78f + Mathf.Abs(Mathf.Sin(Time.time * 26f)) * 0.22f;
                Face(dir, 14f);
                if (_blinkT <= 0f)
                {
                    Blink(player);
                    _blinkState = 0;
                    _blinkCd = 2.8f + Random.value * 1.2f;
                }
                return;
            }
            Move(dir * speed * Time.deltaTime);
            Face(dir, 9f);
            if (dist < radius + 0.62f) Contact(contactDamage);
            if (_blinkCd > 0f) _blinkCd -= Time.deltaTime;
            if (_blinkCd <= 0f && dist > 4.5f)
            {
                _blinkState = 1;
                _blinkT = FlayerTelegraph;
                Telegraph.Show(transform.position, 1.5f, _glowColor, FlayerTelegraph);
                SoundManager.PlayFuse();
            }
        }

        /// <summary>
        /// Targets 2.9 units behind the player's facing. With a grid, the point is snapped to the
        /// nearest walkable spot and passed through SafePoint. The result is clamped to ±33 on x
        /// and z, and the Flayer keeps its own height.
        /// </summary>
        void Blink(PlayerController player)
        {
            Vector3 oldPos = transform.position;
            Vector3 target = player.transform.position - player.transform.forward * 2.9f;
            ArenaGrid grid = GameBootstrap.Arena;
            if (grid != null)
            {
                Vector3 p = grid.NearestWalkable(new Vector3(target.x, 0f, target.z));
                p = grid.SafePoint(p, player.transform.position, BlinkSafeRadius);
                target = new Vector3(p.x, 0f, p.z);
            }
            float lim = 33f;
            target.x = Mathf.Clamp(target.x, -lim, lim);
            target.z = Mathf.Clamp(target.z, -lim, lim);
            transform.position = new Vector3(target.x, transform.position.y, target.z);
            // Caps any remaining contact cooldown at 0.3 s, so the Flayer can strike soon after
            // landing.
            _contactCooldown = Mathf.Min(_contactCooldown, 0.3f);
            Fx.Burst(oldPos, _glowColor, 10, 6f, 1.2f, 0.35f, 1.8f);
            Fx.Burst(transform.position, _glowColor, 10, 6f, 1.2f, 0.35f, 1.8f);
            SoundManager.PlayBlink();
        }

        /// <summary>
        /// Deals 30 to the player within 3.4 ground units, and 24 to other unexploded Bombers
        /// within 3 units. If that kills them, their Die calls Explode again and the blast chains.
        /// The list is walked from the end.
        /// </summary>
        void Explode()
        {
            if (_exploded) return;
            _exploded = true;
            Vector3 c = transform.position;
            Fx.Burst(c, new Color(1f, 0.55f, 0.2f), 26, 12f, 2.2f, 0.55f, 2.6f);
            Fx.Flash(c, new Color(1f, 0.7f, 0.32f), 6f, 0.32f, 3.2f);
            GameBootstrap.I.Shake(0.45f);
            SoundManager.PlayBoom();
            PlayerController p = PlayerController.I;
            if (p != null)
            {
                Vector3 fc = new Vector3(c.x, 0f, c.z);
                Vector3 pc = new Vector3(p.transform.position.x, 0f, p.transform.position.z);
                if (Vector3.Distance(fc, pc) < 3.4f)
                    p.TakeDamage(30f, "explode", kind);
            }
            RunManager rm = RunManager.I;
            if (rm != null)
            {
                for (int i = rm.Enemies.Count - 1; i >= 0; i--)
                {
                    Enemy o = rm.Enemies[i];
                    if (o == null || o == this || o.kind != Kind.Bomber || o._exploded) continue;
                    Vector3 oc = new Vector3(o.transform.position.x, 0f, o.transform.position.z);
                    Vector3 fc = new Vector3(c.x, 0f, c.z);
                    if (Vector3.Distance(fc, oc) < 3f)
                        o.TakeDamage(24f, false, "");
                }
            }
        }

        /// <summary>
        /// With a grid, the step goes through grid.Move with a collision radius of radius × 0.75
        /// clamped to 0.36..1.0; a Chaser's 0.33 becomes 0.36 and a Warden's 1.24 becomes 1.0.
        /// Without a grid, the position is clamped to a ±33 square. y is kept either way.
        /// </summary>
        void Move(Vector3 delta)
        {
            ArenaGrid grid = GameBootstrap.Arena;
            if (grid != null)
            {
                float r = Mathf.Clamp(radius * 0.75f, 0.36f, 1.0f);
                Vector3 pos = grid.Move(transform.position, delta, r);
                transform.position = new Vector3(pos.x, transform.position.y, pos.z);
            }
            else
            {
                Vector3 p = transform.position + delta;
                float lim = 33f;
                p.x = Mathf.Clamp(p.x, -lim, lim);
                p.z = Mathf.Clamp(p.z, -lim, lim);
                transform.position = new Vector3(p.x, transform.position.y, p.z);
            }
        }

        /// <summary>
        /// Turns at a rate that does not depend on frame rate by blending 1 − e^(−rate·dt) of the
        /// way each frame, about 14% at rate 9 and 60 fps. A near-zero dir leaves the rotation
        /// alone.
        /// </summary>
        void Face(Vector3 dir, float rate = 9f)
        {
            if (dir.sqrMagnitude < 0.0001f) return;
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir), 1f - Mathf.Exp(-rate * Time.deltaTime));
        }

        /// <summary>
        /// Returns early for zero damage, as with Bombers, and while the 0.65 s cooldown runs.
        /// </summary>
        void Contact(float damage)
        {
            if (damage <= 0f || _contactCooldown > 0f) return;
            PlayerController p = PlayerController.I;
            if (p == null) return;
            p.TakeDamage(contactDamage, "contact", kind);
            _contactCooldown = 0.65f;
        }

        /// <summary>
        /// Reads the current block so other overrides survive, then tints toward white by up to 92%
        /// and sets emission up to 2.6 times the tint. When t reaches 0 it clears the block and
        /// writes only the base colour, which drops the emission override.
        /// </summary>
        void ApplyHitFlash()
        {
            if (_bodyRenderer == null) return;
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            float t = Mathf.Clamp01(_hitFlash / HitFlashTime);
            _bodyRenderer.GetPropertyBlock(_mpb);
            if (t <= 0f)
            {
                _mpb.Clear();
                _mpb.SetColor("_Color", _bodyBase);
                _bodyRenderer.SetPropertyBlock(_mpb);
                return;
            }
            Color flash = Color.Lerp(_bodyBase, Color.white, t * 0.92f);
            _mpb.SetColor("_Color", flash);
            _mpb.SetColor("_EmissionColor", flash * (t * 2.6f));
            _bodyRenderer.SetPropertyBlock(_mpb);
        }

        /// <summary>
        /// Returns at once if hp is already at or below zero, so Die runs once. Telemetry records
        /// damage capped by the hp left: 25 into 10 hp records 10. Crits kick harder and flash 25%
        /// longer, and the Warden skips the per-hit flash.
        /// </summary>
        public void TakeDamage(float amount, bool crit = false, string source = "other")
        {
            if (hp <= 0f) return;
            float appliedDamage = Mathf.Min(Mathf.Max(0f, hp), Mathf.Max(0f, amount));
            hp -= amount;
            RunTelemetry.OnDamageDealt(source, appliedDamage);
            _punch = crit ? 1.5f : 1f;
            _hitFlash = HitFlashTime * (crit ? 1.25f : 1f);
            ApplyHitFlash();
            if (kind != Kind.Warden)
                Fx.Flash(transform.position, crit ? new Color(1f, 0.86f, 0.45f) : _glowColor, _glowBase * (crit ? 0.58f : 0.30f), crit ? 0.16f : 0.1f, crit ? 2.8f : 1.6f);
            if (hp <= 0f) Die();
        }

        /// <summary>
        /// Bombers also explode on death. Effects depend on Warden, elite or other kind, and
        /// RunManager is notified before the object is destroyed.
        /// </summary>
        void Die()
        {
            if (kind == Kind.Bomber) Explode();
            Vector3 pos = transform.position;
            float burstR = _glowBase * 0.22f;
            SoundManager.PlayKill(kind != Kind.Chaser);
            if (kind == Kind.Warden)
            {
                Fx.Burst(pos, new Color(0.68f, 0.52f, 1f), 34, 13f, burstR, 0.85f, 2.4f);
                Fx.Flash(pos, new Color(0.85f, 0.75f, 1f), 14f, 0.5f, 3.2f);
                GameBootstrap.I.Shake(0.55f);
            }
            else if (elite)
            {
                Fx.Burst(pos, new Color(1f, 0.82f, 0.42f), 26, 11f, burstR * 1.3f, 0.7f, 2.4f);
                Fx.Flash(pos, new Color(1f, 0.86f, 0.5f), 7f, 0.34f, 2.8f);
                GameBootstrap.I.Shake(0.22f);
            }
            else
            {
                Fx.Burst(pos, _glowColor, kind == Kind.Brute ? 14 : 7, 8f, burstR, 0.42f, 1.8f);
                Fx.Flash(pos, _glowColor, _glowBase * 0.55f, 0.18f, 2f);
            }
            if (RunManager.I != null) RunManager.I.OnEnemyKilled(this);
            Destroy(gameObject);
        }
    }
}
