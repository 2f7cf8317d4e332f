/*
 * Draws flat IMGUI widgets and defines a short-lived ground effect that damages nearby enemies,
 * along with the shared enums, build constants and upgrade data the game uses. Every VfUi widget
 * tints one cached 1x1 white texture through GUI.color, takes its palette from GameHUD, and reads
 * Event.current for input, so widgets must be called from OnGUI. Wake.Spawn builds a ring mesh and
 * a glow under a new root object. Update then drives Tick, which pulses damage on a fixed
 * interval, scales the visuals over the effect's life and destroys the object when it expires.
 */
using UnityEngine;

namespace Meltavik
{
    /// <summary>
    /// Flat Meltavik UI primitives, drawn directly with IMGUI. No bevels,
    /// no dither, no streaks: rectangles, thin borders, restrained cyan.
    /// </summary>
    public static class VfUi
    {
        /// <summary>
        /// Lazily created texture shared by every Fill call; widgets vary only the tint.
        /// </summary>
        static Texture2D _white;
        /// <summary>
        /// Palette forwards to GameHUD, so the HUD and these widgets always read the same colors.
        /// </summary>
        public static Color Panel { get { return GameHUD.PanelCol; } }
        public static Color Cyan { get { return GameHUD.Cyan; } }
        public static Color Violet { get { return GameHUD.Violet; } }
        public static Color Amber { get { return GameHUD.Amber; } }
        public static Color Red { get { return GameHUD.Red; } }
        public static Color Text { get { return GameHUD.Text; } }
        public static Color Dim { get { return GameHUD.Dim; } }
        public static Color Track { get { return GameHUD.Track; } }

