/*
 * Reads and rewrites what the story scene shows by following raw IL2CPP pointers through the
 * offsets, classes and method handles held in GameBindings. LookupTranslation finds a string id's
 * text in the game's translation table, and RefreshSpeakerName and the phone-chat rewrite both
 * draw on it; ReapplyVisible writes text that the caller supplies. PrepareRendererSet chooses
 * which of the scene's three renderer sets is drawn, and SetOffset maps the five languages onto
 * those three sets. Every value-type argument for a runtime invoke goes through the one shared
 * _args buffer, so each caller writes its slot immediately before its invoke.
 */
using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Str;
using Str.Scripts.Localization;
using ifapp.Game.Scenes.Story;

namespace InFalsusAdvVN
{
    /// <summary>
    /// Reads and rewrites the story scene's text on raw IL2CPP pointers through the resolved bindings.
    /// </summary>
    internal sealed class StoryTextController
    {
        private readonly GameBindings _b;
        /// <summary>
        /// When true, PrepareRendererSet hides the sets that are not wanted even if the caller
        /// passes hideOthers as false.
        /// </summary>
        private readonly bool _manageVisibility;
        private readonly Action<string> _log;
        private readonly Action<string> _debug;

        // Value-type arguments for il2cpp_runtime_invoke: the value at 0, UpdateType (always 0) at 4.
        private readonly nint _args = Il2.Alloc(8);

        public StoryTextController(GameBindings bindings, bool manageVisibility, Action<string> log, Action<string> debug)
        {
            _b = bindings;
            _manageVisibility = manageVisibility;
            _log = log;
            _debug = debug;
        }

        public nint LocalizationField => _b.TargetLocalizationField;

        /// <summary>
        /// The game's own language setting, read from the static field behind LocalizationField.
        /// </summary>
        public int GameLocalization => GameBindings.CurrentLocalization(_b.TargetLocalizationField);

        public string ReadCurrentStoryStringId(nint scene) => Il2.ToManaged(GameBindings.ReadPtr(scene, _b.SceneTextIdOffset));

        /// <summary>The game data's text of a string id in one language; null when there is none.</summary>
        public string LookupTranslation(string id, int localization)
        {
            // Picks the StringMapping field that holds the requested language, so Korean reads
            // MappingKoreanOffset; any other value gives -1, and the method then returns null.
            int column = localization switch
            {
                (int)Strings.Localization.English => _b.MappingEnglishOffset,
                (int)Strings.Localization.Japanese => _b.MappingJapaneseOffset,
                (int)Strings.Localization.Korean => _b.MappingKoreanOffset,
                (int)Strings.Localization.ChineseTraditional => _b.MappingChineseTCOffset,
                (int)Strings.Localization.ChineseSimplified => _b.MappingChineseSCOffset,
                _ => -1,
            };
            // Without an active TranslationDetails object there is nothing to search, and the
            // method returns null.
            var details = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<TranslationDetails>());
            if (column < 0 || details == null)
                return null;

            nint rows = GameBindings.ReadPtr(details.Pointer, _b.TranslationsOffset);
            // A linear scan where the first row with a matching id wins; if no row matches, or the
            // matching row's column is null, the result is null.
            for (int i = 0; i < GameBindings.ArrayLength(rows); i++)
            {
                // StringMapping lies inline in the array; its field offsets count the 0x10 object header.
                nint row = rows + 0x20 + i * _b.MappingSize - 0x10;
                if (Il2.ToManaged(GameBindings.ReadPtr(row, _b.MappingIdOffset)) == id)
                    return Il2.ToManaged(GameBindings.ReadPtr(row, column));
            }
            return null;
        }

        /// <summary>Writes the text into the renderer set of the localization, keeping the revealed count.</summary>
        public bool ReapplyVisible(nint scene, string text, int localization)
        {
            nint set = GameBindings.ReadPtr(scene, SetOffset(localization));
            nint textBox = TextBox(scene);
            // The revealed count is read before the text is replaced and is written back to every
            // renderer, so a language switch keeps the line at the same point of its reveal.
            int shown = GameBindings.ReadInt(textBox, _b.DisplayCountOffset);
            nint value = Il2.NewString(text);
            nint dynamicString = Il2.ObjectNew(_b.DynamicStringClass);
            // SetText receives the unboxed data of this DynamicString rather than the string
            // itself, followed by the UpdateType slot at _args + 4.
            Il2.Invoke(_b.DynamicStringCtor, dynamicString, value);

            int count = GameBindings.ArrayLength(set);
            for (int i = 0; i < count; i++)
            {
                nint renderer = GameBindings.ArrayElement(set, i);
                Il2.Invoke(_b.SetTextMethod, renderer, Il2.ObjectUnbox(dynamicString), _args + 4);
                // The count is written on every pass because it shares _args with the zero passed
                // to SetText.
                Marshal.WriteInt32(_args, shown);
                Il2.Invoke(_b.SetMaxVisibleCharactersMethod, renderer, _args);
            }
            // The text box's current-text field now holds the new string, so later reads of the
            // box agree with what is drawn.
            if (textBox != nint.Zero)
                Marshal.WriteIntPtr(textBox, _b.CurrentTextOffset, value);
            _debug($"wrote {count} renderer(s), {shown} character(s) revealed");
            // False when the chosen set has no renderers.
            return count > 0;
        }

