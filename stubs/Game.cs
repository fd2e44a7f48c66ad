// Stand-in for the game In Falsus: its classes as the plug-in binds them (registered in the native
// GameAssembly stand-in), the story scene, its command processor and the game's own string lookup.
// The host starts the game (InFalsusGame.Start), opens a story (StoryScene.Open) and sets the
// language setting (Strings.targetLocalization, the options menu).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using ifapp.Game;
using ifapp.Game.NovelEngine;
using ifapp.Game.Scenes;
using ifapp.Game.Scenes.Story;
using Str;
using Str.Scripts.Localization;
using UnityEngine;
using static Il2CppInterop.Runtime.IL2CPP;

namespace Str
{
    public static unsafe class Strings
    {
        public enum Localization
        {
            Unset = 0,
            English,
            Japanese,
            Korean,
            ChineseTraditional,
            ChineseSimplified,
        }

        internal static nint TargetField;
        internal static readonly string[] Columns = { "id", "english", "japanese", "korean", "chineseTC", "chineseSC" };

        public static Localization targetLocalization
        {
            get
            {
                Localization value;
                il2cpp_field_static_get_value(TargetField, &value);
                return value;
            }
            set => il2cpp_field_static_set_value(TargetField, &value);
        }

        // The text of a string id from the scene's TranslationDetails under targetLocalization; the id when none.
        internal static nint Resolve(nint id)
        {
            var details = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<TranslationDetails>());
            nint rows = Get(details.Pointer, "translations"), mapping = InFalsusGame.MappingClass;
            int size = ValueSize(mapping);
            for (int i = 0; i < Length(rows); i++)
            {
                nint row = rows + 0x20 + i * size - 0x10; // inline struct: field offsets count the object header
                if (Text(Marshal.ReadIntPtr(row, Offset(mapping, "id"))) != Text(id))
                    continue;
                nint text = Marshal.ReadIntPtr(row, Offset(mapping, Columns[Math.Max(1, (int)targetLocalization)]));
                return text != 0 ? text : id;
            }
            return id;
        }
    }
}

namespace Str.Scripts.Localization
{
    public sealed class TranslationDetails : MonoBehaviour
    {
        public TranslationDetails(IntPtr pointer) : base(pointer) { }
    }
}

namespace FastText
{
    public sealed class FastText : MonoBehaviour
    {
        public FastText(IntPtr pointer) : base(pointer) { }
    }
}

namespace ifapp.Game
{
    public static class InFalsusGame
    {
        internal static nint MappingClass, StoryStateClass, TextBoxStateClass, EntryClass, FastTextClass;

        static InFalsusGame()
        {
            const string Loc = "Str.Scripts.Localization", Story = "ifapp.Game.Scenes.Story", Texts = "FastText.FastText[]";
            nint core = stub_image("UnityEngine.CoreModule.dll"), game = stub_image("Assembly-CSharp.dll");

            Method(Class(core, "UnityEngine", "Component"), "get_gameObject",
                (obj, args) => UnityEngine.Object.Find<Component>(obj).gameObject.Pointer);
            nint gameObject = Il2CppClassPointerStore<GameObject>.NativeClassPtr = Class(core, "UnityEngine", "GameObject");
            Method(gameObject, "SetActive", (obj, args) => UnityEngine.Object.Find<GameObject>(obj).SetActive(Marshal.ReadByte(Arg(args, 0)) != 0), "System.Boolean");
            Method(gameObject, "get_activeSelf", (obj, args) =>
            {
                nint boxed = NewArray(0);
                Marshal.WriteByte(boxed, 0x10, (byte)(UnityEngine.Object.Find<GameObject>(obj).activeSelf ? 1 : 0));
                return boxed;
            });

            nint strings = Class(game, "Str", "Strings");
            stub_field(strings, "targetLocalization", "Str.Strings.Localization", 4, 1);
            Strings.TargetField = il2cpp_class_get_field_from_name(strings, "targetLocalization");
            MappingClass = Class(game, Loc, "StringMapping", Strings.Columns);
            nint dynamicString = Class(game, Loc, "DynamicString", "text");
            Method(dynamicString, ".ctor", (obj, args) => Set(obj, "text", Arg(args, 0)), "System.String");
            Il2CppClassPointerStore<TranslationDetails>.NativeClassPtr = Class(game, Loc, "TranslationDetails", "translations:" + Loc + ".StringMapping[]");

            FastTextClass = Il2CppClassPointerStore<FastText.FastText>.NativeClassPtr
                = Class(game, "FastText", "FastText", "_text", "_maxVisibleCharacters:System.Int32");
            Method(FastTextClass, "SetText", (obj, args) => throw new NotSupportedException("SetText(Key) is not modelled."), "Str.Strings.Key", "UpdateType");
            // args[0] points at the unboxed DynamicString, whose only field is its text.
            Method(FastTextClass, "SetText", (obj, args) => Set(obj, "_text", Marshal.ReadIntPtr(Arg(args, 0))), Loc + ".DynamicString", "UpdateType");
            Method(FastTextClass, "SetTextNonLocalized", (obj, args) => Set(obj, "_text", Arg(args, 0)), "System.String", "UpdateType");
            Method(FastTextClass, "SetMaxVisibleCharacters", (obj, args) => SetInt(obj, "_maxVisibleCharacters", Marshal.ReadInt32(Arg(args, 0))), "System.Int32");

            StoryStateClass = Class(game, Story, "StoryState", "textBox:" + Story + ".TextBoxState");
            TextBoxStateClass = Class(game, Story, "TextBoxState", "currentText", "displayCount:System.Int32", "characterName");
            EntryClass = Class(game, Story, "ChatLogEntry", "name", "texts:" + Texts, "id");
            nint names = Il2CppClassPointerStore<NameContainer>.NativeClassPtr = Class(game, Story, "NameContainer", "_name");
            Method(names, "Set", (obj, args) => Set(obj, "_name", Arg(args, 0)), "System.String");
            string entries = "_entries:System.Collections.Generic.List<" + Story + ".ChatLogEntry>";
            nint log = Il2CppClassPointerStore<ChatLogContainer>.NativeClassPtr = Class(game, Story, "ChatLogContainer", entries);
            Method(log, "_aS", (obj, args) => UnityEngine.Object.Find<ChatLogContainer>(obj)._aS());
            Il2CppClassPointerStore<PhoneChatContainer>.NativeClassPtr = Class(game, Story, "PhoneChatContainer", entries);

            nint scene = Il2CppClassPointerStore<StoryScene>.NativeClassPtr = Class(game, "ifapp.Game.Scenes", "StoryScene",
                "_state:" + Story + ".StoryState", "_textBoxes:" + Texts, "_textId", "englishTextBoxes:" + Texts,
                "japaneseTextBoxes:" + Texts, "chineseTextBoxes:" + Texts, "_nameContainer:" + Story + ".NameContainer",
                "_chatLog:" + Story + ".ChatLogContainer");
            Method(scene, "_jp", (obj, args) => UnityEngine.Object.Find<StoryScene>(obj)._jp());
            Method(scene, "_dp", (obj, args) => UnityEngine.Object.Find<StoryScene>(obj)._dp());
        }