        public static Texture2D White
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed texture as null, so a
                // destroyed texture is rebuilt on next use.
                if (_white == null)
                {
                    _white = new Texture2D(1, 1);
                    _white.SetPixel(0, 0, Color.white);
                    _white.Apply();
                }
                return _white;
            }
        }

        /// <summary>
        /// The tint is reset to opaque white, not to the previous GUI.color, so any tint the caller
        /// set before this call is lost.
        /// </summary>
        public static void Fill(Rect r, Color c)
        {
            GUI.color = c;
            GUI.DrawTexture(r, White);
            GUI.color = Color.white;
        }

        /// <summary>
        /// All four strips lie inside r, so the border never grows the rectangle; t is the strip
        /// thickness in pixels.
        /// </summary>
        public static void Bordered(Rect r, Color border, float t = 1f)
        {
            Fill(new Rect(r.x, r.y, r.width, t), border);
            Fill(new Rect(r.x, r.y + r.height - t, r.width, t), border);
            Fill(new Rect(r.x, r.y, t, r.height), border);
            Fill(new Rect(r.x + r.width - t, r.y, t, r.height), border);
        }

        /// <summary>
        /// The track is drawn first and the fill over it, with t clamped to 0..1. For example, a
        /// 200 px bar at t = 0.25 fills 50 px, and t = 1.3 fills the full 200 px.
        /// </summary>
        public static void Bar(Rect r, float t, Color fill)
        {
            Fill(r, Track);
            Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(t), r.height), fill);
        }

        public static GUIStyle Make(int size, FontStyle style, Color col)
        {
            // Each call builds a new style copied from the skin's label. Zero padding and margin
            // keep the text exactly inside the given rect.
            var s = new GUIStyle(GUI.skin.label);
            s.fontSize = size;
            s.fontStyle = style;
            s.normal.textColor = col;
            s.richText = false;
            s.padding = new RectOffset(0, 0, 0, 0);
            s.margin = new RectOffset(0, 0, 0, 0);
            return s;
        }

        public static GUIStyle Clone(GUIStyle src, TextAnchor anchor)
        {
            // Copying leaves the source style's alignment untouched.
            var s = new GUIStyle(src);
            s.alignment = anchor;
            return s;
        }

        /// <summary>Full screen dim scrim.</summary>
        public static void Scrim(float alpha)
        {
            Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0.01f, 0.015f, 0.025f, alpha));
        }

        /// <summary>A panel: solid dark fill with a thin accent border and a thin top accent line.</summary>
        public static void Frame(Rect r, Color accent)
        {
            // Draw order is body, then a 2 px top accent, then the translucent border on top of
            // both.
            Fill(r, new Color(Panel.r, Panel.g, Panel.b, 0.97f));
            Fill(new Rect(r.x, r.y, r.width, 2f), new Color(accent.r, accent.g, accent.b, 0.75f));
            Bordered(r, new Color(accent.r, accent.g, accent.b, 0.34f), 1f);
        }

        public static bool Hovering(Rect r)
        {
            var e = Event.current;
            // Event.current is null outside GUI event processing, which reads as not hovering.
            return e != null && r.Contains(e.mousePosition);
        }

        public static bool Clicked(Rect r)
        {
            var e = Event.current;
            // Only a left-button press counts, so clicks fire on mouse down, not on release.
            return e != null && e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition);
        }

        /// <summary>Flat button: restrained fill, thin cyan border, cyan text with a slow glow.
        /// Returns true on click.</summary>
        public static bool Button(Rect r, string label, bool primary = false)
        {
            bool hov = Hovering(r);
            var fill = primary ? new Color(0.05f, 0.16f, 0.19f, 0.95f) : new Color(0.03f, 0.06f, 0.08f, 0.8f);
            Fill(r, hov ? new Color(0.09f, 0.20f, 0.23f, 0.96f) : fill);
            var border = primary ? Cyan : new Color(Cyan.r, Cyan.g, Cyan.b, 0.38f);
            Bordered(r, hov ? Cyan : border, hov ? 2.5f : 1f);
            var st = Clone(Make(primary ? 17 : 15, FontStyle.Bold, Text), TextAnchor.MiddleCenter);
            // When not hovered, the label alpha oscillates between 0.46 and 0.78. It uses unscaled
            // time, so it keeps pulsing while Time.timeScale is 0.
            float pulse = hov ? 1f : 0.62f + Mathf.Sin(Time.unscaledTime * 3.4f) * 0.16f;
            st.normal.textColor = new Color(primary ? 0.86f : Text.r, primary ? 0.97f : Text.g, primary ? 1f : Text.b, pulse);
            GUI.Label(r, label, st);
            if (Clicked(r))
            {
                // Consuming the event stops later widgets at the same point from also seeing this
                // click.
                if (Event.current != null) Event.current.Use();
                SoundManager.PlayClick();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Holds the id of the slider being dragged, or -1 for none. It is static, so only one
        /// slider across all callers can hold the drag.
        /// </summary>
        static int _dragSlider = -1;

        /// <summary>Flat value slider (drag or click). id must be stable per slider. Returns 0..1.</summary>
        public static float Slider(Rect r, float value, int id)
        {
            var e = Event.current;
            float v = Mathf.Clamp01(value);
            if (e != null)
            {
                if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
                {
                    // A press inside the rect captures the drag. Later branches do not test
                    // Contains, so dragging continues after the pointer leaves the rect.
                    _dragSlider = id;
                }
                if (_dragSlider == id)
                {
                    // A MouseUp releases the drag wherever the pointer is.
                    if (e.type == EventType.MouseUp) _dragSlider = -1;
                    else if (e.type == EventType.MouseDrag || e.type == EventType.MouseDown)
                    {
                        // Mathf.Max guards a zero-width rect. For example, with r.x = 100 and
                        // width 200, a pointer at x = 150 gives 0.25, and anything right of 300
                        // clamps to 1.
                        v = Mathf.Clamp01((e.mousePosition.x - r.x) / Mathf.Max(1f, r.width));
                        e.Use();
                    }
                }
            }
            bool hov = Hovering(r);
            float thickH = r.height;
            Bar(new Rect(r.x, r.y + thickH * 0.5f - 4f, r.width, 8f), v, hov ? Cyan : new Color(Cyan.r, Cyan.g, Cyan.b, 0.85f));
            // The 4 px handle is centred on the value but clamped to stay inside the rect: v = 0
            // puts it at r.x and v = 1 at r.x + width - 4.
            Fill(new Rect(r.x + Mathf.Clamp(v * r.width - 2f, 0, r.width - 4f), r.y + thickH * 0.5f - 10f, 4f, 20f), hov ? Color.white : new Color(0.86f, 0.97f, 1f, 0.9f));
            return v;
        }

        /// <summary>Flat on/off toggle; returns new value.</summary>
        public static bool Toggle(Rect r, bool value, string label)
        {
            bool hov = Hovering(r);
            Fill(r, hov ? new Color(0.09f, 0.20f, 0.23f, 0.9f) : new Color(0.03f, 0.06f, 0.08f, 0.8f));
            Bordered(r, hov ? Cyan : new Color(Cyan.r, Cyan.g, Cyan.b, 0.34f), 1f);
            var st = Clone(Make(14, FontStyle.Bold, Text), TextAnchor.MiddleLeft);
            st.padding = new RectOffset(12, 0, 0, 0);
            GUI.Label(r, label, st);
            // The switch is 44x20 and sits 18 px in from the right edge. Its 16 px thumb moves to
            // the right end when on.
            var knob = new Rect(r.x + r.width - 62f, r.y + r.height * 0.5f - 10f, 44f, 20f);
            Fill(knob, value ? new Color(Cyan.r, Cyan.g, Cyan.b, 0.30f) : new Color(1f, 1f, 1f, 0.06f));
            Bordered(knob, value ? Cyan : new Color(1f, 1f, 1f, 0.18f), 1f);
            Fill(new Rect(value ? knob.x + knob.width - 18f : knob.x + 2f, knob.y + 2f, 16f, 16f), value ? Cyan : new Color(0.72f, 0.78f, 0.86f, 0.7f));
            // The whole row is clickable, not just the switch. The flipped value is returned, so
            // the caller must store it for the toggle to change.
            if (Clicked(r))
            {
                if (Event.current != null) Event.current.Use();
                SoundManager.PlayClick();
                return !value;
            }
            return value;
        }

        /// <summary>Thin horizontal divider.</summary>
        public static void Divider(Rect r)
        {
            Fill(new Rect(r.x, r.y, r.width, 1f), new Color(1f, 1f, 1f, 0.09f));
        }

        /// <summary>Micro caption style.</summary>
        public static GUIStyle MicroStyle(Color c)
        {
            return Make(10, FontStyle.Bold, c);
        }
    }
    public class Wake : MonoBehaviour
    {
        public static Wake Spawn(Vector3 pos, Vector3 dir)
        {
            var go = new GameObject("Wake");
            // The root is pinned just above ground height, whatever pos.y is.
            go.transform.position = new Vector3(pos.x, 0.05f, pos.z);
            var ring = new GameObject("Ring");
            ring.transform.SetParent(go.transform, false);
            ring.AddComponent<MeshFilter>().sharedMesh = VfMesh.Ring(28, 0.5f, 1f);
            var mr = ring.AddComponent<MeshRenderer>();
            mr.sharedMaterial = GameBootstrap.I.GlowMaterial(new Color(0.45f, 0.95f, 1f), 1.2f);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            var glow = GlowSprite.Attach(go.transform, Vector3.zero, new Color(0.45f, 0.95f, 1f), 1.6f, 0.55f);
            // Pulsing is disabled so that Tick alone controls the glow's size.
            glow.pulseAmount = 0f;

            var w = go.AddComponent<Wake>();
            w._ring = ring.transform;
            w._glow = glow;
            // Zero means the first Tick with positive dt deals damage at once.
            w._tick = 0f;
            // This initial scale is replaced by the first Tick's scaling.
            ring.transform.localScale = new Vector3(0.7f, 1f, 1.4f);
            return w;
        }

        void Update()
        {
            Tick(Time.deltaTime);
        }

        /// <summary>Advances the wake by dt.</summary>
        public void Tick(float dt)
        {
            // Nothing happens with zero or negative dt, or once the life has run out.
            if (dt <= 0f || _t >= life) return;
            _t += dt;
            _tick -= dt;

            // At most one pulse happens per Tick, and the counter resets to a full interval, so a
            // 0.5 s frame still yields a single pulse.
            if (_tick <= 0f)
            {
                _tick = TickInterval;
                DamagePulse();
            }

            // u runs from 0 to 1 over the life. The ring widens while k shrinks the glow to
            // nothing.
            float u = Mathf.Clamp01(_t / life);
            float k = 1f - u; // 1 fresh, 0 expired

            if (_ring != null)
            {
                // For example, radius 1.7 at u = 0.5 gives rr = 1.7 × 0.975 = 1.6575, so the ring
                // scale is (1.326, 1, 2.486).
                float rr = radius * Mathf.Lerp(0.8f, 1.15f, u);
                _ring.localScale = new Vector3(rr * 0.8f, 1f, rr * 1.5f);
            }
            if (_glow != null)
            {
                float s = radius * 2.2f * k;
                _glow.transform.localScale = new Vector3(s, s, s);
            }

            if (_t >= life)
            {
                // Destruction comes after the scaling, so the final frame's visuals are still
                // applied.
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Each enemy alive within radius on the horizontal plane takes dps × TickInterval. With
        /// the defaults that is 36 × 0.2 = 7.2 per pulse.
        /// </summary>
        void DamagePulse()
        {
            var rm = RunManager.I;
            if (rm == null) return;
            float r2 = radius * radius;
            var list = rm.Enemies;
            // Walking backward keeps the indices valid if an enemy leaves the list during the
            // loop.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var e = list[i];
                if (e == null || e.hp <= 0f) continue;
                Vector3 d = e.transform.position - transform.position;
                // Height is ignored, so the check is a flat circle, compared squared to avoid a
                // square root.
                d.y = 0f;
                if (d.sqrMagnitude <= r2)
                {
                    e.TakeDamage(dps * TickInterval, false, "other");
                }
            }
        }

        /// <summary>
        /// Public fields can be changed after Spawn returns. Tick reads them every frame, and
        /// DamagePulse reads them on every pulse.
        /// </summary>
        public float radius = 1.7f;
        public float dps = 36f;
        public float life = 2f;

        const float TickInterval = 0.2f;
        /// <summary>
        /// _t is the elapsed life. _tick is the countdown to the next damage pulse.
        /// </summary>
        float _t;
        float _tick;
        Transform _ring;
        GlowSprite _glow;
    }
    public enum Branch
    {
        Bulwark,
        Armament,
        Drive,
    }
    /// <summary>
    /// A single place to read the game version from, so the menu, the HUD
    /// version label, and the click-HUD credit can never drift apart. Bump
    /// this (not the literals scattered through the screens) when cutting a build.
    /// </summary>
    public static class BuildInfo
    {
        public const string Version = "0.15.3";
        public const string BuildStamp = "27 Oct 2026 19:22";
    }
    public enum Rarity
    {
        Common,
        Rare,
        Relic,
    }
    public enum RunState
    {
        Hangar,
        Running,
        LevelUp,
        Extracted,
        Dead
    }
    public enum UpgradeId
    {
        Damage,
        FireRate,
        ExtraProjectile,
        MoveSpeed,
        PickupRadius,
        MaxHealth,
        Pierce,
        ProjSpeed,
        DashCooldown,
        Magnetism,
        ChainLightning,
        ExplosiveRounds,
        CritMatrix,
        VampiricPlating,
        OrbitalSentry,
        Overclock,
    }
    public struct UpgradeOption
    {
        public UpgradeId Id;
        public string Title;
        public string Desc;
        public string Glyph;
        public Rarity Rarity;
    }
}