        /// <summary>
        /// Points the scene's drawn set at the localization's set and activates it; the other sets are
        /// hidden only with ManageRendererVisibility or hideOthers.
        /// </summary>
        public void PrepareRendererSet(nint scene, int localization, bool hideOthers)
        {
            int wanted = SetOffset(localization);
            nint set = GameBindings.ReadPtr(scene, wanted);
            // When the language's set is missing, the scene keeps drawing into its current set and
            // no visibility changes.
            if (set == nint.Zero)
                return;
            // Redirects the scene's drawn-set field, so the scene's later text updates land in the
            // chosen set.
            Marshal.WriteIntPtr(scene, _b.SceneTextBoxesOffset, set);
            foreach (int offset in new[] { _b.EnglishTextBoxesOffset, _b.JapaneseTextBoxesOffset, _b.ChineseTextBoxesOffset })
            {
                // With hideOthers and _manageVisibility both false, only the wanted set is
                // touched; for Japanese that means its renderers are switched on and the English
                // and Chinese sets are left as they are.
                if (offset != wanted && !hideOthers && !_manageVisibility)
                    continue;
                nint other = GameBindings.ReadPtr(scene, offset);
                for (int i = 0; i < GameBindings.ArrayLength(other); i++)
                    SetActive(Il2.Invoke(_b.GetGameObjectMethod, GameBindings.ArrayElement(other, i)), offset == wanted);
            }
        }

        public bool RefreshSpeakerName(nint scene, int localization)
        {
            string id = Il2.ToManaged(GameBindings.ReadPtr(TextBox(scene), _b.CharacterNameOffset));
            // An empty id, a missing translation or a missing name container all return false and
            // leave the shown name unchanged.
            string name = string.IsNullOrEmpty(id) ? null : LookupTranslation(id, localization);
            nint container = GameBindings.ReadPtr(scene, _b.SceneNameContainerOffset);
            if (string.IsNullOrEmpty(name) || container == nint.Zero)
                return false;
            Il2.Invoke(_b.NameContainerSetMethod, container, Il2.NewString(name));
            return true;
        }

        public bool IsLogOpen(nint scene)
        {
            nint log = GameBindings.ReadPtr(scene, _b.SceneChatLogOffset);
            if (log == nint.Zero)
                return false;
            nint gameObject = Il2.Invoke(_b.GetGameObjectMethod, log);
            // get_activeSelf returns a boxed bool; its first byte, after unboxing, is the flag.
            return Marshal.ReadByte(Il2.ObjectUnbox(Run(gameObject, "get_activeSelf"))) != 0;
        }

        /// <summary>As the LOG button: shows the panel and rebuilds its rows.</summary>
        public bool OpenLog(nint scene)
        {
            nint log = GameBindings.ReadPtr(scene, _b.SceneChatLogOffset);
            if (log == nint.Zero)
                return false;
            SetActive(Il2.Invoke(_b.GetGameObjectMethod, log), true);
            // Calls the panel's zero-parameter _aS method once the panel is active.
            Run(log, "_aS");
            return true;
        }

        /// <summary>As the LOG panel's quit button: hides it.</summary>
        public bool CloseLog(nint scene)
        {
            nint log = GameBindings.ReadPtr(scene, _b.SceneChatLogOffset);
            if (log == nint.Zero)
                return false;
            SetActive(Il2.Invoke(_b.GetGameObjectMethod, log), false);
            return true;
        }

        /// <summary>Rebuilds an open LOG panel; the patch pins the story language while it runs.</summary>
        public void RefreshOpenLog(nint scene)
        {
            if (!IsLogOpen(scene))
                return;
            Run(GameBindings.ReadPtr(scene, _b.SceneChatLogOffset), "_aS");
            _log("Open LOG panel refreshed.");
        }

