/*
 * Spawns a self-destroying ground marker: a spinning ring mesh that grows from a fifth of the
 * radius to the full radius, and a glow that grows alongside it, both over the given duration.
 * Show builds the hierarchy and configures the component. Update then drives both scales from
 * elapsed time and destroys the whole object when the time is up.
 */
using UnityEngine;

namespace Meltavik
{
    /// <summary>An expanding ground ring + glow that fills a deadline — the player
    /// must read it as "dangerous in N seconds", so every such window is visible
    /// BEFORE you enter it.</summary>
    public class Telegraph : MonoBehaviour
    {
        public float duration = 0.45f;
        public float radius = 1f;
        public Color tint = Color.white;
        float _t;
        Transform _ring;
        GlowSprite _glow;

        public static Telegraph Show(Vector3 pos, float radius, Color color, float duration)
        {
            var go = new GameObject("Telegraph");
            // Height is fixed at 0.04, whatever pos.y is passed.
            go.transform.position = new Vector3(pos.x, 0.04f, pos.z);
            var rg = new GameObject("Ring");
            rg.transform.SetParent(go.transform, false);
            rg.AddComponent<MeshFilter>().sharedMesh = VfMesh.Ring(32);
            var rmr = rg.AddComponent<MeshRenderer>();
            rmr.sharedMaterial = GameBootstrap.I.GlowMaterial(color, 1.5f);
            rmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rmr.receiveShadows = false;
            var glow = GlowSprite.Attach(go.transform, Vector3.zero, color, radius * 1.5f, 0.8f);
            glow.pulseAmount = 0f;
            var t = go.AddComponent<Telegraph>();
            // A floor of 0.05 s keeps Update's _t / duration finite.
            t.duration = Mathf.Max(0.05f, duration);
            t.radius = radius;
            t.tint = color;
            t._ring = rg.transform;
            t._glow = glow;
            // Matches the f = 0 size in Update, so the first frame does not jump.
            rg.transform.localScale = new Vector3(radius * 0.2f, 1f, radius * 0.2f);
            return t;
        }

        void Update()
        {
            // Scaled delta time, so the marker freezes when the game's time scale is 0.
            _t += Time.deltaTime;
            float f = Mathf.Clamp01(_t / duration);
            if (_ring != null)
            {
                float r = radius * Mathf.Lerp(0.2f, 1f, f);
                _ring.localScale = new Vector3(r, 1f, r);
                _ring.Rotate(0f, 40f * Time.deltaTime, 0f, Space.Self);
            }
            if (_glow != null)
            {
                // The glow grows from 0.825·radius to 1.65·radius as f goes from 0 to 1.
                float g = radius * 1.5f * (0.55f + f * 0.55f);
                _glow.transform.localScale = new Vector3(g, g, g);
            }
            if (_t >= duration) Destroy(gameObject);
        }
    }
}
