/*
 * Builds the whole scene from code when the component wakes. It generates textures, loads or
 * creates materials, sets fog, ambient light and lamps, and installs a procedural starfield
 * skybox. It then picks an arena layout and creates the player rig, the extraction pad and the
 * camera, in an order where each later step reads what an earlier one stored. Next it attaches the
 * run, HUD, audio and menu components to its own object and either starts a run directly or enters
 * the hangar. Afterwards it keeps the camera following the player with a slow drift and a decaying
 * shake, and hands out cached additive glow materials keyed by quantised tint.
 */
using UnityEngine;

namespace Meltavik
{
    /// <summary>Scene entry. Builds materials + lighting + sky + arena + player + extraction + camera at runtime.</summary>
    public class GameBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Singleton set in Awake; other code reaches Shake and GlowMaterial through it.
        /// </summary>
        public static GameBootstrap I;
        /// <summary>
        /// Half-extent of the play area; the pylon ring in BuildFence sits 2.2 units outside it.
        /// </summary>
        public const float ArenaHalf = 34f;
        /// <summary>
        /// Half-extent of the deck floor: Unity's 10-unit plane scaled by 9.4 in BuildGround spans
        /// 94 units, twice this value.
        /// </summary>
        public const float DeckHalf = 47f;
        /// <summary>
        /// Layout chosen in Awake; BuildPlayer and BuildExtraction read its spawn points and fall
        /// back to fixed positions when it is null.
        /// </summary>
        public static ArenaGrid Arena;

        /// <summary>
        /// These lit materials are loaded from Resources, or created by MakeMat when the asset is
        /// absent.
        /// </summary>
        public Material MatPlayer, MatCore, MatChaser, MatBrute, MatWarden, MatProjectile, MatLoot, MatGround, MatExtract, MatPylon;
        /// <summary>
        /// MatGlow and MatSky come only from Resources and may stay null; GlowMaterial and BuildSky
        /// check for that before using them.
        /// </summary>
        public Material MatSpitter, MatBomber, MatFlayer, MatGlow, MatSky;
        /// <summary>
        /// Radial alpha falloff built in Awake before any glow material is cloned, since every
        /// tinted glow material binds it as _MainTex.
        /// </summary>
        public Texture2D GlowTex;

        public PlayerController Player;
        public ExtractionZone Extraction;
        public Camera Cam;

        /// <summary>
        /// Tint channels are rounded to multiples of 1/32 so nearby colours share one cache entry.
        /// </summary>
        private const int GlowTintSteps = 32;
        /// <summary>
        /// Cap on distinct cached glow materials; past it GlowMaterial returns the single shared
        /// fallback.
        /// </summary>
        private const int MaxGlowTints = 256;
        private Material _glowFallback;

        /// <summary>Test/diag: number of cached tinted glow materials. Should stay well under MaxGlowTints.</summary>
        public int GlowTintCount => _glowCache.Count;

        /// <summary>
        /// Order matters here: GlowTex and the materials must exist before any GlowMaterial call,
        /// Arena must be set before player and pad placement, BuildSky must run before BuildCamera
        /// picks its clear flags, and BuildPlayer sets the camera target that LateUpdate needs.
        /// </summary>
        void Awake()
        {
            Trace.Boot();
            I = this;
            // Time.timeScale persists across scene loads, so it is reset to 1 here.
            Time.timeScale = 1f;
            Application.targetFrameRate = 144;

            GlowTex = MakeGlowTex(128);
            LoadMaterials();
            BuildLighting();
            BuildSky();

            // Arena layout is picked at random.
            Arena = ArenaBuilder.Build(Random.Range(0, ArenaBuilder.LayoutNames.Length));
            BuildPlayer();
            BuildExtraction();
            BuildCamera();

            // Kept in a local so either the deploy branch or the hangar path below can drive it.
            var rm = gameObject.AddComponent<RunManager>();
            gameObject.AddComponent<RunTelemetry>();
            gameObject.AddComponent<GameHUD>();
            gameObject.AddComponent<SoundManager>();
            gameObject.AddComponent<FeedbackPanel>();
            gameObject.AddComponent<CrashReporter>();
            gameObject.AddComponent<PauseMenu>();
            gameObject.AddComponent<Onboarding>();
            gameObject.AddComponent<RunSummary>();
            CodexPortraits.I.hideFlags = HideFlags.None;
            Settings.Apply();
            GamePause.ResetForNewScene();

            // QA flags default off.
            bool qa = false, qaOffline = false;
            Settings.QaEphemeral = qa;
            RunTelemetry.SetQaLaunched(qa);
            AnalyticsClient.Install(this, qa, qaOffline);
            Onboarding.ShowIfFirstRun();
            AnalyticsClient.OnBoot();
#pragma warning disable 0162
            Debug.Log("[MELTAVIK] Build=" +
                (Debug.isDebugBuild ? "DEVELOPMENT (QA hooks available)" : "RELEASE (QA hooks compiled out)"));
#pragma warning restore 0162

            // QA harness: jump straight into a run at the player's spawn.
            if (RunManager.AutoDeploy)
            {
                // Cleared first so the flag acts only once and a later scene load goes to the
                // hangar.
                RunManager.AutoDeploy = false;
                // Player state is reset before BeginRun so the run starts from fresh player
                // values.
                if (PlayerController.I != null) PlayerController.I.ResetForRun();
                rm.BeginRun();
                var p = PlayerController.I;
                if (p != null)
                {
                    var arenaDbg = Arena;
                    // Logs the spawn position, whether it is walkable and its grid cell; the null
                    // checks keep this line working when no arena exists.
                    Trace.Log("DEPLOY pos=" + p.transform.position.x.ToString("0.00") + "," +
                        p.transform.position.z.ToString("0.00") + " walkable=" +
                        (arenaDbg != null && arenaDbg.WalkableAt(p.transform.position)) +
                        " cell=" + (arenaDbg != null ? arenaDbg.CellOf(p.transform.position).x + "," + arenaDbg.CellOf(p.transform.position).y : "n/a"));
                }
                // Returning here skips EnterHangar, so the direct run is the only entry path
                // taken.
                return;
            }
            rm.EnterHangar();
        }

