/*
 * Creates a sentry drone that orbits the player and shoots at the nearest enemy. Spawn builds the
 * object with a spinning octahedron body and a glow, and sets a short delay before the first shot.
 * While a run is active, Update moves the drone along its orbit and counts down a timer between
 * shots.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Meltavik
{
    public class Drone : MonoBehaviour
    {
        private float _angle;
        private float _fireTimer;
        private Transform _body;

        public static void Spawn()
        {
            if (PlayerController.I == null) return;
            var go = new GameObject("Sentry Drone");
            go.transform.position = PlayerController.I.transform.position + new Vector3(2.4f, 1.6f, 0f);
            var body = new GameObject("Body");
            body.transform.SetParent(go.transform, false);
            body.AddComponent<MeshFilter>().sharedMesh = VfMesh.Octahedron();
            body.transform.localScale = Vector3.one * 0.44f;
            var mr = body.AddComponent<MeshRenderer>();
            mr.sharedMaterial = GameBootstrap.I.MatProjectile;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            GlowSprite.Attach(go.transform, Vector3.zero, new Color(0.5f, 0.95f, 1f), 1.6f, 0.7f);
            var d = go.AddComponent<Drone>();
            d._body = body.transform;
            d._fireTimer = 0.4f;
        }

        void Update()
        {
            var pc = PlayerController.I;
            var rm = RunManager.I;
            if (pc == null || rm == null || !rm.IsRunning) return;
            float dt = Time.deltaTime;

            _angle += 2.1f * dt;
            var offset = new Vector3(Mathf.Cos(_angle) * 2.4f, 1.6f, Mathf.Sin(_angle) * 2.4f);
            var target = pc.transform.position + offset;
            // Using 1 - exp(-11·dt) keeps the easing independent of frame rate; at dt = 0.016 it
            // closes about 16% of the gap each frame.
            transform.position = Vector3.Lerp(transform.position, target, 1f - Mathf.Exp(-11f * dt));
            if (_body != null) _body.Rotate(0f, 300f * dt, 0f, Space.Self);

            _fireTimer -= dt;
            if (_fireTimer > 0f) return;
            var e = pc.NearestEnemy(18f);
            if (e == null) return;
            var dir = e.transform.position - transform.position;
            dir.y = 0f;
            // An enemy directly above or below leaves a flat direction too short to normalize, so
            // the shot is skipped and the timer stays expired to retry next frame.
            if (dir.sqrMagnitude < 0.0001f) return;
            _fireTimer = 0.55f;          // ~1.8 shots/s
            dir.Normalize();
            // Damage is 45% of player damage with a floor of 4, so player Damage 20 gives 9.
            Projectile.Spawn(transform.position + dir * 0.55f, dir, 26f,
                Mathf.Max(4f, pc.Damage * 0.45f), 1.1f, 0, 0.22f, "drone");
            SoundManager.PlayShoot();
        }
    }
}
