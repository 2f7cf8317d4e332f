using UnityEngine;

namespace Meltavik
{
    // A slow DODGEABLE projectile for ranged enemies — produced green so the
    // player's eye can separate it from other shots. Deliberately slow so it
    // reads, and so standing still is never the answer to a shooter.
    public class EnemyBolt : MonoBehaviour
    {
        public Vector3 dir = Vector3.forward;
        public float speed = 11f;
        public float damage = 9f;
        public float life = 5f;

        // "Who fired this" — the Enemy.Kind of the shooter, passed on to the
        // player's damage handler.
        public Enemy.Kind? ownerKind;

        /// <summary>
        /// Shared by every bolt and built on the first Spawn. The tint argument only colours the
        /// glow, never this core.
        /// </summary>
        static Material _mat;
        /// <summary>
        /// Set once by Retire. It blocks a second hit or Destroy, because Destroy only takes effect
        /// at the end of the frame.
        /// </summary>
        bool _spent;

        public static EnemyBolt Spawn(Vector3 pos, Vector3 dir, float speed, float damage, float life, Color tint, Enemy.Kind? ownerKind = null)
        {
            if (_mat == null)
                _mat = GameBootstrap.MakeMat(new Color(0.55f, 1f, 0.50f), 2.4f, 0.10f, 0.3f);
            var go = new GameObject("EnemyBolt");
            go.transform.position = pos;

            var core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            core.name = "Core";
            GameBootstrap.KillCollider(core);
            core.transform.SetParent(go.transform, false);
            core.transform.localScale = Vector3.one * 0.42f;
            var cmr = core.GetComponent<MeshRenderer>();
            cmr.sharedMaterial = _mat;
            cmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var glow = GlowSprite.Attach(go.transform, Vector3.zero, tint, 2.2f, 1.2f);
            glow.pulseAmount = 0.18f;
            glow.pulseSpeed = 9f;

            var eb = go.AddComponent<EnemyBolt>();
            // A near-zero direction falls back to forward, so speed stays in units per second and
            // LookRotation never gets a zero vector.
            eb.dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            eb.speed = speed;
            eb.damage = damage;
            eb.life = life;
            eb.ownerKind = ownerKind;
            return eb;
        }

        void Update()
        {
            if (!_spent) Step(Time.deltaTime);
        }

        // One flight step — movement, wall stop, lifetime, hit test. True while
        // it survives; an instance that hits, expires or stops at a wall
        // flags itself spent and never counts again.
        public bool Step(float dt)
        {
            if (_spent) return false;
            // A negative dt would move the bolt backwards and add to its life.
            dt = Mathf.Max(0f, dt);
            var from = transform.position;
            var step = from + dir * speed * dt;

            // A shot does not reach across a wall — it stops dead on the
            // blocking cell.
            var arena = GameBootstrap.Arena;
            // Walls are checked before moving, so the bolt never ends a frame inside a wall.
            if (arena != null && arena.SegmentWallHit(from, step, out Vector3 blocked))
            {
                Fx.Flash(blocked, new Color(0.55f, 1f, 0.55f), 1f, 0.10f, 2.1f);
                Retire();
                return false;
            }
            transform.position = step;
            transform.rotation = Quaternion.LookRotation(dir);

            // Expiry is tested before the hit, so a bolt on its last frame deals no damage.
            life -= dt;
            if (life <= 0f)
            {
                Retire();
                return false;
            }

            var pc = PlayerController.I;
            // With no player, the bolt keeps flying until a wall or its life ends it.
            if (pc == null) return true;
            // The hit test uses the ground plane only, so the bolt's height never makes it miss.
            var mine = new Vector3(transform.position.x, 0f, transform.position.z);
            var theirs = new Vector3(pc.transform.position.x, 0f, pc.transform.position.z);
            if (Vector3.Distance(mine, theirs) < 0.85f)
            {
                pc.TakeDamage(damage, "bolt", ownerKind);
                Fx.Flash(transform.position, new Color(0.6f, 1f, 0.5f), 1.6f, 0.16f, 2.2f);
                Retire();
                return false;
            }
            return true;
        }

        void Retire()
        {
            if (_spent) return;
            _spent = true;
            Destroy(gameObject);
        }
    }
}