        /// <summary>
        /// _t drives the idle drift; _shake is the current shake strength, from 0 to 1.4, decaying
        /// in LateUpdate.
        /// </summary>
        float _t, _shake;
        Transform _camTarget;
        /// <summary>
        /// Starting camera position, written in BuildCamera.
        /// </summary>
        Vector3 _camBase;

        /// <summary>
        /// Runs after all Update calls, so the camera follows the player's final position for the
        /// frame. It uses unscaled time, so the camera keeps easing and shaking while
        /// Time.timeScale is 0.
        /// </summary>
        void LateUpdate()
        {
            if (Cam == null || _camTarget == null) return;
            _t += Time.unscaledDeltaTime;
            // Three sines at unrelated rates give a slow wander of at most 0.3 units sideways and
            // in depth and 0.18 units vertically.
            var drift = new Vector3(Mathf.Sin(_t * 0.61f) * 0.3f, Mathf.Sin(_t * 0.47f) * 0.18f, Mathf.Cos(_t * 0.39f) * 0.3f);
            // Fixed offset 26 up and 19 behind the target, paired with the fixed 50-degree pitch
            // below.
            var want = _camTarget.position + new Vector3(0f, 26f, -19f) + drift;
            // Exponential smoothing: the factor 1 - e^(-8 dt) is frame-rate independent; at 60
            // fps, dt = 0.0167 gives about 0.125, so the camera closes roughly 12.5% of the gap
            // each frame.
            Cam.transform.position = Vector3.Lerp(Cam.transform.position, want, 1f - Mathf.Exp(-8f * Time.unscaledDeltaTime));
            // Rotation is fixed rather than look-at, so drift and shake move the view without
            // tilting it.
            Cam.transform.rotation = Quaternion.Euler(50f, 0f, 0f);
            if (_shake > 0f)
            {
                // Decays 2.6 per second, so a maximal 1.4 shake dies out in about 0.54 s.
                _shake = Mathf.Max(0f, _shake - Time.unscaledDeltaTime * 2.6f);
                // The offset lies inside a sphere of radius 0.26 times the shake, at most about
                // 0.36 units. It is added after the lerp, so it is not smoothed, and the next
                // frame's lerp starts from the shaken position.
                Cam.transform.position += Random.insideUnitSphere * (_shake * 0.26f);
            }
        }

        /// <summary>
        /// Additive and capped at 1.4, so rapid hits stack but never exceed that.
        /// </summary>
        public void Shake(float amount) { _shake = Mathf.Min(1.4f, _shake + amount); }

        /// <summary>
        /// Rounds to the nearest 1/32 and clamps to 0..1; e.g. 0.22 × 0.26 = 0.0572, × 32 = 1.83,
        /// which rounds to 2 and gives 0.0625.
        /// </summary>
        static float QuantiseTint(float v) => Mathf.Clamp(Mathf.Round(v * GlowTintSteps), 0f, GlowTintSteps) / GlowTintSteps;

        /// <summary>Soft additive halo material for a tint. Cached + capped so it never allocates per entity;
        /// beyond the cap a single shared fallback clone keeps the steady-state count bounded.</summary>
        public Material GlowMaterial(Color c, float intensity = 1f)
        {
            // Intensity is baked into the colour before quantising, and alpha is forced to 1. The
            // quantised colour is the cache key, so colour and intensity pairs that round alike
            // share one material. For example, the fence tint (0.22, 0.72, 0.95) at 0.26 becomes
            // (0.0625, 0.1875, 0.25).
            var col = new Color(QuantiseTint(c.r * intensity), QuantiseTint(c.g * intensity), QuantiseTint(c.b * intensity), 1f);
            // The null test also rejects entries whose material Unity has destroyed, and those are
            // then rebuilt below.
            if (_glowCache.TryGetValue(col, out var cached) && cached != null) return cached;
            // Without the glow template it hands back the shared core material instead.
            if (MatGlow == null) return MatCore;
            if (_glowCache.Count >= MaxGlowTints)
            {
                // The fallback is built once and keeps the tint of whichever request first hit the
                // cap; every later over-cap request gets that same material whatever colour it
                // asks for.
                if (_glowFallback == null) { _glowFallback = new Material(MatGlow); _glowFallback.SetTexture("_MainTex", GlowTex); _glowFallback.SetColor("_Color", col); }
                return _glowFallback;
            }
            var m = new Material(MatGlow);
            m.SetTexture("_MainTex", GlowTex);
            m.SetColor("_Color", col);
            // Indexer assignment also replaces a destroyed entry stored under the same key.
            _glowCache[col] = m;
            return m;
        }

