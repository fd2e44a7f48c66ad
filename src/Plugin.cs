/*
 * Adds a story-only language switch on top of the game's own localization setting. Load reads the
 * config, parses the hotkey and the language cycle, restores a remembered choice, binds to the
 * game, installs the story patch and injects a hidden component whose Update and LateUpdate call
 * OnFrame and OnLateFrame. OnFrame follows option-menu language changes, keeps preparing renderer
 * sets after a switch and turns a hotkey press into HandleHotkey. OnLateFrame turns wheel and
 * right-click input into story actions. The static StoryLocalization is the value
 * StoryLocalizationPatch pins, and once _faulted is set both per-frame entry points do nothing.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.InputSystem;
using Str;
using ifapp.Game.Scenes;

namespace InFalsusAdvVN
{
    /// <summary>
    /// Adds a runtime story-language switch to In Falsus (IL2CPP Unity game).
    ///
    /// While a story (visual-novel) scene is loaded, the hotkey cycles the configured languages.
    /// The selected language is pinned into Str.Strings' target localization only while the
    /// game's story pipeline runs (see StoryLocalizationPatch), the renderer sets are prepared
    /// for the selected language for a short while after the switch, and the current line,
    /// the speaker name, an open LOG panel and an open phone chat panel are refreshed.
    ///
    /// Right click closes an open LOG panel, wheel down advances the story and wheel up opens
    /// the LOG panel.
    ///
    /// The game's own localization setting is never modified. Out of story mode the hotkey
    /// does nothing.
    /// </summary>
    [BepInPlugin(Guid, "InFalsusAdvVN", Version)]
    public sealed class Plugin : BasePlugin
    {
        public const string Guid = "aria.infalsus.advvn";
        public const string Version = "1.0.5";

        /// <summary>
        /// OnFrame counts this down by one per frame after each hotkey switch and calls
        /// PrepareRendererSet on every one of those frames.
        /// </summary>
        private const int RendererEnforceFrames = 120; // ~2s: keeps reasserting after the trigger

        private const string SectionLanguage = "LanguageSwitch";
        private const string SectionScroll = "Scroll";

        private static ManualLogSource _log;
        private static ConfigEntry<string> _hotkeyEntry;
        private static ConfigEntry<string> _orderEntry;
        private static ConfigEntry<bool> _verboseEntry;
        private static ConfigEntry<bool> _refreshPhoneEntry;
        private static ConfigEntry<bool> _refreshLogEntry;
        private static ConfigEntry<bool> _rememberEntry;
        private static ConfigEntry<bool> _visibilityEntry;
        private static ConfigEntry<bool> _wheelAdvanceEntry;
        private static ConfigEntry<bool> _wheelOpenLogEntry;
        private static ConfigEntry<bool> _rightClickEntry;

        /// <summary>
        /// The cycle order, filled by ParseLanguages: no two entries share a Localization, and it
        /// is never empty after parsing, so the modulo in HandleHotkey is safe.
        /// </summary>
        private static readonly List<LanguageOption> Languages = new List<LanguageOption>();
        /// <summary>
        /// HandleHotkey increments before reading, so from -1 the first press selects entry 0.
        /// </summary>
        private static int _index = -1;   // -1 = not yet synchronised with the game setting
        private static Key _hotkey = Key.L;

        private static GameBindings _bindings;
        private static StoryTextController _controller;
        /// <summary>
        /// A Localization value taken from the remembered file. It is copied into StoryLocalization
        /// at the end of Load and then reset to 0. Zero means there is nothing to restore.
        /// </summary>
        private static int _pendingRestore;
        /// <summary>
        /// Once true, OnFrame and OnLateFrame return at once for the rest of the session. It is set
        /// by a binding or injection failure, by ReportPatchError, or by an exception thrown inside
        /// OnFrame.
        /// </summary>
        private static bool _faulted;

        /// <summary>
        /// Edge state, so a key held over many frames triggers only one switch.
        /// </summary>
        private static bool _hotkeyHeld;
        /// <summary>
        /// The scene found at the last hotkey press, which the renderer countdown in OnFrame keeps
        /// preparing.
        /// </summary>
        private static StoryScene _activeScene;
        private static int _enforceFrames;
        /// <summary>
        /// Incremented only by OnFrame; the every-30 and every-60 frame checks both read it.
        /// </summary>
        private static int _frame;
        /// <summary>
        /// Stays -1 until the first nonzero reading, which becomes the baseline and not a change.
        /// </summary>
        private static int _lastGameLocalization = -1;
        /// <summary>
        /// One scroll gesture gives one action: the latch is set on the first nonzero delta and
        /// cleared only when a frame reads zero.
        /// </summary>
        private static bool _wheelLatched;
        /// <summary>
        /// Caps the wheel diagnostics at 25 lines, which are logged even without VerboseLogging.
        /// </summary>
        private static int _wheelReportCount;

        private static bool _refreshing;

        /// <summary>
        /// Holds a Strings.Localization value as an int. StoryLocalizationPatch pins it while its
        /// hooks run, and 0 disables pinning. The hotkey and the remembered restore set it, and
        /// TrackGameLanguage clears it.
        /// </summary>
        internal static int StoryLocalization;    // 0 = none

        /// <summary>
        /// Order matters here: config values must exist before parsing, the controller must exist
        /// before the patch captures it, and the remembered language is pinned only after the patch
        /// is in place.
        /// </summary>
        public override void Load()
        {
            _log = Log;

            _hotkeyEntry = Config.Bind(SectionLanguage, "Hotkey", "L",
                "Key that cycles the story text language. It is only acted on while a story (visual novel) scene is loaded. "
                + "Unity Input System key name, e.g. L, D, F6, Tab.");
            _orderEntry = Config.Bind(SectionLanguage, "LanguageOrder", "English,ChineseSC,Japanese,ChineseTC",
                "Languages cycled by the hotkey. Accepted: English, Japanese, Korean, ChineseSC, ChineseTC "
                + "(or en / jp / ko / zh-hans / zh-hant). 'In Falsus' ships story translations for English, "
                + "Japanese, Simplified Chinese and Traditional Chinese; Korean falls back to English in the game data.");
            _rememberEntry = Config.Bind(SectionLanguage, "RememberSelection", true,
                "Remember the story language selected with the hotkey and re-apply it on the next launch.");
            _wheelAdvanceEntry = Config.Bind(SectionScroll, "WheelDownAdvances", true,
                "Mouse wheel down advances the story, like a left click (drives the scene's own input trigger through StoryScene._dp).");
            _rightClickEntry = Config.Bind(SectionScroll, "RightClickClosesLog", true,
                "Right click closes the story history (LOG) panel while it is open, like its quit button.");
            _wheelOpenLogEntry = Config.Bind(SectionScroll, "WheelUpOpensLog", true,
                "Mouse wheel up opens the story history (LOG) panel, like clicking the LOG button.");
            _visibilityEntry = Config.Bind(SectionLanguage, "ManageRendererVisibility", false,
                "Also hide the renderer sets of the other languages after switching. The set for the "
                + "selected language is always activated; enable this only if leftover text from another "
                + "language remains visible.");
            _verboseEntry = Config.Bind("Debug", "VerboseLogging", false,
                "Log every resolved story string id and every applied text update.");
            _refreshPhoneEntry = Config.Bind("Advanced", "RefreshPhoneChat", true,
                "Re-translate an already visible phone chat panel when the language changes. "
                + "Turn off if it turns out to be involved in a crash.");
            _refreshLogEntry = Config.Bind("Advanced", "RefreshOpenLog", true,
                "Re-translate an already open LOG panel when the language changes.");

            ParseHotkey(_hotkeyEntry.Value);
            ParseLanguages(_orderEntry.Value);

            // A remembered name counts only if it is still in LanguageOrder, compared
            // case-insensitively. For example, a saved "japanese" with the default order gives
            // _index 2, so the next press moves on to ChineseTC.
            if (_rememberEntry.Value)
            {
                var saved = RememberedLanguage.Load();
                if (saved != null)
                {
                    int match = Languages.FindIndex(l => string.Equals(l.Name, saved, StringComparison.OrdinalIgnoreCase));
                    if (match >= 0)
                    {
                        _index = match;
                        _pendingRestore = (int)Languages[match].Localization;
                    }
                }
            }

            _log.LogInfo($"InFalsusAdvVN {Version} loaded. Hotkey = {_hotkey} (story mode only), "
                + $"languages = {string.Join(", ", Languages.ConvertAll(l => l.Name))}");

            // If this fails, _controller can stay null, and the patch then treats every hook as a
            // no-op.
            ResolveBindings();
            StoryLocalizationPatch.Install(_controller, m => _log.LogInfo(m));
            WheelListener.SetLog(m => _log.LogInfo(m));
            InjectTickBehaviour();

            if (_pendingRestore != 0)
            {
                StoryLocalization = _pendingRestore;
                _log.LogInfo($"Restored remembered story language: {DescribeLocalization(_pendingRestore)}");
                _pendingRestore = 0;
            }

            // Read straight from Str.Strings, without the controller, so it is logged even when
            // binding failed.
            _log.LogInfo($"Game localization currently = {DescribeLocalization(ProbeLocalization())} "
                + "(the mod never changes it; only story text is overridden).");
        }

        /// <summary>
        /// The managed type must be registered with IL2CPP before AddComponent can create it.
        /// DontDestroyOnLoad and HideAndDontSave keep the object alive and hidden across scene
        /// loads, so the tick keeps running.
        /// </summary>
        private static void InjectTickBehaviour()
        {
            try
            {
                ClassInjector.RegisterTypeInIl2Cpp<HotkeyBehaviour>();
                var go = new GameObject("InFalsusAdvVN.Hotkey");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideAndDontSave;
                go.AddComponent<HotkeyBehaviour>();
                _log.LogInfo("Hotkey behaviour injected.");
            }
            catch (Exception e)
            {
                _log.LogError($"Could not inject the hotkey behaviour: {e}");
                _faulted = true;
            }
        }

        private static void ResolveBindings()
        {
            try
            {
                _bindings = GameBindings.Resolve(m => _log.LogInfo(m), _verboseEntry.Value);
                _controller = new StoryTextController(
                    _bindings,
                    _visibilityEntry.Value,
                    m => _log.LogInfo(m),
                    m => { if (_verboseEntry.Value) _log.LogInfo("[debug] " + m); });

                // Ready false marks the mod faulted, so the hotkey, wheel and right-click handling
                // never run.
                if (!_bindings.Ready)
                {
                    _faulted = true;
                    _log.LogError("InFalsusAdvVN could not bind to the game's localization API; hotkey disabled.");
                }
                else
                {
                    _log.LogInfo("InFalsusAdvVN bindings resolved.");
                }
            }
            catch (Exception e)
            {
                _faulted = true;
                _log.LogError($"Binding resolution threw: {e}");
            }
        }

        /// <summary>
        /// Called from patch code, which can run when no log exists yet, hence the null-conditional
        /// call.
        /// </summary>
        internal static void ReportPatchError(Exception e)
        {
            _faulted = true;
            _log?.LogError("Story patch failed and is now disabled: " + e);
        }

        // ------------------------------------------------------------------
        // Frame tick
        // ------------------------------------------------------------------

        internal static void OnFrame()
        {
            if (_faulted || _controller == null)
                return;

            try
            {
                _frame++;

                // Picks up a language change made inside the game's options menu so the
                // mod stops overriding it (and re-follows it afterwards).
                if (_frame % 30 == 0)
                    TrackGameLanguage();

                // The countdown still ticks when the scene is gone or the story language was
                // cleared; it just skips the prepare call.
                if (_enforceFrames > 0)
                {
                    _enforceFrames--;
                    if (_activeScene != null && StoryLocalization != 0)
                        _controller.PrepareRendererSet(_activeScene.Pointer, StoryLocalization, false);
                }

                // Returns only after the renderer countdown, so a missing keyboard does not stop
                // that enforcement.
                var keyboard = UnityEngine.InputSystem.Keyboard.current;
                if (keyboard == null)
                    return;

                var key = keyboard[_hotkey];
                bool pressed = key != null && key.isPressed;
                // Fires only on the released-to-pressed transition; releasing the key re-arms it.
                if (pressed && !_hotkeyHeld)
                {
                    _hotkeyHeld = true;
                    HandleHotkey();
                }
                else if (!pressed)
                {
                    _hotkeyHeld = false;
                }
            }
            catch (Exception e)
            {
                _faulted = true;
                _log.LogError("Hotkey handling failed and is now disabled: " + e);
            }
        }

        /// <summary>
        /// Unlike OnFrame, an exception here is only logged and does not set _faulted.
        /// </summary>
        internal static void OnLateFrame()
        {
            if (_faulted || _controller == null)
                return;

            try
            {
                PollMouseWheel();
                PollRightClick();
            }
            catch (Exception e)
            {
                _log.LogError("Late wheel poll failed: " + e);
            }
        }

        /// <summary>
        /// Acts only while a StoryScene exists. It advances the cycle, pins the new language,
        /// restarts the renderer countdown, saves the choice, then refreshes the line, speaker
        /// name, LOG panel and phone chat in that order, with a Step marker after each.
        /// </summary>
        private static void HandleHotkey()
        {
            var scene = FindStoryScene();
            if (scene == null)
                return;   // Languages only functions during a story (visual-novel) scene.

            _activeScene = scene;
            nint scenePtr = scene.Pointer;

            // On the first press the index is aligned with the game's current language, so the
            // press moves to the next entry. For example, with the game in English and the default
            // order, the index becomes 0 and the press selects ChineseSC. If the game language is
            // not in the list, the index stays -1 and the press selects entry 0.
            if (_index < 0)
                SyncIndexWithGame();

            _index = (_index + 1) % Languages.Count;
            var option = Languages[_index];
            int target = (int)option.Localization;

            // Setting this makes the next hooked story calls resolve text in the new language; the
            // refreshes below cover what is already on screen.
            StoryLocalization = target;
            _enforceFrames = RendererEnforceFrames;
            _log.LogInfo($"Story language -> {option.Name}");

            if (_rememberEntry.Value)
                RememberedLanguage.Save(option.Name);
            if (_verboseEntry.Value)
                _log.LogInfo("[debug] " + _controller.DescribeScene(scenePtr));

            // Explicit refresh: re-resolve the currently visible line.
            RefreshCurrentLine(scenePtr, target, "hotkey");

            Step("line refresh");
            if (_controller.RefreshSpeakerName(scenePtr, target))
                _log.LogInfo("Speaker name refreshed.");
            Step("speaker name");

            // An already open log / phone chat panel keeps its old localized text; a language
            // change with the panel up should show the new language.
            if (_refreshLogEntry.Value)
                _controller.RefreshOpenLog(scenePtr);
            Step("log refresh");

            if (_refreshPhoneEntry.Value)
                _controller.RefreshOpenPhoneChat();
            Step("phone chat refresh");
        }

        /// <summary>Verbose progress marker so a native crash can be pinned to a step.</summary>
        private static void Step(string name)
        {
            if (_verboseEntry != null && _verboseEntry.Value)
                _log.LogInfo("[debug] step: " + name + " ok");
        }

        /// <summary>
        /// Reads the id of the line now shown, looks up its text in the target localization and
        /// writes it back through the controller. An empty id or empty text logs a message and
        /// writes nothing. The "no line yet" message appears only for the hotkey reason.
        /// </summary>
        private static void RefreshCurrentLine(nint scenePtr, int localization, string reason)
        {
            _refreshing = true;
            try
            {
                string id = _controller.ReadCurrentStoryStringId(scenePtr);
                if (string.IsNullOrEmpty(id))
                {
                    if (reason == "hotkey")
                        _log.LogInfo("No story line is registered on screen yet; the change applies from the next line.");
                    return;
                }

                _log.LogInfo($"Refreshing line '{id}' ({reason}) -> {DescribeLocalization(localization)}...");

                string text = _controller.LookupTranslation(id, localization);
                if (string.IsNullOrEmpty(text))
                {
                    _log.LogWarning($"No {DescribeLocalization(localization)} text for this line in the game data.");
                    return;
                }
                if (_verboseEntry.Value)
                    _log.LogInfo($"[debug] resolved {text.Length} chars: {text}");

                bool any = _controller.ReapplyVisible(scenePtr, text, localization);
                _log.LogInfo(any
                    ? "On-screen text refreshed."
                    : "Text resolved but nothing was written to the screen (see log).");
            }
            finally
            {
                _refreshing = false;
            }
        }

        /// <summary>
        /// Drops the mod's story language when the player changes language inside the game's options menu,
        /// so story text follows the game setting again.
        /// </summary>
        private static void TrackGameLanguage()
        {
            int current = _controller.GameLocalization;
            if (current == 0)
                return;

            if (_lastGameLocalization < 0)
            {
                _lastGameLocalization = current;
                return;
            }
            if (current == _lastGameLocalization)
                return;

            _lastGameLocalization = current;
            if (StoryLocalization != 0)
            {
                StoryLocalization = 0;
                _log.LogInfo($"Game language changed to {DescribeLocalization(current)}; story text follows the game setting again.");
            }
        }

        // ------------------------------------------------------------------
        // Scroll and right click
        // ------------------------------------------------------------------

        private static void PollMouseWheel()
        {
            if (_faulted || _controller == null)
                return;

            // Every ~60 frames, while a story is active and the injected listener is not in,
            // retry the late install from our own update thread.
            if (!WheelListener.Installed && (_frame % 60) == 0 && FindStoryScene() != null)
                WheelListener.InstallLate();

            if (!_wheelAdvanceEntry.Value && !_wheelOpenLogEntry.Value)
                return;

            // Layered reader: the injected listener's edge first, then the legacy
            // UnityEngine.Input.mouseScrollDelta, then Mouse.scroll polled over every device.
            float dy = ReadWheelDelta(out int devices, out string report);

            // Example: readings -1, -1, 0, -1 over four frames give two advances, on the first and
            // the fourth frame.
            if (dy == 0f)
            {
                _wheelLatched = false;
                return;
            }
            if (_wheelLatched)
                return;
            _wheelLatched = true;

            if (_wheelReportCount < 25)
            {
                _wheelReportCount++;
                _log.LogInfo($"[debug] wheel delta={dy} devices={devices} {report}");
            }

            var scene = FindStoryScene();
            if (scene == null)
                return;

            nint scenePtr = scene.Pointer;
            if (_controller.IsLogOpen(scenePtr))
                return;   // the LOG panel scrolls its own content, like the game

            if (dy < 0f && _wheelAdvanceEntry.Value)
            {
                Step("wheel: advance begin");
                if (_controller.AdvanceStory(scenePtr))
                    _log.LogInfo("Wheel down -> next line.");
                Step("wheel: advance done");
            }
            else if (dy > 0f && _wheelOpenLogEntry.Value)
            {
                Step("wheel: open log begin");
                if (_controller.OpenLog(scenePtr))
                    _log.LogInfo("Wheel up -> LOG panel.");
                Step("wheel: open log done");
            }
        }

        /// <summary>
        /// Right click closes the story LOG panel, like its quit button does.
        /// </summary>
        private static void PollRightClick()
        {
            if (_faulted || _controller == null || _rightClickEntry == null || !_rightClickEntry.Value)
                return;

            // Input System device edge, always tried.
            bool deviceEdge = false;
            try
            {
                var mouse = UnityEngine.InputSystem.Mouse.current;
                deviceEdge = mouse != null && mouse.rightButton != null
                             && mouse.rightButton.wasPressedThisFrame;
            }
            catch { }

            // Event-driven edge from the injected listener.
            int eventEdges = WheelListener.ConsumeRightClicks();

            if (!deviceEdge && eventEdges == 0)
                return;

            if (_verboseEntry != null && _verboseEntry.Value)
                _log.LogInfo($"[debug] right click: deviceEdge={deviceEdge} eventEdges={eventEdges}");

            var scene = FindStoryScene();
            if (scene == null)
                return;

            nint scenePtr = scene.Pointer;
            bool logOpen = _controller.IsLogOpen(scenePtr);
            if (_verboseEntry != null && _verboseEntry.Value)
                _log.LogInfo($"[debug] right click: logOpen={logOpen}");
            if (!logOpen)
                return;   // nothing to close

            bool closed = _controller.CloseLog(scenePtr);
            if (_verboseEntry != null && _verboseEntry.Value)
                _log.LogInfo($"[debug] right click: CloseLog={closed}");
            if (closed)
                _log.LogInfo("Right click -> LOG panel closed.");
        }

        /// <summary>
        /// Returns the wheel delta from the injected listener, the legacy axis or the polled
        /// mice, in that order.
        /// </summary>
        private static float ReadWheelDelta(out int devices, out string report)
        {
            devices = 0;
            report = "";

            // 1) Event-driven edge from the injected listener.
            float delta = WheelListener.Consume();
            if (delta != 0f)
            {
                report = $"[event={delta}]";
                return delta;
            }

            // 2) Legacy axis
            try
            {
                float legacy = UnityEngine.Input.mouseScrollDelta.y;
                if (legacy != 0f)
                {
                    report = $"[legacy={legacy}]";
                    return legacy;
                }
            }
            catch { }

            // 3) Input System polled
            float fallback = 0f;
            try
            {
                var list = UnityEngine.InputSystem.InputDevice.all;
                devices = list.Count;
                for (int i = 0; i < list.Count; i++)
                {
                    var device = list[i];
                    if (device == null)
                        continue;
                    var mouse = device.TryCast<UnityEngine.InputSystem.Mouse>();
                    if (mouse == null || mouse.scroll == null)
                        continue;
                    float v = mouse.scroll.ReadValue().y;
                    if (report.Length < 200)
                        report += $"[{i}:{mouse.name}={v}]";
                    if (v != 0f && fallback == 0f)
                        fallback = v;
                }
            }
            catch { }

            return fallback;
        }

        /// <summary>
        /// Searches the loaded objects for a StoryScene. Null, here or from any exception, is what
        /// every caller treats as "not in story mode".
        /// </summary>
        private static StoryScene FindStoryScene()
        {
            try
            {
                var found = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<StoryScene>());
                if (found == null)
                    return null;
                return found.TryCast<StoryScene>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Leaves -1 when the game's language is not in the cycle.
        /// </summary>
        private static void SyncIndexWithGame()
        {
            int current = _controller.GameLocalization;
            int match = Languages.FindIndex(l => (int)l.Localization == current);
            _index = match >= 0 ? match : -1;
        }

        /// <summary>
        /// Returns 0 when the class or field lookup gives a zero pointer, or when anything throws.
        /// </summary>
        private static int ProbeLocalization()
        {
            try
            {
                nint cls = Il2.FindClass("Str", "Strings");
                if (cls == IntPtr.Zero)
                    return 0;
                nint field = Il2.Field(cls, "targetLocalization");
                return field == IntPtr.Zero ? 0 : GameBindings.CurrentLocalization(field);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Values outside the enum print with their number, such as Unknown(9).
        /// </summary>
        private static string DescribeLocalization(int value)
        {
            return value switch
            {
                (int)Strings.Localization.Unset => "Unset",
                (int)Strings.Localization.English => "English",
                (int)Strings.Localization.Japanese => "Japanese",
                (int)Strings.Localization.Korean => "Korean",
                (int)Strings.Localization.ChineseTraditional => "Traditional Chinese",
                (int)Strings.Localization.ChineseSimplified => "Simplified Chinese",
                _ => $"Unknown({value})",
            };
        }

        /// <summary>
        /// Parses the Input System Key name without regard to case; as with any Enum.TryParse, a
        /// numeric string also parses. Anything else falls back to L.
        /// </summary>
        private static void ParseHotkey(string value)
        {
            if (Enum.TryParse<Key>(value, true, out var key))
            {
                _hotkey = key;
                return;
            }
            _hotkey = Key.L;
            _log.LogWarning($"Unknown hotkey '{value}'; falling back to L.");
        }

        /// <summary>
        /// Tokens may be separated by commas, semicolons or spaces. Unknown tokens are skipped, and
        /// a later token with an already listed Localization is dropped. For example, "en,
        /// English;jp" gives English, Japanese. An empty result becomes English, ChineseSC.
        /// </summary>
        private static void ParseLanguages(string value)
        {
            Languages.Clear();
            foreach (var token in value.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var option = LanguageOption.Parse(token);
                if (option == null)
                {
                    _log.LogWarning($"Ignoring unknown language '{token}'.");
                    continue;
                }
                if (!Languages.Exists(l => l.Localization == option.Localization))
                    Languages.Add(option);
            }

            if (Languages.Count == 0)
            {
                Languages.Add(LanguageOption.English);
                Languages.Add(LanguageOption.ChineseSC);
                _log.LogWarning("LanguageOrder was empty; defaulting to English, ChineseSC.");
            }
        }

        /// <summary>
        /// Pairs a display name with a game Localization. Name is what the log shows and what
        /// RememberedLanguage stores. Parse returns the shared static instances.
        /// </summary>
        internal sealed class LanguageOption
        {
            public static readonly LanguageOption English = new LanguageOption("English", Strings.Localization.English);
            public static readonly LanguageOption Japanese = new LanguageOption("Japanese", Strings.Localization.Japanese);
            public static readonly LanguageOption Korean = new LanguageOption("Korean", Strings.Localization.Korean);
            public static readonly LanguageOption ChineseSC = new LanguageOption("ChineseSC", Strings.Localization.ChineseSimplified);
            public static readonly LanguageOption ChineseTC = new LanguageOption("ChineseTC", Strings.Localization.ChineseTraditional);

            public LanguageOption(string name, Strings.Localization localization)
            {
                Name = name;
                Localization = localization;
            }

            public string Name { get; private set; }
            public Strings.Localization Localization { get; private set; }

            /// <summary>
            /// Matching is on the trimmed, lower-cased token, and null means the token is unknown.
            /// </summary>
            public static LanguageOption Parse(string value)
            {
                switch (value.Trim().ToLowerInvariant())
                {
                    case "en":
                    case "eng":
                    case "english":
                        return English;
                    case "jp":
                    case "ja":
                    case "jpn":
                    case "japanese":
                        return Japanese;
                    case "ko":
                    case "kr":
                    case "korean":
                        return Korean;
                    case "sc":
                    case "zh-hans":
                    case "zh_hans":
                    case "zhsc":
                    case "zh-cn":
                    case "simplified":
                    case "chinesesc":
                    case "chinesesimplified":
                        return ChineseSC;
                    case "tc":
                    case "zh-hant":
                    case "zh_hant":
                    case "zhtc":
                    case "zh-tw":
                    case "chinesetc":
                    case "traditional":
                    case "chinesetraditional":
                        return ChineseTC;
                    default:
                        return null;
                }
            }
        }
    }

    /// <summary>
    /// IL2CPP component that only drives the frame tick (no member resolution here).
    /// </summary>
    public sealed class HotkeyBehaviour : MonoBehaviour
    {
        public HotkeyBehaviour(IntPtr pointer) : base(pointer) { }

        private void Update()
        {
            Plugin.OnFrame();
        }

        private void LateUpdate()
        {
            Plugin.OnLateFrame();
        }
    }

    /// <summary>
    /// Stores the last selected language name in InFalsusAdvVN.last next to the plugin assembly, or
    /// in the current directory when that path is empty. Errors are swallowed: Save then does
    /// nothing and Load returns null, as it does for a missing file.
    /// </summary>
    internal static class RememberedLanguage
    {
        private static string Path
        {
            get
            {
                var dir = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                return System.IO.Path.Combine(string.IsNullOrEmpty(dir) ? "." : dir, "InFalsusAdvVN.last");
            }
        }

        public static void Save(string name)
        {
            try { System.IO.File.WriteAllText(Path, name); }
            catch { }
        }

        public static string Load()
        {
            try { return System.IO.File.Exists(Path) ? System.IO.File.ReadAllText(Path).Trim() : null; }
            catch { return null; }
        }
    }
}
