/*
 * Moves a bolt along a fixed direction each frame and damages enemies it passes. Spawn builds the
 * visual, fills in the settings and registers the bolt with the run. Step checks the swept segment
 * from the old to the new position, first against walls and then against each living enemy, so a
 * fast bolt cannot skip past either. A hit may crit from the player's stats and may chain to
 * nearby enemies. Each hit uses up one pierce. The bolt retires when life runs out, when it hits a
 * wall, or when it hits an enemy with no pierce left.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Meltavik
{
    public class Projectile : MonoBehaviour
    {
        public Vector3 dir = Vector3.forward;
        public float speed = 24f;
        public float damage = 12f;
        public float life = 1f;
        public int pierce;
        public string source = "bolt";

        /// <summary>
        /// Enemies this bolt has already struck, so a piercing bolt damages each one at most once.
        /// While the list is empty, the next hit is the bolt's first.
        /// </summary>
        readonly List<Enemy> _hit = new List<Enemy>(8);
        /// <summary>
        /// Set once by Retire. Destroy only takes effect at the end of the frame, so this flag is
        /// what stops Update and Step from running the bolt again.
        /// </summary>
        bool _spent;

        public static Projectile Spawn(Vector3 pos, Vector3 dir, float speed, float dmg, float life, int pierce, float size, string source = "bolt")
        {
            // Clamps the size from below. For example, size 0.05 becomes 0.12, giving a capsule
            // scale of 0.066 × 0.192 × 0.066.
            float sz = Mathf.Max(0.12f, size);
            var go = new GameObject("Bolt");
            go.transform.position = pos;
            go.transform.localScale = Vector3.one;
            var core = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            core.name = "Core";
            GameBootstrap.KillCollider(core);
            core.transform.SetParent(go.transform, false);
            // Tips the capsule's long axis onto local forward, which the LookRotation below then
            // points along dir.
            core.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            core.transform.localScale = new Vector3(sz * 0.55f, sz * 1.6f, sz * 0.55f);
            var mr = core.GetComponent<MeshRenderer>();
            mr.sharedMaterial = GameBootstrap.I.MatProjectile;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var glow = GlowSprite.Attach(go.transform, Vector3.zero, new Color(0.45f, 0.95f, 1f), sz * 3.4f, 1.3f);
            glow.pulseAmount = 0f;

            var p = go.AddComponent<Projectile>();
            // A near-zero direction falls back to forward, so movement and LookRotation always get
            // a unit vector.
            p.dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            p.speed = speed;
            p.damage = dmg;
            p.life = life;
            p.pierce = pierce;
            p.source = string.IsNullOrEmpty(source) ? "bolt" : source;
            go.transform.rotation = Quaternion.LookRotation(p.dir);
            if (RunManager.I != null) RunManager.I.Projectiles.Add(p);
            return p;
        }

        void Update()
        {
            if (_spent) return;
            Step(Time.deltaTime);
        }

        /// <summary>推进一帧的飞行逻辑，返回 true=还活着、false=已结算。</summary>
        public bool Step(float dt)
        {
            if (_spent) return false;
            // A negative dt would add life and move the bolt backwards, so it is clamped to zero.
            dt = Mathf.Max(0f, dt);
            life -= dt;
            if (life <= 0f)
            {
                Retire();
                return false;
            }
            Vector3 from = transform.position;
            Vector3 step = dir * speed * dt;
            Vector3 to = from + step;

            // 子弹去路被墙拦住：撞墙
            ArenaGrid arena = GameBootstrap.Arena;
            // The wall test runs before the bolt moves. A blocked bolt is retired at the contact
            // point rather than ending up past the wall.
            if (arena != null && arena.SegmentWallHit(from, to, out Vector3 wallHit))
            {
                Fx.Flash(wallHit, new Color(0.75f, 0.86f, 1f), 1f, 0.1f, 2f);
                Fx.Burst(wallHit, new Color(0.6f, 0.86f, 1f), 4, 4.5f, 0.5f, 0.16f, 1.6f);
                Retire();
                return false;
            }
            transform.position = to;

            RunManager run = RunManager.I;
            if (run == null) return true;
            List<Enemy> enemies = run.Enemies;
            for (int i = 0; i < enemies.Count; i++)
            {
                Enemy e = enemies[i];
                if (e == null || e.hp <= 0f || _hit.Contains(e)) continue;
                // The distance test is horizontal only, with y zeroed. For example, an enemy
                // radius of 0.5 gives a hit radius of 0.8, compared as 0.64 squared.
                Vector3 closest = ArenaGrid.ClosestOnSegment(from, to, e.transform.position);
                Vector3 d = e.transform.position - closest;
                d.y = 0f;
                float rr = e.radius + 0.3f;
                if (d.sqrMagnitude > rr * rr) continue;

                float dmgV = damage;
                bool crit = false;
                PlayerController player = PlayerController.I;
                if (player != null && player.CritChance > 0f && Random.value < player.CritChance)
                {
                    crit = true;
                    dmgV *= player.CritMult;
                    Fx.Flash(transform.position, new Color(1f, 0.85f, 0.45f), 2.2f, 0.14f, 3f);
                }
                // The position is read before TakeDamage. The chain below then runs only if the
                // enemy is still non-null and alive.
                Vector3 chainFrom = e.transform.position;
                e.TakeDamage(dmgV, crit, source);
                // 只有主炮才计入精准度（尾流/链电是附带伤害，分母是主炮子弹数）
                if (source == "bolt" && _hit.Count == 0) RunTelemetry.OnShotHit();
                _hit.Add(e);
                SoundManager.PlayHit();

                if (player != null && player.ChainTargets > 0 && e != null && e.hp > 0f)
                    Chain(chainFrom, dmgV * player.ChainMult, player.ChainTargets, e);

                // Pierce counts the extra enemies allowed. Pierce 0 retires on the first hit,
                // while pierce 2 allows three hits, and those can all land within a single step's
                // loop.
                if (pierce <= 0)
                {
                    Fx.Flash(transform.position, new Color(0.55f, 0.95f, 1f), 1.1f, 0.11f, 2.4f);
                    Retire();
                    return false;
                }
                pierce--;
            }
            return true;
        }

        void Retire()
        {
            if (_spent) return;
            _spent = true;
            Destroy(gameObject);
        }

        /// <summary>
        /// Jumps greedily to the nearest unstruck, living enemy. The target must be within 8 m
        /// horizontally and have no wall in the way. Each hop starts from the last target, damage
        /// never crits, and the chain stops early when no candidate remains. For example, count 3
        /// hits at most three extra enemies.
        /// </summary>
        void Chain(Vector3 from, float dmg, int count, Enemy firstHit)
        {
            RunManager run = RunManager.I;
            if (run == null) return;
            List<Enemy> enemies = run.Enemies;
            List<Enemy> struck = new List<Enemy> { firstHit };
            for (int n = 0; n < count; n++)
            {
                Enemy nearest = null;
                // This limit resets on every hop, so 8 m is the reach per jump, not the total
                // length of the chain.
                float best = 8f * 8f;               // 跳跃范围固定 8 m
                for (int i = 0; i < enemies.Count; i++)
                {
                    Enemy e = enemies[i];
                    if (e == null || struck.Contains(e) || e.hp <= 0f) continue;
                    // 隔墙的敌人不跳 —— 链电也不能穿墙
                    ArenaGrid a = GameBootstrap.Arena;
                    if (a != null && a.SegmentHitsWall(from, e.transform.position)) continue;
                    Vector3 d = e.transform.position - from;
                    d.y = 0f;
                    float dd = d.sqrMagnitude;
                    if (dd < best) { best = dd; nearest = e; }
                }
                if (nearest == null) return;
                Vector3 to = nearest.transform.position;
                nearest.TakeDamage(dmg, false, "chain");
                Fx.Flash(to, new Color(0.55f, 0.92f, 1f), 1.7f, 0.12f, 2.5f);
                from = to;
                struck.Add(nearest);
            }
        }
    }
}
