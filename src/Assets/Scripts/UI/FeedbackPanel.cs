/*
 * Collects a free-text report from the player, stamps it with run context, live stats and a
 * sanitised tail of the Unity log, and POSTs it as JSON after obtaining a signed token. One
 * MonoBehaviour instance registers itself in a static field, so the static entry points
 * (OpenPanel, ClosePanel, SubmitCrash and the snapshot accessors) can reach it and return defaults
 * when it is absent. Update toggles the panel and runs a send watchdog. OnGUI draws the
 * immediate-mode UI and calls trySend, which starts sendRoutine; that coroutine reuses or fetches
 * a token, builds the body with BuildReportJson and hands the outcome to handleResponse, which
 * moves the SendState machine. While open, the panel holds a GamePause, frees the cursor and
 * disables the player controller, and every close path undoes all three.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace Meltavik
{
    // In-game feedback reporter. Press F8 anywhere and it shows ONE panel: a
    // category, a free-text box, an optional contact and SEND.
    //
    // Appended on send without asking:
    //   build   — version + the build stamp
    //   context — deck, position, run time, level, kills, augments, digest
    //   stats   — FPS and the live balance numbers (damage, fire rate, range …)
    //   log     — the last 60 Unity log lines incl. exception stack traces
    // Home paths, e-mail addresses and IPv4 addresses in the log are scrubbed.
    //
    // Delivery path:
    //   1. GET /api/feedback-token        ({ t, nonce, sig })
    //   2. POST /api/feedback             (JSON body + that token)
    // Any response other than 2xx is shown as a message; the typed text is
    // kept on failure so a retry costs nothing.
    [DefaultExecutionOrder(-500)]
    public class FeedbackPanel : MonoBehaviour
    {
        private const string TokenUrl = "https://relay.example/api/feedback-token";
        private const string ReportUrl = "https://relay.example/api/feedback";
        /// <summary>
        /// Applied as UnityWebRequest.timeout to both the token GET and the report POST.
        /// describeError also quotes it when an error text mentions a timeout.
        /// </summary>
        private const int RequestTimeoutSeconds = 10;
        /// <summary>
        /// The message is cut to this length by clampText on every GUI pass, so pasted text longer
        /// than 1000 characters loses its tail. The counter turns amber from 900 characters and red
        /// at 1000.
        /// </summary>
        private const int MaxChars = 1000;
        /// <summary>
        /// Limit for the contact field, enforced by clampText in the same way as the message limit.
        /// </summary>
        private const int MaxContact = 120;
        // A token younger than TokenMinAge is waited out before the POST; one
        // older than TokenMaxAge is fetched anew.
        private const float TokenMinAge = 2.1f;
        /// <summary>
        /// Seconds of unscaled time measured from _tokenAt. A token is also dropped after any
        /// successful send, so in practice this limit only matters for a prefetched token that sits
        /// unused.
        /// </summary>
        private const float TokenMaxAge = 18000f;

        /// <summary>
        /// Set by Awake, so the most recently awakened panel wins. OnDestroy clears it only if it
        /// still points at the destroyed instance, so a newer panel is not unregistered by an older
        /// one.
        /// </summary>
        private static FeedbackPanel _instance;

        /// <summary>
        /// _category indexes this array. The lowercase entry goes into the report's category field,
        /// and categoryName shows it upper-cased in the UI.
        /// </summary>
        private static readonly string[] Categories =
        {
            "bug", "balance", "feel", "perf", "launcher", "other"
        };

        /// <summary>
        /// Shown in the status row at start-up and after every setIdle, for example when the panel
        /// is reopened after a successful send.
        /// </summary>
        private const string IdleHint =
            "AUTO-STAMPED WITH THIS BUILD, YOUR RUN, AND THE LAST 60 LOG LINES — NO PERSONAL DATA.";
        private const string PrivacyLine1 = "RUN STATS ARE SHARED BY DEFAULT: BUILD, LAYOUT, TIMING, AUGMENTS, KILLS, DAMAGE.";
        private const string PrivacyLine2 = "NO PERSONAL DATA, NO ACCOUNT, NO IP — TURN IT OFF IN SETTINGS › SHARE RUN DATA.";

        /// <summary>
        /// Palette used by drawPanel through fill and bordered. The backdrop and panel colours have
        /// alpha below 1, so the frozen game stays faintly visible behind the panel.
        /// </summary>
        private static readonly Color PanelCol = new Color(0.035f, 0.048f, 0.072f, 0.97f);
        private static readonly Color Backdrop = new Color(0.004f, 0.007f, 0.013f, 0.74f);
        private static readonly Color Cyan = new Color(0.31f, 0.84f, 0.88f, 1f);
        private static readonly Color Violet = new Color(0.69f, 0.55f, 1f, 1f);
        private static readonly Color Amber = new Color(1.00f, 0.81f, 0.36f, 1f);
        private static readonly Color Red = new Color(1.00f, 0.36f, 0.42f, 1f);
        private static readonly Color Text = new Color(0.84f, 0.88f, 0.93f, 1f);
        private static readonly Color Dim = new Color(0.50f, 0.56f, 0.66f, 1f);

        // ---------------- log ring ----------------

        private const int LogRingMax = 60;
        /// <summary>
        /// SanitiseLogLine cuts longer lines to 239 characters plus an ellipsis, so a stored log
        /// line is never longer than 240 characters.
        /// </summary>
        private const int LogLineMaxChars = 240;
        /// <summary>
        /// Character budget for the whole log array in BuildLogJson. Lines are added newest first
        /// until the next line no longer fits.
        /// </summary>
        private const int LogPayloadMaxChars = 6000;
        /// <summary>
        /// Upper bound on stack frames copied into the ring per error, exception or assert. The
        /// message line itself is counted separately.
        /// </summary>
        private const int MaxStackLines = 8;

        // The ring is capped by a cheap ring buffer (Queue<string>(60)).

        private static readonly Regex HomePathMac = new Regex(@"/Users/[^/\s]+/", RegexOptions.Compiled);
        /// <summary>
        /// Matches any drive letter, but the replacement always writes the drive as C:, so the
        /// drive letter is not kept in the redacted line.
        /// </summary>
        private static readonly Regex HomePathWin = new Regex(@"[A-Za-z]:\\Users\\[^\\\s]+\\", RegexOptions.Compiled);
        private static readonly Regex HomePathNix = new Regex(@"/home/[^/\s]+/", RegexOptions.Compiled);
        private static readonly Regex EmailRe = new Regex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);
        private static readonly Regex Ipv4Re = new Regex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b", RegexOptions.Compiled);

        // ---------------- state ----------------

        private bool _open;
        /// <summary>
        /// Idle goes to Sending in trySend. Sending goes to Sent in handleResponse or to Failed
        /// through fail. Sent returns to Idle on reopening, on typing new text, or on NEW REPORT.
        /// Failed stays until a retry succeeds.
        /// </summary>
        private SendState _state = SendState.Idle;
        /// <summary>
        /// Index into Categories. It only changes through cycleCategory, which keeps it inside the
        /// array bounds.
        /// </summary>
        private int _category;
        private string _message = "";
        private string _contact = "";
        private string _status = IdleHint;
        private Color _statusColor = Dim;
        /// <summary>
        /// Set on open and on NEW REPORT, and cleared by drawPanel once focus has been given to the
        /// message box on a non-Layout event.
        /// </summary>
        private bool _focusPending;
        /// <summary>
        /// Never reset, so only the first OnGUI exception in this component's lifetime reaches the
        /// Unity log.
        /// </summary>
        private bool _drawErrorLogged;
        /// <summary>
        /// Report id taken from the response's "id" field. It is empty when the reply carries none,
        /// and setIdle clears it.
        /// </summary>
        private string _sentId = "";
        /// <summary>
        /// Trimmed text captured when the send starts. handleResponse clears the boxes only if they
        /// still hold this text, so anything typed during the send survives a success.
        /// </summary>
        private string _lastSentMessage = "";

        // ring buffer of recent log lines (oldest first)
        private readonly Queue<string> _logRing = new Queue<string>(LogRingMax);

        // stats snapshot JSON, rebuilt each open — never on the hot path
        private string _statsJson = "{}";
        /// <summary>
        /// Built in open(), not at send time, so a report carries the log and stats as they were
        /// when the panel was opened.
        /// </summary>
        private string _logJson = "[]";

        // FPS sampler — a 0.5 s rolling count, no per-frame allocation
        private int _fps;
        /// <summary>
        /// Unscaled seconds and frame count accumulated since the last FPS sample. trackFps resets
        /// both each time it publishes a value.
        /// </summary>
        private float _fpsTime;
        private int _fpsFrames;

        // cursor / player state held while open
        private bool _prevCursorVisible;
        /// <summary>
        /// Ensures GamePause.Hold and GamePause.Release are paired once per open. Every release
        /// path checks it and clears it first.
        /// </summary>
        private bool _holdsPause;
        /// <summary>
        /// Cursor visibility and lock mode captured by open() before they are overridden.
        /// restoreCursorAndPlayer writes them back.
        /// </summary>
        private CursorLockMode _prevLockState;
        /// <summary>
        /// Only set when the controller was enabled at open. A controller that was already disabled
        /// is therefore left disabled on close.
        /// </summary>
        private PlayerController _disabledPlayer;
        private bool _disabledPlayerWasEnabled;

        // GET /api/feedback-token → { t, nonce, sig }, re-serialised as the
        // report's token object.
        private string _tokenJson;
        /// <summary>
        /// True while fetchTokenRoutine runs. A second fetch exits at once, and the send routines
        /// poll this flag to wait for a fetch already in progress.
        /// </summary>
        private bool _tokenFetching;
        /// <summary>
        /// Unscaled time at which _tokenJson was stored. It is reset to -9999 whenever the token is
        /// cleared after a successful send.
        /// </summary>
        private float _tokenAt = -9999f;

        // watchdog for a request that never answers
        private float _sendStartedAt;
        /// <summary>
        /// Checked by Update against _sendStartedAt in unscaled time. It covers the whole
        /// sendRoutine, including token fetch, the minimum-age wait and the POST.
        /// </summary>
        private const float SendWatchdogSeconds = 30f;

        // the request currently awaiting a response — owned here so it can be
        // aborted and disposed when the panel is destroyed mid-flight
        private UnityWebRequest _activeRequest;

        // UI resources built lazily on the first OnGUI (needs GUI.skin)
        private Texture2D _white;
        private Texture2D _fieldBg;
        private Texture2D _fieldBgFocus;
        /// <summary>
        /// Guards ensureStyles so styles and textures are built once, on the first OnGUI after the
        /// panel opens.
        /// </summary>
        private bool _stylesReady;

        private GUIStyle _title, _tiny, _tinyDim, _small, _smallC, _mid, _statusStyle;
        private GUIStyle _field, _contactField;

        /// <summary>
        /// False when no panel instance exists, so callers need no null check.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._open;

        // Re-serialises the token response into the report's token object.
        private static string buildTokenJson(string tokenResponse) {
            // Returns null when the response is empty, lacks an integer "t", or has an empty or
            // missing nonce or sig. The caller then keeps its previous token state.
            if (string.IsNullOrEmpty(tokenResponse)) return null;
            var nonce = tryGetJsonString(tokenResponse, "nonce");
            var sig = tryGetJsonString(tokenResponse, "sig");
            long issued;
            if (!tryGetJsonLong(tokenResponse, "t", out issued)) return null;
            if (string.IsNullOrEmpty(nonce) || string.IsNullOrEmpty(sig)) return null;

            // keep key order (t → nonce → sig) so sig verifies server-side
            var sb = new StringBuilder(160);
            // For example, a reply of { "sig":"b", "t": 123, "nonce":"a" } is rewritten as
            // {"t":123,"nonce":"a","sig":"b"}, whatever the spacing and key order of the input.
            sb.Append("{\"t\":").Append(issued.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"nonce\":"); jsonString(sb, nonce);
            sb.Append(",\"sig\":"); jsonString(sb, sig);
            sb.Append('}');
            return sb.ToString();
        }

        public static void OpenPanel() {
            // Does nothing when no instance exists or the panel is already open, so it is safe to
            // call repeatedly.
            if (_instance == null || _instance._open) return;
            _instance.open();
        }

        // Centered, at most 700 x 600 with a 16 px margin on each side.
        public static Rect PanelRect(float screenW, float screenH) {
            // For example, 1280x720 gives a 700x600 panel at (290, 60), and 640x480 gives 608x448
            // at (16, 16).
            float w = Mathf.Min(700f, screenW - 32f);
            float h = Mathf.Min(600f, screenH - 32f);
            return new Rect((screenW - w) * 0.5f, (screenH - h) * 0.5f, w, h);
        }

        /// <summary>
        /// Drives which pair of bottom buttons drawPanel shows and whether trySend accepts a new
        /// send.
        /// </summary>
        private enum SendState { Idle, Sending, Sent, Failed }

        // ---------------- lifecycle ----------------

        private void Awake() {
            _instance = this;
            _status = IdleHint;
            _statusColor = Dim;
            // Log capture starts here and runs whether or not the panel is open, so the ring
            // already holds recent lines when a report is made.
            Application.logMessageReceived += onUnityLog;
        }

        /// <summary>
        /// Mirrors close() without logging, so a panel destroyed while open does not leave the game
        /// paused, the cursor freed or the player disabled.
        /// </summary>
        private void OnDestroy() {
            if (_open) {
                _open = false;
                if (_holdsPause) { _holdsPause = false; GamePause.Release(); }
                restoreCursorAndPlayer();
            }
            if (_instance == this) _instance = null;
            Application.logMessageReceived -= onUnityLog;
            // Reads and clears the field before aborting, so no routine later finds a disposed
            // request registered here.
            var inFlight = _activeRequest;
            _activeRequest = null;
            disposeRequest(inFlight);
            // Textures created at runtime are not freed with the component, so the three 1x1
            // textures are destroyed explicitly.
            destroyTexture(ref _white);
            destroyTexture(ref _fieldBg);
            destroyTexture(ref _fieldBgFocus);
        }

        private void OnDisable() {
            // Deactivation while closed needs nothing undone, because only an open panel holds the
            // pause, cursor and player.
            if (!_open) return;
            // Deactivation while open skips Update(), so release the pause hold
            // and restore the cursor/player here.
            _open = false;
            if (_holdsPause) { _holdsPause = false; GamePause.Release(); }
            restoreCursorAndPlayer();
        }

        // ---------------- open / close ----------------

        private void Update() {
            // Runs every frame, open or closed, so FpsSnapshot and the stats snapshot always hold
            // a current value.
            trackFps();

            // F8 opens and closes the panel.
            if (Input.GetKeyDown(KeyCode.F8)) {
                // F8 is checked before the open test, so it works both to open and to close the
                // panel.
                if (_open) close(); else open();
            }

            // a send that never answers must not leave the panel stuck on
            // SENDING forever
            if (_state == SendState.Sending
                && Time.unscaledTime - _sendStartedAt > SendWatchdogSeconds) {
                // fail switches the state to Failed and shows this message, so the RETRY button
                // appears instead of the disabled SENDING button.
                fail("THE RELAY DID NOT ANSWER IN TIME. YOUR TEXT IS STILL HERE — RETRY WHEN THE CONNECTION IS BACK.");
            }

            // Everything below applies only while the panel is open. The watchdog above also runs
            // while the panel is hidden during a send.
            if (!_open) return;

            // Esc closes the panel.
            if (UiState.EscapePressed()) { close(); return; }

            // Swallow game input while the panel is open.
            resetLegacyInput();
        }

        /// <summary>
        /// Input.ResetInputAxes zeroes axes and button states for the rest of the frame, so
        /// gameplay scripts reading legacy Input see nothing. It runs after the F8 and Esc checks
        /// so those keys still register.
        /// </summary>
        static void resetLegacyInput() {
            try { Input.ResetInputAxes(); } catch (Exception) { }
        }

        private void open() {
            if (_open) return;
            _open = true;

            // The previous cursor state is saved before it is overridden, so close() can restore
            // exactly what gameplay had set.
            _prevCursorVisible = Cursor.visible;
            _prevLockState = Cursor.lockState;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;

            _disabledPlayer = null;
            _disabledPlayerWasEnabled = false;
            // The controller is disabled as well as the game being paused, so it stops reacting to
            // input while the panel is up.
            var pc = PlayerController.I;
            if (pc != null && pc.enabled) {
                _disabledPlayer = pc;
                _disabledPlayerWasEnabled = true;
                pc.enabled = false;
            }

            // Freeze play but let the UI keep responding. Idempotent.
            if (!_holdsPause) { GamePause.Hold(); _holdsPause = true; }

            // Reopening after a success starts fresh: the thank-you status and the id are replaced
            // by the idle hint, while the typed text is kept.
            if (_state == SendState.Sent) setIdle();

            // refresh the stats snapshot — ONE read of the balance numbers per
            // open, never per frame. Focus lands on the message box on the next
            // repaint.
            _focusPending = true;
            // Both snapshots are taken here, once per open. The report sends these strings even if
            // the send happens minutes later.
            _statsJson = BuildStatsJson();
            _logJson = BuildLogJson();

            // prefetch the report token in the background
            if (_tokenJson == null && !_tokenFetching) StartCoroutine(fetchTokenRoutine());

            Trace.Log("FEEDBACK open build=0.15.3 state=" + runStateName() + " deck=" + deckName());
        }

        private void close() {
            if (!_open) return;
            _open = false;

            // Same release order as OnDestroy and OnDisable: the pause first, then the cursor and
            // player.
            if (_holdsPause) { _holdsPause = false; GamePause.Release(); }
            restoreCursorAndPlayer();
            Trace.Log("FEEDBACK close timeScale=" + Time.timeScale);
        }

        private void restoreCursorAndPlayer() {
            // Wrapped in try/catch so a failure restoring the cursor cannot prevent the player
            // controller from being re-enabled below.
            try { Cursor.visible = _prevCursorVisible; Cursor.lockState = _prevLockState; }
            catch (Exception) { }
            // Only re-enables a controller this panel disabled, and then forgets it so a second
            // restore does nothing.
            if (_disabledPlayer != null && _disabledPlayerWasEnabled) _disabledPlayer.enabled = true;
            _disabledPlayer = null;
            _disabledPlayerWasEnabled = false;
        }

        /// <summary>
        /// Resets only the status fields. The message, contact and category are left as they were.
        /// </summary>
        private void setIdle() {
            _state = SendState.Idle;
            _status = IdleHint;
            _statusColor = Dim;
            _sentId = "";
        }

        // ---------------- lifecycle control ----------------

        // Only calls close() when the panel is open; close() already releases
        // the hold and restores the cursor/player.
        public static void ClosePanel() {
            if (_instance == null || !_instance._open) return;
            _instance.close();
        }

        // ---------------- drawing ----------------

        // Wrap the whole body in try/catch so a GUI exception can never propagate
        // out of OnGUI(). Log the first failure loudly; do not spam.
        private void OnGUI() {
            // OnGUI runs several times per frame, once per event type. All of them return early
            // while the panel is closed.
            if (!_open) return;

            // A lower GUI.depth draws on top of OnGUI output from other scripts, so the panel
            // covers other immediate-mode UI.
            GUI.depth = -1000;
            try {
                ensureStyles();
                drawPanel();
            }
            catch (Exception ex) {
                if (!_drawErrorLogged) {
                    _drawErrorLogged = true;
                    Debug.LogWarning("[MELTAVIK] Feedback panel draw failed: " + ex);
                }
            }
            finally {
                // The colours are reset even after an exception, so a throw mid-draw does not
                // leave a tint on OnGUI code that runs later.
                GUI.color = Color.white;
                GUI.backgroundColor = Color.white;
                GUI.contentColor = Color.white;
            }
        }

        /// <summary>
        /// GUI.skin is only accessible inside OnGUI, which is why these styles are built here on
        /// first draw rather than in Awake.
        /// </summary>
        private void ensureStyles() {
            if (_stylesReady) return;
            _title = make(26, FontStyle.Bold, Text);
            _tiny = make(10, FontStyle.Bold, Dim);
            _tinyDim = make(10, FontStyle.Normal, Dim);
            _small = make(12, FontStyle.Normal, Text);
            _mid = make(18, FontStyle.Bold, Text);
            _smallC = clone(_small, TextAnchor.MiddleCenter);
            _tinyDim.alignment = TextAnchor.UpperLeft;
            _statusStyle = clone(_small, TextAnchor.UpperLeft);
            _statusStyle.wordWrap = true;

            if (_white == null) _white = makeTex(Color.white);
            if (_fieldBg == null) _fieldBg = makeTex(new Color(0.016f, 0.024f, 0.038f, 1f));
            if (_fieldBgFocus == null) _fieldBgFocus = makeTex(new Color(0.024f, 0.040f, 0.058f, 1f));

            // Copies the skin's text area and then replaces its backgrounds with the flat
            // textures, so the box has no skin border art.
            _field = new GUIStyle(GUI.skin.textArea);
            _field.fontSize = 13;
            _field.wordWrap = true;
            _field.border = new RectOffset(0, 0, 0, 0);
            _field.padding = new RectOffset(10, 10, 8, 8);
            _field.normal.background = _fieldBg; _field.normal.textColor = Text;
            _field.hover.background = _fieldBgFocus; _field.hover.textColor = Text;
            _field.focused.background = _fieldBgFocus; _field.focused.textColor = Color.white;
            _field.active.background = _fieldBgFocus; _field.active.textColor = Color.white;

            _contactField = new GUIStyle(GUI.skin.textField);
            _contactField.fontSize = 13;
            _contactField.border = new RectOffset(0, 0, 0, 0);
            _contactField.padding = new RectOffset(10, 10, 5, 4);
            _contactField.normal.background = _fieldBg; _contactField.normal.textColor = Text;
            _contactField.hover.background = _fieldBgFocus; _contactField.hover.textColor = Text;
            _contactField.focused.background = _fieldBgFocus; _contactField.focused.textColor = Color.white;
            _contactField.active.background = _fieldBgFocus; _contactField.active.textColor = Color.white;

            _stylesReady = true;
        }

        /// <summary>
        /// Rich text is off, so angle brackets in status messages or server errors are shown
        /// literally rather than parsed as tags.
        /// </summary>
        private static GUIStyle make(int size, FontStyle style, Color col) {
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = size, fontStyle = style,
                normal = { textColor = col }, richText = false
            };
        }

        /// <summary>
        /// Returns a new style each call. The drawing code uses it to vary alignment, size or
        /// colour without mutating the shared base styles.
        /// </summary>
        private static GUIStyle clone(GUIStyle src, TextAnchor anchor) {
            return new GUIStyle(src) { alignment = anchor };
        }

        /// <summary>
        /// A single-pixel texture that GUI.DrawTexture stretches over any rect. The white one is
        /// tinted through GUI.color by fill.
        /// </summary>
        private static Texture2D makeTex(Color c) {
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, c);
            t.Apply(false, false);
            return t;
        }

        private void destroyTexture(ref Texture2D tex) {
            if (tex == null) return;
            try { UnityEngine.Object.Destroy(tex); } catch (Exception) { }
            tex = null;
        }

        /// <summary>
        /// Does nothing until ensureStyles has created _white. It restores GUI.color to white
        /// afterwards so later labels are not tinted.
        /// </summary>
        private void fill(Rect r, Color c) {
            if (_white == null) return;
            GUI.color = c;
            GUI.DrawTexture(r, _white);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws four strips of thickness t inside the rect's edges, so the border does not grow
        /// the rect.
        /// </summary>
        private void bordered(Rect r, Color border, float t = 1f) {
            fill(new Rect(r.x, r.y, r.width, t), border);
            fill(new Rect(r.x, r.y + r.height - t, r.width, t), border);
            fill(new Rect(r.x, r.y, t, r.height), border);
            fill(new Rect(r.x + r.width - t, r.y, t, r.height), border);
        }

        /// <summary>
        /// Only a left-button MouseDown inside the rect counts. Once a button handles it,
        /// consumeClick marks the event used, so controls drawn later in the same pass no longer
        /// see a MouseDown.
        /// </summary>
        private static bool clicked(Rect r) {
            var e = Event.current;
            return e != null && e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition);
        }

        /// <summary>
        /// Checks only the mouse position, for any event type, so hover tint is correct on every
        /// repaint.
        /// </summary>
        private static bool hovering(Rect r) {
            var e = Event.current;
            return e != null && r.Contains(e.mousePosition);
        }

        private static void consumeClick() {
            if (Event.current != null) Event.current.Use();
        }

        // small square button (the × close and the category arrows)
        private bool smallButton(Rect r, string label) {
            bool hot = hovering(r);
            fill(r, hot ? new Color(0.090f, 0.220f, 0.260f, 0.98f) : new Color(0.035f, 0.060f, 0.085f, 0.95f));
            bordered(r, hot ? Cyan : new Color(Cyan.r, Cyan.g, Cyan.b, 0.38f), hot ? 2f : 1f);
            var st = clone(_smallC, TextAnchor.MiddleCenter);
            st.fontSize = 15; st.fontStyle = FontStyle.Bold; st.normal.textColor = hot ? Color.white : Text;
            GUI.Label(r, label, st);
            if (clicked(r)) { consumeClick(); SoundManager.PlayClick(); return true; }
            return false;
        }

        // big panel button; the primary variant carries the accent colour
        private bool panelButton(Rect r, string label, bool enabled, bool primary) {
            bool hot = enabled && hovering(r);
            Color border = !enabled ? new Color(1f, 1f, 1f, 0.10f)
                : primary ? new Color(Cyan.r, Cyan.g, Cyan.b, hot ? 1f : 0.72f)
                          : new Color(Cyan.r, Cyan.g, Cyan.b, hot ? 0.90f : 0.40f);
            Color fillCol = !enabled ? new Color(0.028f, 0.040f, 0.055f, 0.88f)
                : hot ? (primary ? new Color(0.100f, 0.340f, 0.380f, 0.98f) : new Color(0.080f, 0.160f, 0.200f, 0.96f))
                      : new Color(0.045f, 0.070f, 0.098f, 0.94f);
            fill(r, fillCol);
            bordered(r, border, hot ? 2f : 1f);
            var st = clone(_mid, TextAnchor.MiddleCenter);
            st.fontSize = 14;
            st.normal.textColor = !enabled ? new Color(Dim.r, Dim.g, Dim.b, 0.65f) : (primary || hot) ? Color.white : Text;
            GUI.Label(r, label, st);
            if (enabled && clicked(r)) { consumeClick(); SoundManager.PlayClick(); return true; }
            return false;
        }

        /// <summary>
        /// The header and category rows are laid out from the top down, and the footer, buttons,
        /// status and contact rows from the bottom up. The message box takes whatever height
        /// remains between them.
        /// </summary>
        private void drawPanel() {
            float sw = Screen.width, sh = Screen.height;
            fill(new Rect(0, 0, sw, sh), Backdrop);

            Rect pr = PanelRect(sw, sh);
            fill(pr, PanelCol);
            bordered(pr, new Color(Cyan.r, Cyan.g, Cyan.b, 0.55f), 1.5f);
            fill(new Rect(pr.x, pr.y, pr.width, 3f), Cyan);

            float padX = 24f;
            float x = pr.x + padX;
            // Keeps the content width at 120 or more on a very narrow panel.
            float w = Mathf.Max(120f, pr.width - padX * 2f);
            float y = pr.y + 14f;

            // ---- header ----
            GUI.Label(new Rect(x, y, w - 46f, 34f), "SEND FEEDBACK", _title);
            var sub = clone(_tiny, TextAnchor.UpperLeft);
            sub.normal.textColor = Dim;
            GUI.Label(new Rect(x, y + 34f, w - 46f, 15f), PrivacyLine1, sub);
            GUI.Label(new Rect(x, y + 49f, w - 46f, 15f), PrivacyLine2, sub);
            // Returns straight after close() so the remaining rows are not drawn for a panel that
            // is no longer open.
            if (smallButton(new Rect(pr.x + pr.width - padX - 30f, y + 1f, 30f, 28f), "X")) { close(); return; }

            // ---- category row: ‹ [value] › ----
            float catTop = y + 76f;
            GUI.Label(new Rect(x, catTop + 7f, 96f, 16f), "CATEGORY", _tiny);
            Rect left = new Rect(x + 100f, catTop, 34f, 30f);
            Rect val = new Rect(left.xMax + 8f, catTop, 150f, 30f);
            Rect right = new Rect(val.xMax + 8f, catTop, 34f, 30f);
            if (smallButton(left, "<")) cycleCategory(-1);
            fill(val, new Color(0.020f, 0.040f, 0.058f, 0.95f));
            bordered(val, new Color(Violet.r, Violet.g, Violet.b, 0.45f), 1f);
            var vst = clone(_mid, TextAnchor.MiddleCenter);
            vst.fontSize = 15; vst.normal.textColor = Violet;
            GUI.Label(val, categoryName(), vst);
            if (smallButton(right, ">")) cycleCategory(1);

            // ---- message row ----
            float msgLabelY = catTop + 46f;
            GUI.Label(new Rect(x, msgLabelY, 300f, 16f), "WHAT HAPPENED", _tiny);
            var cnt = clone(_tiny, TextAnchor.MiddleRight);
            // For example, 905 characters shows the counter in amber and 1000 in red. Below 900 it
            // stays dim.
            cnt.normal.textColor = _message.Length >= MaxChars ? Red : (_message.Length >= MaxChars - 100 ? Amber : Dim);
            GUI.Label(new Rect(x, msgLabelY, w, 16f), _message.Length.ToString(CultureInfo.InvariantCulture) + " / " + MaxChars, cnt);

            float msgTop = msgLabelY + 21f;

            // For a 600-high panel at y=60: footY=643, btnY=583, statusY=543, contactY=509,
            // contactLabelY=488. With msgTop=217 the message box gets 488-9-217=262 pixels of
            // height, and never fewer than 70.
            float footY = pr.y + pr.height - 17f;
            float btnY = footY - 16f - 44f;
            float statusY = btnY - 40f;
            float contactY = statusY - 34f;
            float contactLabelY = contactY - 21f;
            float msgH = Mathf.Max(70f, contactLabelY - 9f - msgTop);
            Rect msgRect = new Rect(x, msgTop, w, msgH);
            // The control name lets GUI.FocusControl target this box below.
            GUI.SetNextControlName("vf-feedback-message");
            _message = clampText(GUI.TextArea(msgRect, _message, _field), MaxChars);

            // Focus is not set during a Layout event. The request waits for the next non-Layout
            // event and is then cleared.
            if (_focusPending) {
                var ev = Event.current;
                if (ev != null && ev.type != EventType.Layout) {
                    GUI.FocusControl("vf-feedback-message");
                    _focusPending = false;
                }
            }
            // handleResponse empties the box on success, so any text here after a send is new and
            // returns the panel to Idle.
            if (_state == SendState.Sent && _message.Length > 0) setIdle();

            // ---- contact row ----
            GUI.Label(new Rect(x, contactLabelY, w, 16f), "CONTACT — OPTIONAL, SO WE CAN FOLLOW UP (DISCORD / EMAIL)", _tiny);
            Rect contactRect = new Rect(x, contactY, w, 28f);
            GUI.SetNextControlName("vf-feedback-contact");
            _contact = clampText(GUI.TextField(contactRect, _contact, _contactField), MaxContact);

            // ---- status ----
            var stSt = clone(_statusStyle, TextAnchor.UpperLeft);
            stSt.normal.textColor = _statusColor;
            GUI.Label(new Rect(x, statusY, w, 36f), _status, stSt);

            // ---- bottom buttons ----
            Rect sendR = new Rect(x + w - 200f, btnY, 200f, 44f);
            Rect cancelR = new Rect(sendR.x - 12f - 140f, btnY, 140f, 44f);

            switch (_state) {
                case SendState.Sending:
                    // HIDE only closes the panel. The send coroutine keeps running, and reopening
                    // shows its current status.
                    panelButton(sendR, "SENDING…", false, true);
                    if (panelButton(cancelR, "HIDE", true, false)) close();
                    break;
                case SendState.Sent:
                    if (panelButton(sendR, "NEW REPORT", true, true)) { setIdle(); _focusPending = true; }
                    if (panelButton(cancelR, "CLOSE", true, false)) close();
                    break;
                case SendState.Failed:
                    // RETRY resends whatever the box holds now, which may differ from the text of
                    // the failed attempt.
                    if (panelButton(sendR, "RETRY", true, true)) trySend();
                    if (panelButton(cancelR, "CLOSE", true, false)) close();
                    break;
                default:
                    // The button stays disabled until the trimmed message is non-empty. trySend
                    // repeats the same check.
                    if (panelButton(sendR, "SEND REPORT", messageLength() > 0, true)) trySend();
                    if (panelButton(cancelR, "CANCEL", true, false)) close();
                    break;
            }

            // ---- footer hint ----
            var hint = clone(_tinyDim, TextAnchor.LowerLeft);
            hint.normal.textColor = Dim;
            GUI.Label(new Rect(x, footY - 2f, w * 0.5f, 14f), "F8 OR ESC TO CLOSE", hint);
            // version + build stamp, stamped into every report automatically
            var ver = clone(_tinyDim, TextAnchor.LowerRight);
            ver.normal.textColor = Dim;
            GUI.Label(new Rect(x + w * 0.5f, footY - 2f, w * 0.5f, 14f), "v0.15.3  ·  27 Oct 2026 19:22", ver);
        }

        /// <summary>
        /// Null and empty both become "", so the fields always hold a non-null string.
        /// </summary>
        private static string clampText(string value, int max) {
            if (string.IsNullOrEmpty(value)) return "";
            return value.Length > max ? value.Substring(0, max) : value;
        }

        /// <summary>
        /// Counts trimmed characters, so a message of only spaces counts as empty.
        /// </summary>
        private int messageLength() { return _message == null ? 0 : _message.Trim().Length; }

        private string categoryName() { return Categories[_category].ToUpperInvariant(); }

        private void cycleCategory(int delta) {
            // Adding Length keeps the dividend non-negative. For example, index 0 with delta -1
            // gives (0-1+6)%6=5, which wraps to "other".
            _category = (_category + delta + Categories.Length) % Categories.Length;
        }

        // ---------------- send ----------------

        private void trySend() {
            // A second click while a send is in flight is ignored.
            if (_state == SendState.Sending) return;

            // The trimmed text is what gets sent and what _lastSentMessage compares against later.
            string text = (_message ?? "").Trim();
            if (text.Length == 0) {
                _status = "TYPE A FEW WORDS FIRST — AN EMPTY REPORT CANNOT BE TRIAGED.";
                _statusColor = Amber;
                SoundManager.PlayDeny();
                return;
            }

            _state = SendState.Sending;
            _sendStartedAt = Time.unscaledTime;
            _lastSentMessage = text;
            _status = "SENDING — LOOKING FOR A CLEAR CHANNEL…";
            _statusColor = Cyan;
            SoundManager.PlayClick();

            Trace.Log("FEEDBACK send category=" + Categories[_category] + " chars=" + text.Length);

            try {
                // The message, contact and category are passed by value now, so edits made during
                // the send do not change this report.
                StartCoroutine(sendRoutine(text, (_contact ?? "").Trim(), Categories[_category]));
            }
            catch (Exception ex) {
                fail("COULD NOT START THE SEND: " + ex.Message);
            }
        }

        // GET a token if the held one is missing or older than TokenMaxAge, wait
        // out TokenMinAge if it is too fresh, then POST the report.
        private IEnumerator sendRoutine(string message, string contact, string category) {
            // The held token is reused unless it is missing or older than TokenMaxAge.
            string token = _tokenJson;
            float tokenAge = Time.unscaledTime - _tokenAt;
            if (token == null || tokenAge > TokenMaxAge) {
                _status = "REQUESTING A PASS…";
                _statusColor = Cyan;
                // Yielding the IEnumerator runs the fetch as a nested coroutine and waits for it.
                // If a fetch is already running, that call exits at once, and the loop below polls
                // for up to about 8 seconds for the running fetch to finish.
                yield return fetchTokenRoutine();
                float waited = 0f;
                while (_tokenFetching && waited < 8f) {
                    yield return null;
                    waited += Time.unscaledDeltaTime;
                }
                token = _tokenJson;
                tokenAge = Time.unscaledTime - _tokenAt;
            }

            // If no token could be obtained, the send still proceeds, and BuildReportJson omits
            // the token field.
            if (token != null && tokenAge < TokenMinAge) {
                _status = "VERIFYING…";
                _statusColor = Cyan;
                // For example, a token stored 0.5 s ago is waited on for another 1.6 s before the
                // POST.
                yield return new WaitForSecondsRealtime(TokenMinAge - tokenAge);
            }

            _status = "SENDING REPORT…";
            _statusColor = Cyan;

            string context;
            // A failure while gathering context does not abort the report. It is sent with an
            // empty context object instead.
            try { context = BuildContextJson(); }
            catch (Exception ex) {
                Debug.LogWarning("[MELTAVIK] Feedback context failed: " + ex.Message);
                context = "{}";
            }

            string body;
            try { body = BuildReportJson(category, message, contact, context, token, _statsJson, _logJson); }
            catch (Exception ex) { fail("COULD NOT SERIALISE THE REPORT: " + shorten(ex.Message, 90)); yield break; }

            byte[] payload = null;
            // Encoded as UTF-8 without a byte-order mark, matching the charset declared in the
            // Content-Type header.
            try { payload = new UTF8Encoding(false).GetBytes(body); }
            catch (Exception ex) { fail("COULD NOT ENCODE THE REPORT: " + shorten(ex.Message, 90)); yield break; }

            var req = CreatePostRequest(payload);
            if (req == null) { fail("COULD NOT BUILD THE REQUEST."); yield break; }

            int status = 0;
            string error = null;
            string response = null;
            // Registered so OnDestroy can abort the request if the panel is destroyed while the
            // request is in flight.
            _activeRequest = req;
            try {
                yield return req.SendWebRequest();
                status = SafeResponseCode(req);
                error = SafeError(req);
                response = SafeText(req);
            }
            finally {
                // Cleared only if this request is still the registered one, since another routine
                // may have registered its own in the meantime.
                if (_activeRequest == req) _activeRequest = null;
                disposeRequest(req);
            }

            handleResponse(status, error, response);
        }

        // Token fetch. Never blocks opening and never shows an error of its own —
        // a failure just means the send fetches a fresh token.
        private IEnumerator fetchTokenRoutine() {
            // Only one fetch runs at a time. The caller that finds a fetch in progress waits on
            // _tokenFetching instead.
            if (_tokenFetching) yield break;
            _tokenFetching = true;

            var req = CreateGetRequest(TokenUrl);
            if (req == null) { _tokenFetching = false; yield break; }

            int status = 0;
            string error = null;
            string response = null;

            _activeRequest = req;
            try {
                yield return req.SendWebRequest();
                status = SafeResponseCode(req);
                error = SafeError(req);
                response = SafeText(req);
            }
            finally {
                if (_activeRequest == req) _activeRequest = null;
                disposeRequest(req);
                // Cleared in the finally block so waiting send routines stop polling even when the
                // request throws.
                _tokenFetching = false;
            }

            // Any non-2xx status or transport error leaves the previous token state untouched and
            // is only traced.
            if (!(status >= 200 && status < 300) || !string.IsNullOrEmpty(error)) {
                Trace.Log("FEEDBACK token unavailable code=" + status);
                yield break;
            }

            string built = buildTokenJson(response);
            if (built == null) { Trace.Log("FEEDBACK token unreadable"); yield break; }

            // The token and its time are stored together, because the age checks in both send
            // routines compare against _tokenAt.
            _tokenJson = built;
            _tokenAt = Time.unscaledTime;
            Trace.Log("FEEDBACK token ok");
        }

        private void handleResponse(int code, string error, string response) {
            try {
                if (code >= 200 && code < 300) {
                    // The id is optional. Without one, a generic thank-you message is shown.
                    string id = tryGetJsonString(response, "id");
                    _sentId = string.IsNullOrEmpty(id) ? "" : id;
                    _state = SendState.Sent;
                    _status = string.IsNullOrEmpty(_sentId)
                        ? "REPORT RECEIVED — THANK YOU. IT IS ALREADY IN THE INBOX."
                        : "REPORT SENT  #" + _sentId + "  —  THANK YOU. IT IS ALREADY IN THE INBOX.";
                    _statusColor = Cyan;
                    if ((_message ?? "").Trim() == _lastSentMessage) { _message = ""; _contact = ""; }
                    // The token is dropped after a success, so the next report fetches a fresh
                    // one.
                    _tokenJson = null;
                    _tokenAt = -9999f;
                    SoundManager.PlayBuy();
                    Debug.Log("[MELTAVIK] Feedback sent" + (_sentId.Length > 0 ? " id=" + _sentId : "") + " build=0.15.3 stamp=27 Oct 2026 19:22");
                    Trace.Log("FEEDBACK sent code=" + code + " id=" + (_sentId.Length > 0 ? _sentId : "-"));
                    return;
                }

                // Each known status gets its own message. Any other non-2xx code falls through to
                // the generic relay error below.
                if (code == 429) { fail("TOO MANY REPORTS FROM THIS CONNECTION (429).\nIT MAY STILL HAVE BEEN RECORDED — TRY AGAIN IN A WHILE."); return; }
                if (code == 413) { fail("REPORT TOO LARGE (413). SHORTEN THE MESSAGE, THEN RETRY."); return; }
                if (code == 503) { fail("THE FEEDBACK RELAY IS OFFLINE (503). TRY AGAIN LATER."); return; }
                if (code == 400) {
                    string why = tryGetJsonString(response, "error");
                    fail("THE RELAY REJECTED THE REPORT (400)" + (string.IsNullOrEmpty(why) ? "." : ": " + why.ToUpperInvariant()));
                    return;
                }
                // A code of 0 means no HTTP status was received, so the transport error text is
                // described instead.
                if (code == 0) { fail("NETWORK ERROR — " + describeError(error) + ". YOUR TEXT IS STILL HERE; RETRY WHEN READY."); return; }

                fail("RELAY ERROR " + code.ToString(CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(error) ? "." : " — " + shorten(error, 90)));
            }
            catch (Exception ex) {
                fail("COULD NOT READ THE RELAY'S REPLY: " + shorten(ex.Message, 90));
            }
        }

        /// <summary>
        /// Only the state and status change. The message and contact are kept, so RETRY resends
        /// them.
        /// </summary>
        private void fail(string reason) {
            _state = SendState.Failed;
            _status = reason;
            _statusColor = Red;
            SoundManager.PlayDeny();
            Debug.LogWarning("[MELTAVIK] Feedback failed: " + shorten(reason, 160));
            Trace.Log("FEEDBACK failed: " + shorten(reason, 160));
        }

        /// <summary>
        /// An empty error reads as NO CONNECTION, and any error text containing "timeout" is
        /// reported with the configured timeout in seconds.
        /// </summary>
        private static string describeError(string error) {
            if (string.IsNullOrEmpty(error)) return "NO CONNECTION";
            string e = error.Trim();
            if (e.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0)
                return "TIMED OUT AFTER " + RequestTimeoutSeconds + "s";
            return shorten(e, 90).ToUpperInvariant();
        }

        /// <summary>
        /// Line breaks become spaces, and text over max is cut with an ellipsis. For example, a
        /// 100-character message with max 90 becomes 90 characters plus "…".
        /// </summary>
        private static string shorten(string s, int max) {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace('\n', ' ').Replace('\r', ' ').Trim();
            return s.Length > max ? s.Substring(0, max) + "…" : s;
        }

        // ---------------- request helpers ----------------

        private static UnityWebRequest CreateGetRequest(string url) {
            try {
                var req = UnityWebRequest.Get(url);
                req.timeout = RequestTimeoutSeconds;
                req.SetRequestHeader("Accept", "application/json");
                req.SetRequestHeader("Cache-Control", "no-store");
                return req;
            }
            catch (Exception ex) {
                Debug.LogWarning("[MELTAVIK] Feedback GET setup failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null instead of throwing. The payload is sent as the raw body, and the reply is
        /// buffered so SafeText can read it.
        /// </summary>
        private static UnityWebRequest CreatePostRequest(byte[] payload) {
            try {
                var req = new UnityWebRequest(ReportUrl, "POST")
                {
                    uploadHandler = new UploadHandlerRaw(payload),
                    downloadHandler = new DownloadHandlerBuffer(),
                    timeout = RequestTimeoutSeconds
                };
                req.SetRequestHeader("Content-Type", "application/json; charset=utf-8");
                req.SetRequestHeader("Accept", "application/json");
                req.SetRequestHeader("Cache-Control", "no-store");
                return req;
            }
            catch (Exception ex) {
                Debug.LogWarning("[MELTAVIK] Feedback POST setup failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Each accessor returns 0 or null instead of throwing, so reading a failed or aborted
        /// request cannot break out of the coroutine.
        /// </summary>
        private static int SafeResponseCode(UnityWebRequest req) {
            try { return (int)req.responseCode; } catch (Exception) { return 0; }
        }

        private static string SafeError(UnityWebRequest req) {
            try { return req.error; } catch (Exception) { return null; }
        }

        private static string SafeText(UnityWebRequest req) {
            try { return req == null || req.downloadHandler == null ? null : req.downloadHandler.text; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Abort and Dispose are guarded separately, so a throw from one does not skip the other.
        /// </summary>
        private static void disposeRequest(UnityWebRequest req) {
            if (req == null) return;
            try { req.Abort(); } catch (Exception) { }
            try { req.Dispose(); } catch (Exception) { }
        }

        // ---------------- payload construction ----------------

        // A small context object only.
        private string BuildContextJson() {
            var sb = new StringBuilder(420);
            sb.Append('{');
            sb.Append("\"deck\":"); jsonString(sb, deckName());

            Vector3 p = playerPosition();
            // Only x and z are sent, at one decimal each. For example, a player at (12.34, 0, -5)
            // gives "12.3, -5.0".
            sb.Append(",\"pos\":"); jsonString(sb, p.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " + p.z.ToString("0.0", CultureInfo.InvariantCulture));

            sb.Append(",\"fps\":").Append(_fps.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"enemies\":").Append(enemyCount().ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"state\":"); jsonString(sb, runStateName());
            sb.Append(",\"platform\":"); jsonString(sb, Application.platform.ToString());
            sb.Append(",\"screen\":"); jsonString(sb, Screen.width.ToString(CultureInfo.InvariantCulture) + "x" + Screen.height.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"buildstamp\":"); jsonString(sb, BuildInfo.BuildStamp);

            var run = RunManager.I;
            sb.Append(",\"run_time\":").Append((run != null ? run.RunTime : 0f).ToString("0.0", CultureInfo.InvariantCulture));
            sb.Append(",\"level\":").Append((run != null ? run.Level : 0).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"kills\":").Append((run != null ? run.Kills : 0).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"digest\":"); jsonString(sb, RunSummary.Digest());
            // Augment titles are joined into one comma-separated string rather than sent as a JSON
            // array.
            sb.Append(",\"augments\":"); jsonString(sb, run != null ? string.Join(", ", run.TakenTitles.ToArray()) : "");
            sb.Append('}');
            return sb.ToString();
        }

        // Report body, shared by feedback and crash reports.
        private static string BuildReportJson(string category, string message, string contact, string contextJson,
            string tokenJson, string statsJson, string logJson)
        {
            var sb = new StringBuilder(1024);
            sb.Append('{');
            sb.Append("\"source\":"); jsonString(sb, "game");
            sb.Append(",\"version\":"); jsonString(sb, BuildInfo.Version);
            sb.Append(",\"category\":"); jsonString(sb, category);
            sb.Append(",\"message\":"); jsonString(sb, message);
            sb.Append(",\"contact\":"); jsonString(sb, contact ?? "");
            sb.Append(",\"context\":"); sb.Append(string.IsNullOrEmpty(contextJson) ? "{}" : contextJson);
            sb.Append(",\"stats\":"); sb.Append(string.IsNullOrEmpty(statsJson) ? "{}" : statsJson);
            sb.Append(",\"log\":"); sb.Append(string.IsNullOrEmpty(logJson) ? "[]" : logJson);
            if (!string.IsNullOrEmpty(tokenJson)) { sb.Append(",\"token\":"); sb.Append(tokenJson); }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Returns "none" when there is no bootstrap, no arena, or an arena without a name.
        /// </summary>
        private string deckName() {
            if (GameBootstrap.I == null) return "none";
            var g = GameBootstrap.Arena;
            return g == null || string.IsNullOrEmpty(g.Name) ? "none" : g.Name;
        }

        /// <summary>
        /// Returns the run state name in lowercase, or "none" when there is no run.
        /// </summary>
        private static string runStateName() {
            var run = RunManager.I;
            return run != null ? run.State.ToString().ToLowerInvariant() : "none";
        }

        private static int enemyCount() {
            var run = RunManager.I;
            return run != null && run.Enemies != null ? run.Enemies.Count : 0;
        }

        private static Vector3 playerPosition() {
            var pc = PlayerController.I;
            return pc != null ? pc.transform.position : Vector3.zero;
        }

        // ---------------- log capture (ring buffer, no file I/O) ----------------

        private void onUnityLog(string condition, string stackTrace, LogType type) {
            if (string.IsNullOrEmpty(condition)) return;
            enqueueLog("[" + type + "] " + condition);

            if (type != LogType.Exception && type != LogType.Assert
                && type != LogType.Error) return;
            if (string.IsNullOrEmpty(stackTrace)) return;

            // Up to MaxStackLines non-empty lines of the stack trace.
            string[] stackLines = stackTrace.Split('\n');
            int picked = 0;
            for (int i = 0; i < stackLines.Length && picked < MaxStackLines; i++) {
                string trimmed = stackLines[i].Trim();
                if (trimmed.Length == 0) continue;
                enqueueLog("  ↳ " + trimmed);
                picked++;
            }
        }

        /// <summary>
        /// Drops the oldest lines until there is room, so the ring holds at most LogRingMax lines
        /// at any time.
        /// </summary>
        private void enqueueLog(string line) {
            while (_logRing.Count >= LogRingMax) _logRing.Dequeue();
            _logRing.Enqueue(line);
        }

        /// <summary>
        /// Lines are stored raw and sanitised only here, when a payload is built. CR, LF and tab
        /// become spaces, and other control characters are dropped.
        /// </summary>
        public static string SanitiseLogLine(string raw) {
            if (string.IsNullOrEmpty(raw)) return "";

            // strip CR/LF/HT so no injected line breaks appear in the log
            var single = new StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++) {
                char c = raw[i];
                if (c == '\r' || c == '\n' || c == '\t') c = ' ';
                if (!char.IsControl(c)) single.Append(c);
            }
            string line = single.ToString();

            // Home paths are replaced before e-mail and IPv4 addresses, and the line is trimmed
            // after all replacements.
            line = HomePathMac.Replace(line, "/Users/<redacted>/");
            line = HomePathWin.Replace(line, @"C:\Users\<redacted>\");
            line = HomePathNix.Replace(line, "/home/<redacted>/");
            line = EmailRe.Replace(line, "<email>");
            line = Ipv4Re.Replace(line, "<ip>");

            line = line.Trim();
            // For example, a 300-character line becomes 239 characters plus "…", 240 in total.
            if (line.Length > LogLineMaxChars) line = line.Substring(0, LogLineMaxChars - 1) + "…";
            return line;
        }

        // ---------------- stats hook (read-only snapshot) ----------------

        private const int StatsMaxKeys = 24;

        // Run counters plus the player's live balance numbers.
        private string BuildStatsJson() {
            var sb = new StringBuilder(420);
            sb.Append('{');
            int keys = 0;

            var run = RunManager.I;
            var pc = PlayerController.I;

            Stat(sb, ref keys, "fps",         _fps);
            // GC.GetTotalMemory(false) reports managed heap bytes without forcing a collection.
            // The value is converted to megabytes here.
            Stat(sb, ref keys, "gcMb",        GC.GetTotalMemory(false) / (1024.0 * 1024.0));
            Stat(sb, ref keys, "fxMaterials", GameBootstrap.I != null ? GameBootstrap.I.GlowTintCount : 0);
            Stat(sb, ref keys, "enemies",     run != null && run.Enemies != null ? run.Enemies.Count : 0);
            Stat(sb, ref keys, "projectilesInFlight", run != null && run.Projectiles != null ? run.Projectiles.Count : 0);
            Stat(sb, ref keys, "orbs",        run != null && run.Orbs != null ? run.Orbs.Count : 0);
            Stat(sb, ref keys, "runTime",     run != null ? run.RunTime : 0f);
            Stat(sb, ref keys, "level",       run != null ? run.Level : 0);
            Stat(sb, ref keys, "kills",       run != null ? run.Kills : 0);
            Stat(sb, ref keys, "chaos",       run != null ? run.Chaos : 0f);
            Stat(sb, ref keys, "salvageCarried", run != null ? run.SalvageCarried : 0f);
            Stat(sb, ref keys, "augments",    run != null && run.TakenTitles != null ? run.TakenTitles.Count : 0);

            if (pc != null) {
                Stat(sb, ref keys, "fireRate",      pc.CurrentRate);
                Stat(sb, ref keys, "projSpeed",     pc.ProjSpeed);
                Stat(sb, ref keys, "damage",        pc.Damage);
                Stat(sb, ref keys, "pierce",        pc.Pierce);
                Stat(sb, ref keys, "projectiles",   pc.Projectiles);
                Stat(sb, ref keys, "range",         pc.Range);
                Stat(sb, ref keys, "moveSpeed",     pc.MoveSpeed);
                Stat(sb, ref keys, "hull",          pc.Hp);
                Stat(sb, ref keys, "maxHull",       pc.MaxHp);
                Stat(sb, ref keys, "chainTargets",  pc.ChainTargets);
                Stat(sb, ref keys, "explodeRadius", pc.ExplodeRadius);
                Stat(sb, ref keys, "critChance",    pc.CritChance);
            }

            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Writes a comma before every key except the first and silently skips keys once
        /// StatsMaxKeys have been written.
        /// </summary>
        private static void Stat(StringBuilder sb, ref int keys, string key, double value) {
            if (keys >= StatsMaxKeys) return;
            if (keys > 0) sb.Append(',');
            sb.Append('"').Append(key).Append("\":");
            sb.Append(JsonNumber(value));
            keys++;
        }

        /// <summary>
        /// JSON has no NaN or infinity, so these become 0 and ±1e30. Otherwise up to three decimals
        /// are kept, for example 1.23456 becomes "1.235" and 2.0 becomes "2".
        /// </summary>
        private static string JsonNumber(double value) {
            if (Double.IsNaN(value)) return "0";
            if (Double.IsPositiveInfinity(value)) return "1e30";
            if (Double.IsNegativeInfinity(value)) return "-1e30";
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // ---------------- log payload (within the ring buffer caps) ----------------

        private string BuildLogJson() {
            var kept = new List<string>(_logRing.Count);
            int budget = LogPayloadMaxChars;

            string[] all = _logRing.ToArray(); // oldest first
            // keep the NEWEST lines under the cap, but preserve oldest→newest order
            for (int i = all.Length - 1; i >= 0; i--) {
                string line = SanitiseLogLine(all[i]);
                if (line.Length == 0) continue;
                // Each line costs its length plus 4. The loop stops at the first line that does
                // not fit, so shorter, older lines are not tried. For example, 60 lines of 244
                // characters each fit 24 lines, leaving 144 of the budget.
                if (line.Length + 4 > budget) break;
                budget -= line.Length + 4;
                kept.Add(line);
            }
            // Restores oldest-to-newest order after the reverse walk.
            kept.Reverse();

            var sb = new StringBuilder(budget + 64);
            sb.Append('[');
            for (int i = 0; i < kept.Count; i++) {
                if (i > 0) sb.Append(',');
                jsonString(sb, kept[i]);
            }
            sb.Append(']');
            return sb.ToString();
        }

        // ---------------- shared surface for crash reporting ----------------

        public static float FpsSnapshot { get { return _instance != null ? _instance._fps : 0f; } }

        public static string StatsSnapshotJson() {
            return _instance != null ? _instance.BuildStatsJson() : "{}";
        }

        public static string LogTailJson() {
            return _instance != null ? _instance.BuildLogJson() : "[]";
        }

        /// <summary>
        /// Copies at most the first 60 entries, escaping them but not applying SanitiseLogLine.
        /// Null input gives [].
        /// </summary>
        public static string LogArrayJson(IList<string> lines) {
            var sb = new StringBuilder(256);
            sb.Append('[');
            if (lines != null) {
                int n = Mathf.Min(lines.Count, LogRingMax);
                for (int i = 0; i < n; i++) {
                    if (i > 0) sb.Append(',');
                    jsonString(sb, lines[i]);
                }
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Builds the same body as a feedback report but without a token field.
        /// </summary>
        public static string ReportBody(string category, string message, string contact,
            string contextJson, string statsJson, string logJson) {
            return BuildReportJson(category, message, contact, contextJson, null, statsJson, logJson);
        }

        /// <summary>
        /// Returns false when there is no panel instance. Otherwise the send runs as a coroutine on
        /// that instance, and `done` receives the outcome.
        /// </summary>
        public static bool SubmitCrash(string message, string contact, string contextJson,
            string statsJson, string logJson, Action<bool, string> done) {
            if (_instance == null) return false;
            _instance.StartCoroutine(_instance.CrashSendRoutine(message, contact,
                contextJson, statsJson, logJson, done));
            return true;
        }

        // The crash POST: same token handling and endpoint as a feedback report,
        // with the outcome handed to `done` instead of the panel.
        private IEnumerator CrashSendRoutine(string message, string contact, string contextJson,
            string statsJson, string logJson, Action<bool, string> done) {
            string token = _tokenJson;
            float tokenAge = Time.unscaledTime - _tokenAt;
            if (token == null || tokenAge > TokenMaxAge) {
                yield return fetchTokenRoutine();
                float waited = 0f;
                while (_tokenFetching && waited < 8f) {
                    yield return null;
                    waited += Time.unscaledDeltaTime;
                }
                token = _tokenJson;
                tokenAge = Time.unscaledTime - _tokenAt;
            }
            if (token != null && tokenAge < TokenMinAge)
                yield return new WaitForSecondsRealtime(TokenMinAge - tokenAge);

            string body = null;
            string error = null;
            try { body = BuildReportJson("crash", message, contact, contextJson, token, statsJson, logJson); }
            catch (Exception ex) { error = ex.Message; }
            // A body that could not be built is reported to `done` as "serialise:" followed by the
            // exception message.
            if (body == null) { done(false, "serialise:" + (error ?? "null")); yield break; }

            byte[] payload = null;
            try { payload = new UTF8Encoding(false).GetBytes(body); }
            catch (Exception ex) { done(false, "encode:" + ex.Message); yield break; }
            var req = CreatePostRequest(payload);
            if (req == null) { done(false, "request:null"); yield break; }
            int code = 0;
            string err = null;
            string raw = null;
            _activeRequest = req;
            try {
                yield return req.SendWebRequest();
                code = SafeResponseCode(req);
                err = SafeError(req);
                raw = SafeText(req);
            }
            finally {
                if (_activeRequest == req) _activeRequest = null;
                disposeRequest(req);
            }
            // success means a 2xx response with no error; the id comes from the
            // response body
            string id = tryGetJsonString(raw, "id");
            // Unlike handleResponse, success also requires an empty error string, not just a 2xx
            // code.
            bool ok = code >= 200 && code < 300 && string.IsNullOrEmpty(err);
            // A successful crash POST consumes the token just as a feedback send does.
            if (ok) { _tokenJson = null; _tokenAt = -9999f; }
            // On failure `done` receives "http=<code> err=<error>". On success it receives the
            // response id, or "sent" when none was returned.
            done(ok, !ok ? "http=" + code + " err=" + (err ?? "-") : (!string.IsNullOrEmpty(id) ? id : "sent"));
        }

        /// <summary>
        /// Publishes a new value once at least 0.5 s of unscaled time has gathered. For example, 30
        /// frames over 0.5 s gives 60.
        /// </summary>
        private void trackFps() {
            _fpsFrames++;
            _fpsTime += Time.unscaledDeltaTime;
            if (_fpsTime < 0.5f) return;
            _fps = Mathf.RoundToInt(_fpsFrames / Mathf.Max(0.0001f, _fpsTime));
            _fpsFrames = 0;
            _fpsTime = 0f;
        }

        // JSON string escaping.
        private static void jsonString(StringBuilder sb, string value) {
            sb.Append('"');
            if (!string.IsNullOrEmpty(value)) {
                for (int i = 0; i < value.Length; i++) {
                    char c = value[i];
                    switch (c) {
                        case '"':  sb.Append("\\\""); break;
                        case '\\': sb.Append("\\\\"); break;
                        case '\n': sb.Append("\\n");  break;
                        case '\r': sb.Append("\\r");  break;
                        case '\t': sb.Append("\\t");  break;
                        case '\b': sb.Append("\\b");  break;
                        case '\f': sb.Append("\\f");  break;
                        default:
                            if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                            else if (char.IsSurrogate(c)) {
                                // keep a valid surrogate pair; never emit a lone half
                                if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1])) {
                                    sb.Append(c).Append(value[i + 1]);
                                    i++;
                                } else sb.Append('?');
                            }
                            else sb.Append(c);
                            break;
                    }
                }
            }
            sb.Append('"');
        }

        // ---------------- tiny allocation-light JSON reader ----------------

        // Returns the index of the first character of the value for "key", or -1.
        private static int findJsonKey(string json, string key) {
            if (string.IsNullOrEmpty(json)) return -1;
            int k = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return -1;
            int i = k + key.Length + 2;
            while (i < json.Length && (json[i] == ':' || json[i] == ' ' || json[i] == '\t' || json[i] == '\n' || json[i] == '\r')) i++;
            return i >= json.Length ? -1 : i;
        }

        private static string tryGetJsonString(string json, string key) {
            int i = findJsonKey(json, key);
            if (i < 0 || json[i] != '"') return null;
            i++;
            var sb = new StringBuilder(32);
            while (i < json.Length) {
                char c = json[i];
                if (c == '"') return sb.ToString();
                if (c == '\\' && i + 1 < json.Length) {
                    i++;
                    char e = json[i];
                    switch (e) {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case '\\': sb.Append('\\'); break;
                        case '"': sb.Append('"'); break;
                        case '/': sb.Append('/'); break;
                        case 'u':
                            int code;
                            // The check requires four characters after the 'u' before parsing. On
                            // success the index moves past the four hex digits.
                            if (i + 4 < json.Length && int.TryParse(json.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) {
                                sb.Append((char)code);
                                i += 4;
                            }
                            break;
                        default: sb.Append(e); break;
                    }
                    i++;
                    continue;
                }
                sb.Append(c);
                i++;
            }
            return null;
        }

        /// <summary>
        /// Reads an optional minus sign and then digits only, so 1.5 reads as 1. A lone minus sign
        /// fails TryParse and returns false.
        /// </summary>
        private static bool tryGetJsonLong(string json, string key, out long value) {
            value = 0;
            int i = findJsonKey(json, key);
            if (i < 0) return false;
            int start = i;
            if (i < json.Length && json[i] == '-') i++;
            while (i < json.Length && json[i] >= '0' && json[i] <= '9') i++;
            if (i == start) return false;
            return long.TryParse(json.Substring(start, i - start), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
    }
}