        /// <summary>
        /// Keyed by quantised colour; Color equality compares components, so hits depend on exact
        /// values after quantisation.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<Color, Material> _glowCache = new System.Collections.Generic.Dictionary<Color, Material>();

        // ---------------------------------------------------------------- materials
        void LoadMaterials()
        {
            // Each colour and emission pair below is used only when the matching Resources asset
            // is missing.
            MatPlayer = LoadMat("player", new Color(0.20f, 0.88f, 1.00f), 0.85f);
            MatCore = LoadMat("core", new Color(0.80f, 0.98f, 1.00f), 2.2f);
            MatChaser = LoadMat("chaser", new Color(1.00f, 0.30f, 0.42f), 0.85f);
            MatBrute = LoadMat("brute", new Color(1.00f, 0.60f, 0.24f), 0.9f);
            MatWarden = LoadMat("warden", new Color(0.69f, 0.55f, 1.00f), 1.3f);
            MatProjectile = LoadMat("projectile", new Color(0.50f, 0.98f, 1.00f), 2.6f);
            MatLoot = LoadMat("loot", new Color(1.00f, 0.81f, 0.36f), 1.6f);
            MatGround = LoadMat("ground", new Color(0.043f, 0.063f, 0.094f), 0f);
            MatExtract = LoadMat("extract", new Color(0.31f, 0.84f, 0.88f), 1.1f);
            MatPylon = LoadMat("pylon", new Color(0.16f, 0.36f, 0.52f), 0.55f);
            // These three have no Resources lookup and are always created from code.
            MatSpitter = MakeMat(new Color(0.42f, 1.00f, 0.45f), 0.95f, 0.25f, 0.45f);
            MatBomber = MakeMat(new Color(1.00f, 0.42f, 0.18f), 1.05f, 0.25f, 0.45f);
            MatFlayer = MakeMat(new Color(0.72f, 0.42f, 1.00f), 1.00f, 0.25f, 0.45f);
            MatGlow = Resources.Load<Material>("Meltavik/mat_glow");
            MatSky = Resources.Load<Material>("Meltavik/mat_sky");
            if (MatGlow == null) Debug.LogWarning("[Meltavik] mat_glow missing — halos disabled.");
        }

        /// <summary>
        /// Loads Meltavik/mat_&lt;key&gt; from Resources; on a miss it logs a warning and builds a
        /// material from the given colour and emission instead.
        /// </summary>
        Material LoadMat(string key, Color c, float emission)
        {
            var m = Resources.Load<Material>("Meltavik/mat_" + key);
            if (m != null) return m;
            Debug.LogWarning("[Meltavik] Missing material 'mat_" + key + "', generating fallback.");
            return MakeMat(c, emission);
        }