        // A fresh game process: no objects, the language setting English.
        public static void Start()
        {
            Engine.Reset();
            Strings.targetLocalization = Strings.Localization.English;
        }
    }
}

namespace ifapp.Game.Scenes
{
    public sealed class StoryScene : MonoBehaviour
    {
        public StoryScene(IntPtr pointer) : base(pointer) { }

        public StoryCommandProcessor Processor { get; private set; }

        private nint TextBox => Get(Get(Pointer, "_state"), "textBox");
        private int LineLength => Text(TextBox, "currentText")?.Length ?? 0;

        private void Update() => _jp();

        // The render step: reveals one more character of the line.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _jp()
        {
            int shown = GetInt(TextBox, "displayCount");
            if (shown < LineLength)
                Reveal(shown + 1);
        }

        // The input trigger (a left click): reveals the whole line, or runs the next story command.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _dp()
        {
            if (GetInt(TextBox, "displayCount") < LineLength)
                Reveal(LineLength);
            else
                Processor.Next();
        }

        private void Reveal(int count)
        {
            SetInt(TextBox, "displayCount", count);
            nint set = Get(Pointer, "_textBoxes");
            for (int i = 0; i < Length(set); i++)
                SetInt(Element(set, i), "_maxVisibleCharacters", count);
        }

        // Loads the story scene: string table rows (id, English, Japanese, Korean, ChineseTC, ChineseSC)
        // and the story commands, the first of which runs at once.
        public static StoryScene Open(string[][] rows, params StoryCommand[] commands)
        {
            var details = new GameObject("TranslationDetails").AddComponent<TranslationDetails>();
            int size = ValueSize(InFalsusGame.MappingClass);
            nint table = NewArray(rows.Length, size);
            for (int i = 0; i < rows.Length; i++)
                for (int c = 0; c < Strings.Columns.Length; c++)
                    Marshal.WriteIntPtr(table + 0x20 + i * size - 0x10, Offset(InFalsusGame.MappingClass, Strings.Columns[c]), String(rows[i][c]));
            Set(details.Pointer, "translations", table);

            var scene = new GameObject("StoryScene").AddComponent<StoryScene>();
            nint state = il2cpp_object_new(InFalsusGame.StoryStateClass);
            Set(state, "textBox", il2cpp_object_new(InFalsusGame.TextBoxStateClass));
            Set(scene.Pointer, "_state", state);
            foreach (var set in new[] { "englishTextBoxes", "japaneseTextBoxes", "chineseTextBoxes" })
            {
                var renderer = new GameObject(set).AddComponent<FastText.FastText>();
                renderer.gameObject.SetActive(false);
                Set(scene.Pointer, set, ArrayOf(renderer.Pointer));
            }
            Set(scene.Pointer, "_textBoxes", Get(scene.Pointer, "englishTextBoxes"));
            Set(scene.Pointer, "_nameContainer", new GameObject("NameContainer").AddComponent<NameContainer>().Pointer);
            var log = new GameObject("ChatLog").AddComponent<ChatLogContainer>();
            var phone = new GameObject("PhoneChat").AddComponent<PhoneChatContainer>();
            foreach (var panel in new MonoBehaviour[] { log, phone })
            {
                Set(panel.Pointer, "_entries", NewList());
                panel.gameObject.SetActive(false);
            }
            Set(scene.Pointer, "_chatLog", log.Pointer);
            scene.Processor = new StoryCommandProcessor(scene, phone, commands);
            scene.Processor.Next();
            return scene;
        }
    }
}