        /// <summary>Rewrites the rows of a shown phone chat panel in the story language.</summary>
        public void RefreshOpenPhoneChat()
        {
            var phone = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<PhoneChatContainer>());
            if (phone == null)
                return;
            // The _entries offset is resolved by name from the panel's runtime class on every
            // call, not from GameBindings.
            nint entries = GameBindings.ReadPtr(phone.Pointer, Il2.FieldOffset(Il2.Field(Il2.ObjectClass(phone.Pointer), "_entries")));
            int count = GameBindings.ListCount(entries);
            for (int i = 0; i < count; i++)
            {
                // Only the first count slots, taken from the list's size, are visited, so spare
                // capacity in the backing array is skipped.
                nint entry = GameBindings.ArrayElement(GameBindings.ListItems(entries), i);
                nint texts = GameBindings.ReadPtr(entry, _b.EntryTextsOffset);
                // Slot 0 gets the translated sender name and slot 1 the translated message;
                // Rewrite leaves a slot alone when it has no renderer or no text.
                Rewrite(GameBindings.ArrayElement(texts, 0), GameBindings.ReadPtr(entry, _b.EntryNameOffset));
                Rewrite(GameBindings.ArrayElement(texts, 1), GameBindings.ReadPtr(entry, _b.EntryIdOffset));
            }
            _log($"Phone chat refreshed ({count} message(s)).");
        }

        /// <summary>Runs the scene's own input trigger, like a left click.</summary>
        public bool AdvanceStory(nint scene)
        {
            // Looks up the zero-parameter _dp method on the scene's runtime class; when it is
            // absent, nothing runs and the result is false.
            nint trigger = Il2.Method(Il2.ObjectClass(scene), "_dp", 0);
            if (trigger != nint.Zero)
                Il2.Invoke(trigger, scene);
            return trigger != nint.Zero;
        }

        public string DescribeScene(nint scene)
        {
            nint textBox = TextBox(scene);
            nint drawn = GameBindings.ReadPtr(scene, _b.SceneTextBoxesOffset);
            // Any drawn set that is neither the Japanese nor the Chinese one is reported as
            // English, which also covers Korean because it shares that set.
            string set = drawn == GameBindings.ReadPtr(scene, _b.JapaneseTextBoxesOffset) ? "Japanese"
                : drawn == GameBindings.ReadPtr(scene, _b.ChineseTextBoxesOffset) ? "Chinese" : "English";
            return $"scene: line '{ReadCurrentStoryStringId(scene)}', speaker '{Il2.ToManaged(GameBindings.ReadPtr(textBox, _b.CharacterNameOffset))}', "
                + $"revealed {GameBindings.ReadInt(textBox, _b.DisplayCountOffset)}, drawn in the {set} set, "
                + $"LOG {(IsLogOpen(scene) ? "open" : "closed")}";
        }

        /// <summary>
        /// The text box is reached in two steps: scene to state object, then state to text box.
        /// </summary>
        private nint TextBox(nint scene) => GameBindings.ReadPtr(GameBindings.ReadPtr(scene, _b.SceneStateOffset), _b.StateTextBoxOffset);

        // English and Korean draw in the English set, both Chinese in the Chinese set.
        private int SetOffset(int localization) => localization switch
        {
            (int)Strings.Localization.Japanese => _b.JapaneseTextBoxesOffset,
            (int)Strings.Localization.ChineseTraditional or (int)Strings.Localization.ChineseSimplified => _b.ChineseTextBoxesOffset,
            _ => _b.EnglishTextBoxesOffset,
        };

        private void SetActive(nint gameObject, bool active)
        {
            // The bool goes into the first slot of _args as a 32-bit 1 or 0.
            Marshal.WriteInt32(_args, active ? 1 : 0);
            Il2.Invoke(_b.SetActiveMethod, gameObject, _args);
        }

        private nint Run(nint obj, string method) => Il2.Invoke(Il2.Method(Il2.ObjectClass(obj), method, 0), obj);

        private void Rewrite(nint renderer, nint id)
        {
            // Uses the plug-in's story language rather than the game setting, so the phone panel
            // follows the story text.
            string text = LookupTranslation(Il2.ToManaged(id), Plugin.StoryLocalization);
            if (renderer != nint.Zero && !string.IsNullOrEmpty(text))
                Il2.Invoke(_b.SetTextNonLocalizedMethod, renderer, Il2.NewString(text), _args + 4);
        }
    }
}
