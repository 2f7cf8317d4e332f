/*
 * Spawns a collectible salvage shard that bobs and spins, is pulled toward the player inside the
 * pickup radius, and is collected on contact. Create registers the orb with RunManager when one
 * exists. Collection credits its value to RunManager and plays the pickup sound before the orb is
 * destroyed.
 */
using UnityEngine;

namespace Meltavik
{
    public class LootOrb : MonoBehaviour
    {
        public float value = 1f;
        float _bob;
        float _phase;
        /// <summary>
        /// Seconds left before the orb may be pulled or collected; Create starts it at 0.22.
        /// </summary>
        float _guard;
        Transform _body;

        public static LootOrb Create(Vector3 pos, float value, Transform parent)
        {
            var go = new GameObject("Salvage");
            go.transform.SetParent(parent, true);
            go.transform.position = new Vector3(pos.x, 0.65f, pos.z);

            var shard = GameObject.CreatePrimitive(PrimitiveType.Cube);
            shard.name = "Shard";
            GameBootstrap.KillCollider(shard);
            shard.transform.SetParent(go.transform, false);
            shard.transform.localScale = new Vector3(0.24f, 0.34f, 0.24f);
            shard.transform.localRotation = Quaternion.Euler(35, 45, 12);
            var mr = shard.GetComponent<MeshRenderer>();
            mr.sharedMaterial = GameBootstrap.I.MatLoot;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var glow = GlowSprite.Attach(go.transform, Vector3.zero, new Color(1.0f, 0.80f, 0.34f), 1.5f, 0.75f);
            glow.pulseAmount = 0.16f; glow.pulseSpeed = 4.5f;

            var o = go.AddComponent<LootOrb>();
            o.value = value; o._phase = Random.value * 6.283f; o._guard = 0.22f; o._body = shard.transform;
            if (RunManager.I != null) RunManager.I.Orbs.Add(o);
            return o;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // The guard keeps counting below zero; only its sign is tested.
            _bob += dt * 5f; _guard -= dt;
            var p = PlayerController.I;
            float y = 0.65f + Mathf.Sin(_bob + _phase) * 0.12f;
            if (_body != null) _body.Rotate(0, 190f * dt, 0, Space.World);
            if (p != null)
            {
                var to = p.transform.position - transform.position; to.y = 0;
                float d = to.magnitude;
                // The d > 0.001 check keeps the division by d on the next lines away from zero.
                if (d < p.PickupRadius && _guard <= 0f && d > 0.001f)
                {
                    // Pull speed rises as the player gets closer: with a radius of 4 and d of 2,
                    // pull is 14 + 2 * 5 = 24 units per second.
                    float pull = 14f + (p.PickupRadius - d) * 5f;
                    transform.position += (to / d) * pull * dt;
                    // While pulled, height eases a quarter of the way toward 0.95 each frame
                    // instead of following the bob.
                    y = Mathf.Lerp(transform.position.y, 0.95f, 0.25f);
                }
                if (d < 0.85f && _guard <= 0f)
                {
                    if (RunManager.I != null) RunManager.I.AddOrbValue(value);
                    SoundManager.PlayPickup();
                    Destroy(gameObject);
                    return;
                }
            }
            transform.position = new Vector3(transform.position.x, y, transform.position.z);
        }
    }
}