        public static Material MakeMat(Color c, float emission, float metallic = 0.25f, float smooth = 0.45f)
        {
            // Falls back through simpler built-in shaders; each property below is guarded with
            // HasProperty because the fallbacks lack Standard's inputs.
            var shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Diffuse");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            var m = new Material(shader);
            if (m.HasProperty("_Color")) m.color = c;
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
            if (emission > 0f && m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                // Emission is the base colour scaled, so factors above 1 give HDR glow; an
                // emission of 0 leaves the keyword off.
                m.SetColor("_EmissionColor", c * emission);
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            return m;
        }

        // ---------------------------------------------------------------- world
        void BuildLighting()
        {
            // Exponential-squared fog at density 0.0075 leaves the near arena mostly clear and
            // fades distant geometry into the dark blue fog colour.
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = 0.0075f;
            RenderSettings.fogColor = new Color(0.022f, 0.036f, 0.06f);
            // Trilight ambient uses separate sky, horizon and ground colours.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(0.22f, 0.28f, 0.40f);
            RenderSettings.ambientEquatorColor = new Color(0.12f, 0.15f, 0.21f);
            RenderSettings.ambientGroundColor = new Color(0.04f, 0.05f, 0.078f);

            var sun = new GameObject("Key Light");
            var l = sun.AddComponent<Light>();
            l.type = LightType.Directional;
            l.color = new Color(0.62f, 0.76f, 1.00f);
            l.intensity = 1.05f;
            l.shadows = LightShadows.Soft;
            l.shadowStrength = 0.55f;
            // Key light pitched 52 degrees down; it is the only light created in this file that
            // casts shadows.
            sun.transform.rotation = Quaternion.Euler(52f, -34f, 0f);

            var rim = new GameObject("Rim Light");
            var l2 = rim.AddComponent<Light>();
            l2.type = LightType.Directional;
            l2.color = new Color(0.55f, 0.35f, 0.85f);
            l2.intensity = 0.40f;
            l2.shadows = LightShadows.None;
            // Rim light faces back from yaw 148 in violet, with no shadows.
            rim.transform.rotation = Quaternion.Euler(28f, 148f, 0f);

            for (int i = 0; i < 6; i++)
            {
                // Six lamps evenly spaced on a 21.08-unit circle, offset by 0.4 rad, so lamp 0
                // sits at about (19.4, 7.5, 8.2). Even indices are blue and odd ones violet.
                float a = i / 6f * Mathf.PI * 2f + 0.4f;
                float rdist = 21.08f;
                var go = new GameObject("Deck Lamp " + i);
                go.transform.position = new Vector3(Mathf.Cos(a) * rdist, 7.5f, Mathf.Sin(a) * rdist);
                var pl = go.AddComponent<Light>();
                pl.type = LightType.Point;
                pl.color = i % 2 == 0 ? new Color(0.30f, 0.72f, 1.00f) : new Color(0.62f, 0.42f, 1.00f);
                pl.intensity = 3.4f;
                pl.range = 26f;
                pl.shadows = LightShadows.None;
            }
        }

        void BuildSky()
        {
            // Without the sky template the skybox is left unchanged, and BuildCamera clears to
            // solid colour only if RenderSettings.skybox is null.
            if (MatSky == null) { Debug.LogWarning("[Meltavik] mat_sky missing — using solid backdrop."); return; }
            try
            {
                var m = new Material(MatSky);
                // A fresh 128-pixel cubemap with 850 stars per face is generated on every boot.
                m.SetTexture("_Tex", MakeStarfield(128, 850));
                m.SetColor("_Tint", new Color(1f, 1f, 1.05f));
                m.SetFloat("_Exposure", 1.15f);
                RenderSettings.skybox = m;
            }
            catch (System.Exception e) { Debug.LogWarning("[Meltavik] Skybox failed: " + e.Message); }
        }

        void BuildGround()
        {
            var gnd = GameObject.CreatePrimitive(PrimitiveType.Plane);
            gnd.name = "Hangar Deck";
            gnd.transform.position = Vector3.zero;
            gnd.transform.localScale = new Vector3(9.4f, 1f, 9.4f);
            KillCollider(gnd);

            Texture2D albedo, emis;
            // Albedo and emission are painted on the same 1024-pixel grid, so glowing veins line
            // up with their albedo seams.
            BuildDeckTextures(out albedo, out emis, 1024);
            // Cloned so the shared MatGround asset is not modified.
            var gmat = new Material(MatGround);
            gmat.mainTexture = albedo;
            gmat.mainTextureScale = Vector2.one;
            gmat.SetTexture("_EmissionMap", emis);
            gmat.EnableKeyword("_EMISSION");
            // The emission map is multiplied by this colour, whose blue channel exceeds 1.
            gmat.SetColor("_EmissionColor", new Color(0.45f, 0.95f, 1.10f));
            gmat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            if (gmat.HasProperty("_Glossiness")) gmat.SetFloat("_Glossiness", 0.62f);
            if (gmat.HasProperty("_Metallic")) gmat.SetFloat("_Metallic", 0.35f);
            var mr = gnd.GetComponent<MeshRenderer>();
            mr.sharedMaterial = gmat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        void BuildFence()
        {
            // Ring just outside the arena edge: radius 36.2 with 28 pylons, each about 12.9
            // degrees apart.
            float r = ArenaHalf + 2.2f;
            int n = 28;
            for (int i = 0; i < n; i++)
            {
                float a = i / (float)n * Mathf.PI * 2f;
                var go = new GameObject("Pylon");
                go.transform.position = new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
                body.name = "Pylon Body"; body.transform.SetParent(go.transform, false);
                body.transform.localPosition = new Vector3(0f, 2.3f, 0f);
                body.transform.localScale = new Vector3(0.50f, 4.6f, 0.50f);
                body.GetComponent<MeshRenderer>().sharedMaterial = MatPylon;
                KillCollider(body);
                var cap = GameObject.CreatePrimitive(PrimitiveType.Cube);
                cap.name = "Pylon Cap"; cap.transform.SetParent(go.transform, false);
                cap.transform.localPosition = new Vector3(0f, 4.62f, 0f);
                cap.transform.localScale = new Vector3(0.68f, 0.08f, 0.68f);
                cap.GetComponent<MeshRenderer>().sharedMaterial = MatExtract;
                KillCollider(cap);
                GlowSprite.Attach(go.transform, new Vector3(0f, 4.72f, 0f), new Color(0.35f, 0.9f, 1f), 2.6f, 0.55f);

                // Energy field between this and the next pylon.
                float a2 = (i + 1) / (float)n * Mathf.PI * 2f;
                var pa = new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                var pb = new Vector3(Mathf.Cos(a2) * r, 0f, Mathf.Sin(a2) * r);
                var mid = (pa + pb) * 0.5f;
                // Chord length is 2r sin(π/n), about 8.1 units here.
                float segLen = Vector3.Distance(pa, pb);
                var beam = GameObject.CreatePrimitive(PrimitiveType.Cube);
                beam.name = "Fence Beamer";
                beam.transform.position = new Vector3(mid.x, 2.3f, mid.z);
                // LookRotation aligns local z with the chord, so the z scale equals the segment
                // length and each beam spans pylon to pylon.
                beam.transform.rotation = Quaternion.LookRotation(pb - pa, Vector3.up);
                beam.transform.localScale = new Vector3(0.07f, 3.6f, segLen);
                var br = beam.GetComponent<MeshRenderer>();
                // Quantised and cached, so all 28 beams share one glow material.
                br.sharedMaterial = GlowMaterial(new Color(0.22f, 0.72f, 0.95f), 0.26f);
                br.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                KillCollider(beam);
            }
        }

        void BuildPlayer()
        {
            var p = new GameObject("Salvager");
            // Spawn height is forced to 0.95 whatever the arena's y value is.
            Vector3 spawn = Arena != null ? Arena.PlayerSpawn : new Vector3(0f, 0f, -6f);
            p.transform.position = new Vector3(spawn.x, 0.95f, spawn.z);

            var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.name = "Body"; body.transform.SetParent(p.transform, false);
            body.transform.localPosition = new Vector3(0f, 0f, 0f);
            body.transform.localScale = new Vector3(0.72f, 0.62f, 0.72f);
            body.GetComponent<MeshRenderer>().sharedMaterial = MatPlayer;
            KillCollider(body);

            var core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            core.name = "Core"; core.transform.SetParent(p.transform, false);
            core.transform.localPosition = new Vector3(0f, 0.52f, 0.16f);
            core.transform.localScale = new Vector3(0.30f, 0.30f, 0.30f);
            core.GetComponent<MeshRenderer>().sharedMaterial = MatCore;
            KillCollider(core);

            // side takes -1 then 1, mirroring the shoulders and thrusters on x.
            for (int side = -1; side <= 1; side += 2)
            {
                var sh = GameObject.CreatePrimitive(PrimitiveType.Cube);
                sh.name = "Shoulder"; sh.transform.SetParent(p.transform, false);
                sh.transform.localPosition = new Vector3(0.44f * side, 0.24f, 0f);
                sh.transform.localScale = new Vector3(0.24f, 0.30f, 0.44f);
                sh.GetComponent<MeshRenderer>().sharedMaterial = MatPlayer;
                KillCollider(sh);
                var th = GameObject.CreatePrimitive(PrimitiveType.Cube);
                th.name = "Thruster"; th.transform.SetParent(p.transform, false);
                th.transform.localPosition = new Vector3(0.20f * side, -0.40f, -0.30f);
                th.transform.localScale = new Vector3(0.16f, 0.16f, 0.20f);
                th.GetComponent<MeshRenderer>().sharedMaterial = MatCore;
                KillCollider(th);
            }

            var halo = GlowSprite.Attach(p.transform, new Vector3(0f, 0.06f, 0f), new Color(0.35f, 0.88f, 1f), 2.1f, 0.4f);
            halo.pulseAmount = 0.07f;
            var lightGo = new GameObject("Glow Light");
            lightGo.transform.SetParent(p.transform, false);
            var l = lightGo.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(0.35f, 0.85f, 1f);
            l.intensity = 3.4f;
            l.range = 13f;
            l.shadows = LightShadows.None;

            // Controller added after all child visuals exist.
            Player = p.AddComponent<PlayerController>();
            // Camera follow target; LateUpdate does nothing until this is set.
            _camTarget = p.transform;
        }

        void BuildExtraction()
        {
            var pad = new GameObject("Extraction Pad");
            Vector3 padPos = Arena != null ? Arena.PadSpawn : new Vector3(0f, 0f, 24f);
            // Pad lifted 0.05 to sit just above the deck.
            pad.transform.position = new Vector3(padPos.x, 0.05f, padPos.z);

            var plate = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            plate.name = "Plate"; plate.transform.SetParent(pad.transform, false);
            // Unity's cylinder is 1 unit wide and 2 tall, so this plate is 6.4 across (radius 3.2,
            // the same as Extraction.radius) and 0.08 thick.
            plate.transform.localScale = new Vector3(6.4f, 0.04f, 6.4f);
            plate.GetComponent<MeshRenderer>().sharedMaterial = MatExtract;
            KillCollider(plate);
            var lip = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            lip.name = "Lip"; lip.transform.SetParent(pad.transform, false);
            lip.transform.localPosition = new Vector3(0f, 0.06f, 0f);
            lip.transform.localScale = new Vector3(6.9f, 0.02f, 6.9f);
            lip.GetComponent<MeshRenderer>().sharedMaterial = MatCore;
            KillCollider(lip);

            var col = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            col.name = "Beam Column"; col.transform.SetParent(pad.transform, false);
            col.transform.localPosition = new Vector3(0f, 3.4f, 0f);
            // Height 2 × 3.4 = 6.8, centred at 3.4, so the column runs from the pad up to 6.8.
            col.transform.localScale = new Vector3(4.6f, 3.4f, 4.6f);
            var cr = col.GetComponent<MeshRenderer>();
            cr.sharedMaterial = GlowMaterial(new Color(0.30f, 0.82f, 0.98f), 0.22f);
            cr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            KillCollider(col);

            for (int i = 0; i < 2; i++)
            {
                var ring = new GameObject("Pad Halo " + i);
                ring.transform.SetParent(pad.transform, false);
                // Ring 0 sits 2.2 up at scale 2.7; ring 1 sits 3.7 up at scale 1.9.
                ring.transform.localPosition = new Vector3(0f, 2.2f + i * 1.5f, 0f);
                ring.transform.localScale = new Vector3(2.7f - i * 0.8f, 1f, 2.7f - i * 0.8f);
                ring.AddComponent<MeshFilter>().sharedMesh = VfMesh.Ring(28, 0.86f, 1f);
                var rr = ring.AddComponent<MeshRenderer>();
                rr.sharedMaterial = MatCore;
                rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            var glow = GlowSprite.Attach(pad.transform, new Vector3(0f, 0.6f, 0f), new Color(0.30f, 0.85f, 1f), 9f, 0.32f);
            glow.pulseAmount = 0.1f; glow.pulseSpeed = 1.6f;

            // Zone added after its visuals; its radius matches the plate's 3.2 and channelTime is
            // set to 3.5.
            Extraction = pad.AddComponent<ExtractionZone>();
            Extraction.radius = 3.2f;
            Extraction.channelTime = 3.5f;
        }

        void BuildCamera()
        {
            var go = new GameObject("Main Camera");
            // The MainCamera tag is what Camera.main looks up.
            go.tag = "MainCamera";
            Cam = go.AddComponent<Camera>();
            Cam.fieldOfView = 52f;
            Cam.nearClipPlane = 0.5f;
            Cam.farClipPlane = 420f;
            Cam.backgroundColor = new Color(0.012f, 0.02f, 0.034f);
            // Clears to skybox only when BuildSky installed one.
            Cam.clearFlags = RenderSettings.skybox != null ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
            go.AddComponent<AudioListener>();
            // Starting pose only; from the first frame LateUpdate eases toward the player plus (0,
            // 26, -19).
            _camBase = new Vector3(0f, 26f, -25f);
            go.transform.position = _camBase;
            go.transform.rotation = Quaternion.Euler(50f, 0f, 0f);
        }

        // ---------------------------------------------------------------- helpers
        public static void KillCollider(GameObject go)
        {
            // Primitives come with colliders; Destroy is deferred to the end of the frame, so the
            // collider still exists for the rest of this frame.
            var c = go.GetComponent<Collider>();
            if (c != null) Destroy(c);
        }

        /// <summary>
        /// Clamps to 0..1 and converts linear to gamma for the 8-bit textures; alpha passes through
        /// unchanged.
        /// </summary>
        static Color Encode(Color linear) => new Color(Mathf.LinearToGammaSpace(Mathf.Clamp01(linear.r)),
            Mathf.LinearToGammaSpace(Mathf.Clamp01(linear.g)), Mathf.LinearToGammaSpace(Mathf.Clamp01(linear.b)), linear.a);

        /// <summary>
        /// Row-major write at y*S + x; out-of-range coordinates are dropped, which lets the draw
        /// helpers overrun the edges.
        /// </summary>
        static void SetPx(Color32[] px, int S, int x, int y, Color c)
        {
            if (x < 0 || x >= S || y < 0 || y >= S) return;
            px[y * S + x] = Encode(c);
        }
        /// <summary>
        /// Same bounds rule as SetPx, but stores the linear colour without encoding.
        /// </summary>
        static void SetLin(Color[] buf, int S, int x, int y, Color c)
        {
            if (x < 0 || x >= S || y < 0 || y >= S) return;
            buf[y * S + x] = c;
        }
        static void DrawRect(Color32[] px, int S, int x0, int y0, int w, int h, Color c)
        {
            for (int y = y0; y < y0 + h; y++)
                for (int x = x0; x < x0 + w; x++)
                    SetPx(px, S, x, y, c);
        }
        /// <summary>
        /// Fills the annulus whose squared distance from the centre lies between (radius -
        /// thickness)² and radius²; a thickness at or above the radius gives a filled disc.
        /// </summary>
        static void DrawRing(Color32[] px, int S, int cx, int cy, int radius, int thickness, Color c)
        {
            if (radius <= 0) return;
            int r2 = radius * radius, ir = Mathf.Max(0, radius - thickness), ir2 = ir * ir;
            for (int y = cy - radius; y <= cy + radius; y++)
                for (int x = cx - radius; x <= cx + radius; x++)
                {
                    int dx = x - cx, dy = y - cy, d2 = dx * dx + dy * dy;
                    if (d2 <= r2 && d2 >= ir2) SetPx(px, S, x, y, c);
                }
        }

        /// <summary>
        /// Alpha falls as (1 - d)², where d is the distance of each pixel centre from the middle
        /// over the half-size. It reaches 0 at the edge and in the corners; colour is always white,
        /// so tint comes from the material.
        /// </summary>
        static Texture2D MakeGlowTex(int size)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            var px = new Color32[size * size];
            float c = size * 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f - c) / c, dy = (y + 0.5f - c) / c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - d);
                    a *= a;
                    px[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            t.SetPixels32(px);
            t.Apply(false, false);
            return t;
        }

        /// <summary>
        /// Each face gets a Perlin-blended base from dark blue to violet, offset by face index so
        /// faces differ, then random stars drawn from Unity's shared random state.
        /// </summary>
        static Cubemap MakeStarfield(int size, int stars)
        {
            var cm = new Cubemap(size, TextureFormat.RGBA32, false);
            for (int f = 0; f < 6; f++)
            {
                var px = new Color[size * size];
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        float nx = x / (float)size, ny = y / (float)size;
                        float n = Mathf.PerlinNoise(nx * 2.1f + f * 7.3f, ny * 2.1f + f * 3.1f);
                        var baseC = Color.Lerp(new Color(0.010f, 0.014f, 0.032f), new Color(0.062f, 0.032f, 0.110f), n * n);
                        px[y * size + x] = baseC;
                    }
                for (int s = 0; s < stars; s++)
                {
                    int sx = Random.Range(0, size), sy = Random.Range(0, size);
                    float mag = Random.Range(0.25f, 1f);
                    // The first draw makes 18% of stars warm; a second draw splits the rest
                    // evenly, so about 41% are blue and 41% white.
                    Color c = Random.value < 0.18f ? new Color(1f, 0.86f, 0.72f)
                        : Random.value < 0.5f ? new Color(0.72f, 0.86f, 1f) : Color.white;
                    // dst is the centre's colour before the star; it is also the blend base for
                    // the four neighbours below.
                    var dst = px[sy * size + sx];
                    // mag, between 0.25 and 1, is the blend weight toward the star colour.
                    SetLin(px, size, sx, sy, Color.Lerp(dst, c, mag));
                    // Stars with mag above 0.82 get a 28% cross of neighbours; SetLin drops any
                    // neighbour that falls off the face.
                    if (mag > 0.82f)
                    {
                        SetLin(px, size, sx + 1, sy, Color.Lerp(dst, c, 0.28f));
                        SetLin(px, size, sx - 1, sy, Color.Lerp(dst, c, 0.28f));
                        SetLin(px, size, sx, sy + 1, Color.Lerp(dst, c, 0.28f));
                        SetLin(px, size, sx, sy - 1, Color.Lerp(dst, c, 0.28f));
                    }
                }
                // The round trip through Color32 quantises each texel to 8-bit gamma values before
                // it is handed to the float SetPixels.
                var px32 = new Color32[size * size];
                for (int i = 0; i < px.Length; i++) px32[i] = Encode(px[i]);
                var pc = new Color[px32.Length];
                for (int i = 0; i < px32.Length; i++) pc[i] = px32[i];
                cm.SetPixels(pc, (CubemapFace)f);
            }
            cm.Apply(false, false);
            return cm;
        }

