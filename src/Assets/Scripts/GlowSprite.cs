using UnityEngine;

namespace Meltavik
{
    // Cheap bloom emulation: one camera-facing quad per glow point, tinted
    // through a glow material, with an optional pulse.
    public class GlowSprite : MonoBehaviour
    {
        public float baseSize = 1f;
        public float pulseAmount = 0.12f;
        public float pulseSpeed = 3.2f;
        public float intensity = 1f;

        /// <summary>
        /// The pulse scales from this value, which only Attach sets; LateUpdate never reads
        /// baseSize.
        /// </summary>
        Vector3 _size;
        float _phase;

        public static GlowSprite Attach(Transform parent, Vector3 localPos, Color color, float size, float intensity)
        {
            // The glow quad must NOT carry the primitive quad's collider —
            // nothing ever queries it, so it is removed right away.
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "Glow";
            GameBootstrap.KillCollider(go);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one * size;
            var mr = go.GetComponent<MeshRenderer>();
            // Without a bootstrap instance the quad renders with no material.
            mr.sharedMaterial = GameBootstrap.I != null ? GameBootstrap.I.GlowMaterial(color, intensity) : null;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            var g = go.AddComponent<GlowSprite>();
            g.baseSize = size; g.intensity = intensity;
            g._size = Vector3.one * size;
            // A random phase over a full 2π cycle keeps neighbouring glows from pulsing in
            // lockstep.
            g._phase = Random.value * 6.283f;
            return g;
        }

        void LateUpdate()
        {
            if (_cam == null) _cam = GameBootstrap.I != null ? GameBootstrap.I.Cam : Camera.main;
            // Copying the camera's rotation aligns the quad with the view plane, so it faces the
            // camera from any angle.
            if (_cam != null) transform.rotation = _cam.transform.rotation;
            if (pulseAmount > 0.0001f)
            {
                // Unscaled time keeps glows pulsing while GamePause has time frozen. With
                // pulseAmount 0.12 the scale swings between 0.88 and 1.12 of _size.
                float k = 1f + Mathf.Sin(Time.unscaledTime * pulseSpeed + _phase) * pulseAmount;
                transform.localScale = _size * k;
            }
        }

        /// <summary>
        /// One cache is shared by all glows and is fetched again only after the cached camera is
        /// destroyed.
        /// </summary>
        static Camera _cam;
    }
}
