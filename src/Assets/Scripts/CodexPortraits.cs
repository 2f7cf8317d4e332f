/*
 * Renders one portrait texture for each enemy kind in Kinds and holds them for the codex to fetch
 * through Tex. A singleton, created when first asked for and kept across scene loads, builds a
 * hidden camera with two lights and a stage disc on its first pass. Capture then builds one enemy,
 * frames the camera on its body bounds, renders once, copies the pixels into a Texture2D and
 * destroys the enemy. Start attempts every kind and Update retries any kind that has no entry yet.
 * Once every kind has an entry, null ones included, the component disables itself and hides the
 * rig.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Meltavik
{
    /// Turns each enemy's own shape into a picture the codex can print beside its entry, instead
    /// of a single placeholder for every one of them.
    ///
    /// A disabled camera is placed on a small stage 800 units below the world; each kind is built
    /// there once, rendered into a texture and destroyed again.
    public class CodexPortraits : MonoBehaviour
    {
        public static readonly Enemy.Kind[] Kinds =
        {
            Enemy.Kind.Chaser, Enemy.Kind.Brute, Enemy.Kind.Spitter,
            Enemy.Kind.Bomber, Enemy.Kind.Flayer, Enemy.Kind.Warden
        };

        /// <summary>
        /// Width and height in pixels of both the render texture and the stored portrait.
        /// </summary>
        public const int Size = 256;

        static readonly Vector3 Stage = new Vector3(0f, -800f, 0f);
        /// <summary>
        /// When true, Capture adds two coloured spheres above and below the framing centre and
        /// writes each portrait as a PNG under persistentDataPath.
        /// </summary>
        public static bool DebugMarkers = false;

        static CodexPortraits _i;
        /// <summary>
        /// The first read creates the object and component, which then starts rendering from its
        /// own Start. Unity's null check is also true for a destroyed object, and OnDestroy clears
        /// _i, so a later read builds a fresh instance.
        /// </summary>
        public static CodexPortraits I
        {
            get
            {
                if (_i != null) return _i;
                var go = new GameObject("CodexPortraits");
                Object.DontDestroyOnLoad(go);
                _i = go.AddComponent<CodexPortraits>();
                return _i;
            }
        }

        /// True once every kind has been attempted; a kind whose portrait failed holds null, and
        /// the caller falls back to the placeholder for it.
        public static bool Ready
        {
            get
            {
                var i = I;
                // The count includes null entries from failed kinds, so Ready means every kind was
                // attempted, not that every texture exists. Reading Ready creates the singleton if
                // it is missing.
                return i != null && i._tex.Count >= Kinds.Length;
            }
        }

        /// <summary>
        /// A key being present marks the kind as attempted, and its value is null when the build
        /// failed.
        /// </summary>
        readonly Dictionary<Enemy.Kind, Texture2D> _tex = new Dictionary<Enemy.Kind, Texture2D>();
        Camera _cam;
        GameObject _rig;
        GameObject _disc;

        public Texture Tex(Enemy.Kind kind) => _tex.TryGetValue(kind, out var t) ? t : null;

        void Start() => RenderEverything();

        /// Keeps trying any kind that has not been captured yet, then disables itself.
        void Update()
        {
            // A kind is missing after a pass only if Capture threw after the enemy was built,
            // since both failure branches store null. That kind is tried again next frame.
            if (_tex.Count < Kinds.Length) RenderEverything();
        }

        void RenderEverything()
        {
            if (_cam == null) Build();
            for (int i = 0; i < Kinds.Length; i++)
                if (!_tex.ContainsKey(Kinds[i])) Capture(Kinds[i]);
            // The rig holds two directional lights that would light the whole scene while active,
            // so it is switched off once every kind is done.
            if (_tex.Count >= Kinds.Length) { enabled = false; _rig.SetActive(false); }
        }

        void Build()
        {
            _rig = new GameObject("CodexRig");
            _rig.transform.SetParent(transform, false);

            _cam = _rig.AddComponent<Camera>();
            // With the camera disabled it never renders on its own, only through the explicit
            // Render call in Capture.
            _cam.enabled = false;
            _cam.orthographic = true;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.040f, 0.055f, 0.075f, 1f);
            _cam.nearClipPlane = 0.3f;
            _cam.farClipPlane = 60f;
            _cam.allowHDR = false;
            _cam.allowMSAA = true;

            // A key light and a rim light of its own, so the silhouette reads on the dark background.
            var keyGo = new GameObject("Codex Key");
            keyGo.transform.SetParent(_rig.transform, false);
            var key = keyGo.AddComponent<Light>();
            key.type = LightType.Directional;
            key.intensity = 1.30f;
            key.color = new Color(0.88f, 0.94f, 1f);
            keyGo.transform.rotation = Quaternion.Euler(34f, -38f, 0f);

            var rimGo = new GameObject("Codex Rim");
            rimGo.transform.SetParent(_rig.transform, false);
            var rim = rimGo.AddComponent<Light>();
            rim.type = LightType.Directional;
            rim.intensity = 0.85f;
            rim.color = new Color(0.35f, 0.72f, 1f);
            rimGo.transform.rotation = Quaternion.Euler(8f, 148f, 0f);

            _disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            GameBootstrap.KillCollider(_disc);
            _disc.name = "Codex Stage";
            _disc.transform.SetParent(transform, false);
            _disc.transform.position = Stage + Vector3.up * -0.03f;
            _disc.transform.localScale = new Vector3(2.4f, 0.01f, 2.4f);
            var dr = _disc.GetComponent<MeshRenderer>();
            dr.sharedMaterial = GameBootstrap.MakeMat(new Color(0.09f, 0.13f, 0.17f), 0.05f, 0.10f, 0.30f);
            dr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        void Capture(Enemy.Kind kind)
        {
            // A throw while building the enemy must not abort the whole pass; a null portrait
            // turns into the codex's placeholder.
            Enemy e = null;
            try { e = Enemy.Create(kind, Stage, 1f, null, false); }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[MELTAVIK] codex portrait failed for " + kind + ": " + ex.Message);
                _tex[kind] = null;
                return;
            }
            // Disabling the Enemy component stops its own update logic from running while it
            // stands on the stage.
            if (e != null) e.enabled = false;
            var go = e != null ? e.gameObject : null;
            if (go == null) { _tex[kind] = null; return; }

            // Keep the height Create() gave the body and apply it over the stage height.
            float lift = go.transform.position.y;
            go.transform.position = new Vector3(Stage.x, Stage.y + lift, Stage.z);

            var body = go.transform.Find("Body");
            var rend = body != null ? body.GetComponent<Renderer>() : null;
            var b = rend != null ? rend.bounds
                                 : new Bounds(Stage + Vector3.up, Vector3.one);

            // The framing radius takes the vertical half-height or 95% of the wider horizontal
            // half-width, whichever is larger, and is at least 0.4. For extents (0.5, 1.0, 0.5), r
            // is 1.0, the orthographic half-height becomes 1.24, and the disc scale is max(1.4,
            // 2.8) = 2.8.
            float r = Mathf.Max(b.extents.y, Mathf.Max(b.extents.x, b.extents.z) * 0.95f);
            r = Mathf.Max(r, 0.4f);
            _cam.orthographicSize = r * 1.24f;

            if (_disc != null)
            {
                float d = Mathf.Max(1.4f, r * 2.8f);
                _disc.transform.localScale = new Vector3(d, 0.01f, d);
                // The disc is 0.01 units tall, so centring it 0.02 below the body's lowest point
                // puts its top just under the feet.
                _disc.transform.position = new Vector3(Stage.x, b.min.y - 0.02f, Stage.z);
            }

            var centre = b.center + Vector3.down * (r * 0.04f);
            var rot = Quaternion.LookRotation(new Vector3(-0.44f, -0.22f, 1f).normalized, Vector3.up);
            _cam.transform.rotation = rot;
            // The camera is backed 24 units away along its view direction, which stays between the
            // 0.3 near and 60 far clip planes. It looks slightly down and in from one side.
            _cam.transform.position = centre - rot * Vector3.forward * 24f;

            // Freeze the halo and square it to the camera.
            var halo = go.GetComponentInChildren<GlowSprite>(true);
            if (halo != null)
            {
                halo.enabled = false;
                halo.transform.rotation = rot;
            }

            GameObject markerA = null, markerB = null;
            if (DebugMarkers)
            {
                markerA = Marker(centre + Vector3.up * (r * 0.72f));
                markerB = Marker(centre - Vector3.up * (r * 0.72f));
                SetColor(markerA, new Color(0f, 1f, 1f));
                SetColor(markerB, new Color(1f, 0f, 1f));
            }

            var rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
            rt.filterMode = FilterMode.Bilinear;
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.antiAliasing = 4;
            rt.Create();

            _cam.targetTexture = rt;
            _cam.Render();
            _cam.targetTexture = null;

            // ReadPixels reads from RenderTexture.active, so rt is made active for the copy and
            // the previous target is restored afterwards.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            tex.Apply();
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            RenderTexture.active = prev;
            rt.Release();
            Object.Destroy(rt);

            _tex[kind] = tex;

            if (DebugMarkers)
            {
                string path = Path.Combine(Application.persistentDataPath, "codex-" + kind + ".png");
                File.WriteAllBytes(path, tex.EncodeToPNG());
                Trace.Log("PORTRAIT dump " + path);
            }

            // DestroyImmediate removes the enemy and markers now. Plain Destroy waits until the
            // end of the frame, so the next kind captured in this same loop would render with them
            // still on the stage.
            if (markerA != null) Object.DestroyImmediate(markerA);
            if (markerB != null) Object.DestroyImmediate(markerB);
            Object.DestroyImmediate(go);
        }

        GameObject Marker(Vector3 pos)
        {
            var m = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            GameBootstrap.KillCollider(m);
            m.name = "CodexMarker";
            m.transform.SetParent(_rig.transform, false);
            m.transform.position = pos;
            m.transform.localScale = Vector3.one * 0.22f;
            return m;
        }

        static void SetColor(GameObject marker, Color c)
        {
            if (marker == null) return;
            var mr = marker.GetComponent<MeshRenderer>();
            if (mr != null) mr.sharedMaterial = GameBootstrap.MakeMat(c, 2.2f, 0f, 0.10f);
        }

        void OnDestroy()
        {
            foreach (var kv in _tex)
                if (kv.Value != null) Object.Destroy(kv.Value);
            _tex.Clear();
            _i = null;
        }
    }
}