        /// <summary>
        /// Paints an S×S albedo and a matching emission map: a noisy base, an 8×8 panel grid,
        /// alternating thick and thin vein lines, two target rings at the centre and a striped
        /// caution border.
        /// </summary>
        static void BuildDeckTextures(out Texture2D albedo, out Texture2D emis, int S)
        {
            albedo = new Texture2D(S, S, TextureFormat.RGBA32, true);
            albedo.wrapMode = TextureWrapMode.Clamp;
            emis = new Texture2D(S, S, TextureFormat.RGBA32, true);
            emis.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[S * S];
            var ex = new Color32[S * S];

            Color base0 = new Color(0.105f, 0.130f, 0.178f);
            Color panelEdge = new Color(0.042f, 0.055f, 0.080f);
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // Two Perlin octaves weighted 0.55 and 0.45 scale the base colour by roughly
                    // 0.8 to 1.2.
                    float n = Mathf.PerlinNoise(x * 0.09f, y * 0.09f) * 0.55f + Mathf.PerlinNoise(x * 0.34f, y * 0.34f) * 0.45f;
                    SetPx(px, S, x, y, base0 * (0.8f + n * 0.4f));
                    SetPx(ex, S, x, y, Color.black);
                }
            int cells = 8;
            // With S = 1024, each panel cell is 128 pixels.
            int cell = S / cells;
            for (int ty = 0; ty < cells; ty++)
                for (int tx = 0; tx < cells; tx++)
                {
                    int px0 = tx * cell, py0 = ty * cell;
                    Color rim = new Color(0.150f, 0.180f, 0.235f);
                    // Outer rim square inset 14 (100 pixels), a second one inset 17, then a fill
                    // inset 18 (92 pixels), which leaves a 4-pixel rim frame.
                    DrawRect(px, S, px0 + 14, py0 + 14, cell - 28, cell - 28, rim);
                    DrawRect(px, S, px0 + 14 + 3, py0 + 14 + 3, cell - 28 - 6, cell - 28 - 6, rim);
                    // A spatial hash picks the fill: h below 20 is lighter, 20 to 33 darker,
                    // otherwise base. Cell (0,0) hashes to 0 (lighter) and cell (1,0) to 73856093
                    // mod 100 = 93 (base). Products stay in int range because tx and ty are below
                    // 8.
                    int h = (int)((uint)((tx * 73856093) ^ (ty * 19349663)) % 100u);
                    Color fill = h < 20 ? new Color(0.128f, 0.158f, 0.212f)
                        : h < 34 ? new Color(0.082f, 0.100f, 0.140f) : base0;
                    DrawRect(px, S, px0 + 14 + 4, py0 + 14 + 4, cell - 28 - 8, cell - 28 - 8, fill);
                }