namespace ifapp.Game.Scenes.Story
{
    public sealed class NameContainer : MonoBehaviour
    {
        public NameContainer(IntPtr pointer) : base(pointer) { }
    }

    public sealed class PhoneChatContainer : MonoBehaviour
    {
        public PhoneChatContainer(IntPtr pointer) : base(pointer) { }
    }

    // The LOG panel: open = its game object active.
    public sealed class ChatLogContainer : MonoBehaviour
    {
        public ChatLogContainer(IntPtr pointer) : base(pointer) { }

        // Rebuilds every row's texts from its ids under Strings.targetLocalization.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _aS()
        {
            nint entries = Get(Pointer, "_entries");
            for (int i = 0; i < Count(entries); i++)
                Fill(Item(entries, i));
        }

        internal static nint NewEntry(nint nameId, nint id)
        {
            nint entry = il2cpp_object_new(InFalsusGame.EntryClass);
            Set(entry, "name", nameId);
            Set(entry, "id", id);
            Set(entry, "texts", ArrayOf(il2cpp_object_new(InFalsusGame.FastTextClass), il2cpp_object_new(InFalsusGame.FastTextClass)));
            return entry;
        }

        internal static void Fill(nint entry)
        {
            Set(Element(Get(entry, "texts"), 0), "_text", Strings.Resolve(Get(entry, "name")));
            Set(Element(Get(entry, "texts"), 1), "_text", Strings.Resolve(Get(entry, "id")));
        }
    }
}

namespace ifapp.Game.NovelEngine
{
    // A line said by a speaker, or (Phone) a message from a sender in the phone chat.
    public sealed record StoryCommand(bool Phone, string SpeakerId, string TextId);

    public sealed class StoryCommandProcessor
    {
        private readonly StoryScene _scene;
        private readonly PhoneChatContainer _phone;
        private readonly Queue<StoryCommand> _commands;

        public StoryCommandProcessor(StoryScene scene, PhoneChatContainer phone, IEnumerable<StoryCommand> commands)
        {
            _scene = scene;
            _phone = phone;
            _commands = new Queue<StoryCommand>(commands);
        }

        // Runs the next story command; false at the end of the story.
        public bool Next()
        {
            if (!_commands.TryDequeue(out var command))
                return false;
            if (command.Phone)
                ProcessPhoneChatCommand(command.SpeakerId, command.TextId);
            else
                ProcessSayTextCommand(command.SpeakerId, command.TextId);
            return true;
        }

        // Resolves the line and speaker under Strings.targetLocalization once, draws the line in that
        // language's renderer set and adds it to the LOG.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessSayTextCommand(string speakerId, string textId)
        {
            nint scene = _scene.Pointer, box = Get(Get(scene, "_state"), "textBox");
            nint id = String(textId), speaker = String(speakerId), text = Strings.Resolve(id);
            var localization = Strings.targetLocalization;
            Set(scene, "_textId", id);
            Set(box, "currentText", text);
            SetInt(box, "displayCount", 0);
            Set(box, "characterName", speaker);
            nint set = Get(scene, localization == Strings.Localization.Japanese ? "japaneseTextBoxes"
                : localization >= Strings.Localization.ChineseTraditional ? "chineseTextBoxes" : "englishTextBoxes");
            Set(scene, "_textBoxes", set);
            for (int i = 0; i < Length(set); i++)
            {
                UnityEngine.Object.Find<Component>(Element(set, i)).gameObject.SetActive(true);
                Set(Element(set, i), "_text", text);
                SetInt(Element(set, i), "_maxVisibleCharacters", 0);
            }
            Set(Get(scene, "_nameContainer"), "_name", Strings.Resolve(speaker));
            var log = UnityEngine.Object.Find<ChatLogContainer>(Get(scene, "_chatLog"));
            Add(Get(log.Pointer, "_entries"), ChatLogContainer.NewEntry(speaker, id));
            log._aS();
        }

        // Adds a message row, resolved under Strings.targetLocalization, to the phone panel and shows it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessPhoneChatCommand(string senderId, string messageId)
        {
            nint entry = ChatLogContainer.NewEntry(String(senderId), String(messageId));
            ChatLogContainer.Fill(entry);
            Add(Get(_phone.Pointer, "_entries"), entry);
            _phone.gameObject.SetActive(true);
        }
    }
}
