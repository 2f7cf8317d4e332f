/*
 * Spawns short-lived, camera-facing quads for visual effects and recycles them through a static
 * stack. Fx.Burst and Fx.Flash set each one up through Spawn, which takes an instance from
 * FxParticle.Take. Each particle then moves, slows down and shrinks in its own Update. When its
 * life runs out, Release returns it to the pool or destroys it, and LiveCount tracks how many are
 * currently out.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Meltavik
{
    // A lightweight reusable quad that always faces the camera. Particles are pooled so many
    // effects can be on screen without creating and destroying geometry every frame.
    public class FxParticle : MonoBehaviour
    {
        public float life = 0.4f;
        public float maxLife = 0.4f;
        public Vector3 vel;
        public float drag = 2.4f;
        public float gravity;
        public Vector3 baseSize = Vector3.one;
        public static int LiveCount;

        private static readonly Stack<FxParticle> Pool = new Stack<FxParticle>();
        private static Camera _cam;
        private const int PoolMax = 2048;

        /// <summary>
        /// Reuses a pooled instance when one exists, skipping entries whose objects have since been
        /// destroyed; otherwise it builds a new quad with its collider removed and shadows off.
        /// </summary>
        public static FxParticle Take()
        {
            while (Pool.Count > 0)
            {
                FxParticle p = Pool.Pop();
                if (p == null) continue;
                LiveCount++;
                p.gameObject.SetActive(true);
                return p;
            }
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "Fx";
            GameBootstrap.KillCollider(go);
            var mr = go.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            FxParticle fp = go.AddComponent<FxParticle>();
            LiveCount++;
            return fp;
        }

        private void Update()
        {
            // Unscaled time keeps effects animating even when Time.timeScale is zero.
            float dt = Time.unscaledDeltaTime;
            life -= dt;
            if (life <= 0f) { Release(); return; }
            if (_cam == null && GameBootstrap.I != null) _cam = GameBootstrap.I.Cam;
            if (_cam != null) transform.rotation = _cam.transform.rotation;
            transform.position += vel * dt;
            // Exponential decay makes the slowdown independent of frame rate: with drag 3.2 and dt
            // 0.1, the velocity keeps about 73 percent.
            vel *= Mathf.Exp(-drag * dt);
            if (gravity != 0f) vel.y -= gravity * dt;
            // Scale shrinks linearly from full size at spawn to 35 percent at death; halfway
            // through its life, t is 0.5 and the scale is 0.675 of baseSize.
            float t = Mathf.Clamp01(life / Mathf.Max(0.0001f, maxLife));
            transform.localScale = baseSize * (0.35f + t * 0.65f);
        }

        private void Release()
        {
            if (LiveCount > 0) LiveCount--;
            // Keeps at most PoolMax inactive particles; any beyond that are destroyed.
            if (Pool.Count < PoolMax)
            {
                gameObject.SetActive(false);
                Pool.Push(this);
            }
            else Destroy(gameObject);
        }
    }

    public static class Fx
    {
        public static void Burst(Vector3 pos, Color color, int count, float speed, float size, float life, float intensity = 1.4f)
        {
            for (int i = 0; i < count; i++)
            {
                var dir = Random.insideUnitSphere;
                // Flattening the vertical part before normalizing spreads bursts more sideways
                // than up or down.
                dir.y *= 0.45f;
                if (dir.sqrMagnitude < 0.0001f) dir = Vector3.up;
                dir.Normalize();
                // The integer Random.Range excludes 6, so brightness is one of 0.7 to 1.2 in steps
                // of 0.1.
                float brightness = 0.7f + 0.1f * Random.Range(0, 6);
                Spawn(pos + dir * Random.Range(0.05f, 0.35f), dir * speed * Random.Range(0.55f, 1.45f), color,
                    size * Random.Range(0.6f, 1.35f), life * Random.Range(0.6f, 1.3f), intensity * brightness, 3.2f);
            }
        }

        public static void Flash(Vector3 pos, Color color, float size, float life, float intensity = 2.2f)
        {
            Spawn(pos, Vector3.zero, color, size, life, intensity, 6f);
        }

        private static void Spawn(Vector3 pos, Vector3 vel, Color color, float size, float life, float intensity, float drag)
        {
            // Every field below is set because a pooled particle still holds the values from its
            // previous use.
            if (GameBootstrap.I == null) return;
            FxParticle fp = FxParticle.Take();
            GameObject go = fp.gameObject;
            go.transform.position = pos;
            go.transform.localScale = Vector3.one * size;
            go.GetComponent<MeshRenderer>().sharedMaterial = GameBootstrap.I.GlowMaterial(color, intensity);
            fp.baseSize = Vector3.one * size;
            fp.vel = vel;
            fp.life = life;
            fp.maxLife = life;
            fp.drag = drag;
            fp.gravity = 0f;
        }
    }
}