            Color vein = new Color(0.34f, 0.95f, 1.0f);
            Color veinGlow = new Color(0.18f, 0.52f, 0.62f);
            Color ridgeDark = panelEdge;
            for (int y = 0; y <= cells; y++)
            {
                // Clamped to S - 4, so the last line (y = 8, offset 1024) lands inside the texture
                // at 1020.
                int yy = Mathf.Clamp(y * cell, 0, S - 4);
                // Even rows draw a 3-pixel vein at full emission; odd rows draw a 2-pixel dark
                // ridge whose first row carries a vein at 45% emission.
                if (y % 2 == 0)
                {
                    for (int t = 0; t < 3; t++)
                    {
                        DrawRect(px, S, 0, yy + t, S, 1, veinGlow);
                        DrawRect(ex, S, 0, yy + t, S, 1, vein);
                    }
                }
                else
                {
                    DrawRect(px, S, 0, yy, S, 2, ridgeDark);
                    for (int t = 0; t < 1; t++)
                    {
                        DrawRect(px, S, 0, yy + t, S, 1, veinGlow);
                        DrawRect(ex, S, 0, yy + t, S, 1, vein * 0.45f);
                    }
                }
            }
            for (int x = 0; x <= cells; x++)
            {
                int xx = Mathf.Clamp(x * cell, 0, S - 4);
                // Columns use the opposite parity, odd thick and even thin, so thick lines cross
                // thin ones.
                if (x % 2 == 1)
                {
                    for (int t = 0; t < 3; t++)
                    {
                        DrawRect(px, S, xx + t, 0, 1, S, veinGlow);
                        DrawRect(ex, S, xx + t, 0, 1, S, vein);
                    }
                }
                else
                {
                    DrawRect(px, S, xx, 0, 2, S, ridgeDark);
                    for (int t = 0; t < 1; t++)
                    {
                        DrawRect(px, S, xx + t, 0, 1, S, veinGlow);
                        DrawRect(ex, S, xx + t, 0, 1, S, vein * 0.45f);
                    }
                }
            }

            Color targ = new Color(0.32f, 0.95f, 1.0f);
            // Outer target ring radius is (int)(1024 × 0.305) = 312; the albedo band is 7 wide and
            // the emissive band 5, so the glow covers the outer part of the band.
            DrawRing(px, S, S / 2, S / 2, (int)(S * 0.305f), 7, new Color(0.130f, 0.400f, 0.500f));
            DrawRing(ex, S, S / 2, S / 2, (int)(S * 0.305f), 5, targ);
            // Inner ring radius is (int)(1024 × 0.115) = 117.
            DrawRing(px, S, S / 2, S / 2, (int)(S * 0.115f), 6, new Color(0.140f, 0.440f, 0.550f));
            DrawRing(ex, S, S / 2, S / 2, (int)(S * 0.115f), 5, targ);

            // Border width is (int)(1024 × 0.052) = 53 pixels.
            int stripe = (int)(S * 0.052f);
            Color caution = new Color(0.30f, 0.24f, 0.075f);
            for (int t = 0; t < S; t++)
                for (int w = 0; w < stripe; w++)
                {
                    // The parity of (t + w) / 16 makes 16-pixel diagonal bands; only alternate
                    // bands are painted, on all four edges.
                    bool hot = ((t + w) / 16) % 2 == 0;
                    if (!hot) continue;
                    SetPx(px, S, t, w, caution);
                    SetPx(px, S, t, S - 1 - w, caution);
                    SetPx(px, S, w, t, caution);
                    SetPx(px, S, S - 1 - w, t, caution);
                }
            albedo.SetPixels32(px);
            // Apply(true, true) builds mipmaps and marks the texture non-readable, releasing its
            // CPU-side copy.
            albedo.Apply(true, true);
            emis.SetPixels32(ex);
            emis.Apply(true, true);
        }

        void OnApplicationQuit()
        {
        }
    }
}
