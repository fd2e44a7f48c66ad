/*
 * Looks up the game's IL2CPP classes, field offsets and methods for localization, story scenes,
 * chat logs and text widgets, and stores the handles in one GameBindings instance. Resolve counts
 * every failed lookup, so Ready is true only when nothing was missing. A missing entry is left as
 * zero, or -1 for an offset. Static helpers then read pointers, ints, IL2CPP arrays and List<T>
 * internals from raw object memory at those offsets, and return zero when the object is null.
 * SetLocalization and CurrentLocalization write and read the static targetLocalization field
 * through a temporary native int buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace InFalsusAdvVN
{
    internal sealed class GameBindings
    {
        public nint StringsClass;
        public nint TargetLocalizationField;
        public nint DynamicStringClass;
        public int DynamicStringSize;
        public nint DynamicStringCtor;

        public nint TranslationDetailsClass;
        public int TranslationsOffset;

        public nint StringMappingClass;
        public int MappingSize;
        public int MappingIdOffset, MappingEnglishOffset, MappingJapaneseOffset, MappingKoreanOffset, MappingChineseTCOffset, MappingChineseSCOffset;

        public nint StoryStateClass;
        public int StateTextBoxOffset;
        public nint TextBoxStateClass;
        public int CurrentTextOffset, DisplayCountOffset, CharacterNameOffset;

        public nint StorySceneClass;
        public int SceneStateOffset, SceneTextBoxesOffset, SceneTextIdOffset;
        public int EnglishTextBoxesOffset, JapaneseTextBoxesOffset, ChineseTextBoxesOffset, SceneNameContainerOffset, SceneChatLogOffset;

        public nint ChatLogEntryClass;
        public int EntryNameOffset, EntryTextsOffset, EntryIdOffset;

        public nint NameContainerClass;
        public nint NameContainerSetMethod;

        public nint FastTextClass;
        public nint SetTextMethod;
        public nint SetTextNonLocalizedMethod;
        public nint SetMaxVisibleCharactersMethod;
        public nint GetGameObjectMethod;
        public nint SetActiveMethod;

        /// <summary>
        /// Set once, at the end of Resolve, by comparing the miss counter with zero.
        /// </summary>
        public bool Ready { get; private set; }

        /// <summary>
        /// Binds the game classes, fields and methods the story text code uses; logs each one it cannot find.
        /// </summary>
        public static GameBindings Resolve(Action<string> log, bool verbose)
        {
            const string Loc = "Str.Scripts.Localization", Story = "ifapp.Game.Scenes.Story";
            var b = new GameBindings();
            // Incremented only inside Need, so every failed lookup that reaches Need counts once
            // toward Ready.
            int missing = 0;

            // Returns its input unchanged so lookups can be wrapped inline. A failure is always
            // logged; a success is logged only when verbose is set.
            nint Need(nint found, string what)
            {
                if (found == nint.Zero)
                {
                    missing++;
                    log($"InFalsusAdvVN: {what} not found in the game.");
                }
                else if (verbose)
                {
                    log($"[debug] bound {what}");
                }
                return found;
            }
            nint Class(string ns, string name) => Need(Il2.FindClass(ns, name), ns + "." + name);
            // When the class itself was not found, this returns zero without calling Need. A
            // missing class is therefore logged and counted once by Class, not again for each of
            // its members.
            nint Member(nint klass, string name, Func<nint, nint> find)
                => klass == nint.Zero ? nint.Zero : Need(find(klass), Il2.ClassName(klass) + "." + name);
            nint Method(nint klass, string name, int argCount) => Member(klass, name, k => Il2.Method(k, name, argCount));
            // Like Member, a missing class gives -1 without a second count. A missing field on a
            // found class gives -1 and is counted through Need with a zero handle.
            int Offset(nint klass, string name)
            {
                int offset = klass == nint.Zero ? -1 : OffsetOf(klass, name);
                if (klass != nint.Zero && offset < 0)
                    Need(nint.Zero, Il2.ClassName(klass) + "." + name);
                return offset;
            }

            b.StringsClass = Class("Str", "Strings");
            b.TargetLocalizationField = Member(b.StringsClass, "targetLocalization", k => Il2.Field(k, "targetLocalization"));
            b.DynamicStringClass = Class(Loc, "DynamicString");
            b.DynamicStringSize = Il2.ValueSize(b.DynamicStringClass);
            b.DynamicStringCtor = Method(b.DynamicStringClass, ".ctor", 1);

            b.TranslationDetailsClass = Class(Loc, "TranslationDetails");
            b.TranslationsOffset = Offset(b.TranslationDetailsClass, "translations");
            b.StringMappingClass = Class(Loc, "StringMapping");
            b.MappingSize = Il2.ValueSize(b.StringMappingClass);
            b.MappingIdOffset = Offset(b.StringMappingClass, "id");
            b.MappingEnglishOffset = Offset(b.StringMappingClass, "english");
            b.MappingJapaneseOffset = Offset(b.StringMappingClass, "japanese");
            b.MappingKoreanOffset = Offset(b.StringMappingClass, "korean");
            b.MappingChineseTCOffset = Offset(b.StringMappingClass, "chineseTC");
            b.MappingChineseSCOffset = Offset(b.StringMappingClass, "chineseSC");

            b.StoryStateClass = Class(Story, "StoryState");
            b.StateTextBoxOffset = Offset(b.StoryStateClass, "textBox");
            b.TextBoxStateClass = Class(Story, "TextBoxState");
            b.CurrentTextOffset = Offset(b.TextBoxStateClass, "currentText");
            b.DisplayCountOffset = Offset(b.TextBoxStateClass, "displayCount");
            b.CharacterNameOffset = Offset(b.TextBoxStateClass, "characterName");

            b.StorySceneClass = Class("ifapp.Game.Scenes", "StoryScene");
            b.SceneStateOffset = Offset(b.StorySceneClass, "_state");
            b.SceneTextBoxesOffset = Offset(b.StorySceneClass, "_textBoxes");
            b.SceneTextIdOffset = Offset(b.StorySceneClass, "_textId");
            b.EnglishTextBoxesOffset = Offset(b.StorySceneClass, "englishTextBoxes");
            b.JapaneseTextBoxesOffset = Offset(b.StorySceneClass, "japaneseTextBoxes");
            b.ChineseTextBoxesOffset = Offset(b.StorySceneClass, "chineseTextBoxes");
            b.SceneNameContainerOffset = Offset(b.StorySceneClass, "_nameContainer");
            b.SceneChatLogOffset = Offset(b.StorySceneClass, "_chatLog");

            b.ChatLogEntryClass = Class(Story, "ChatLogEntry");
            b.EntryNameOffset = Offset(b.ChatLogEntryClass, "name");
            b.EntryTextsOffset = Offset(b.ChatLogEntryClass, "texts");
            b.EntryIdOffset = Offset(b.ChatLogEntryClass, "id");

            b.NameContainerClass = Class(Story, "NameContainer");
            b.NameContainerSetMethod = Method(b.NameContainerClass, "Set", 1);

            b.FastTextClass = Class("FastText", "FastText");
            // SetText is chosen by the full name of its first parameter type, Loc +
            // ".DynamicString", rather than by argument count as the other methods are.
            b.SetTextMethod = Member(b.FastTextClass, "SetText(DynamicString)", k => Il2.MethodByFirstParam(k, "SetText", Loc + ".DynamicString"));
            b.SetTextNonLocalizedMethod = Method(b.FastTextClass, "SetTextNonLocalized", 2);
            b.SetMaxVisibleCharactersMethod = Method(b.FastTextClass, "SetMaxVisibleCharacters", 1);
            // The Component and GameObject class handles are not stored, but a failure to find
            // them still counts toward missing.
            b.GetGameObjectMethod = Method(Class("UnityEngine", "Component"), "get_gameObject", 0);
            b.SetActiveMethod = Method(Class("UnityEngine", "GameObject"), "SetActive", 1);

            b.Ready = missing == 0;
            return b;
        }

        private static int OffsetOf(nint klass, string fieldName)
        {
            nint field = Il2.Field(klass, fieldName);
            // -1 is the "no such field" marker that Offset and ReadPtr test for.
            return field != nint.Zero ? Il2.FieldOffset(field) : -1;
        }

        public static nint ReadPtr(nint obj, int offset)
        {
            // offset <= 0 rejects the -1 marker and also offset 0. Both return zero, the same
            // result as a null object.
            if (obj == nint.Zero || offset <= 0) return nint.Zero;
            return Marshal.ReadIntPtr(obj, offset);
        }

        public static int ReadInt(nint obj, int offset)
        {
            // Only obj is checked here, not offset. A null object reads as 0, which cannot be told
            // apart from a stored zero.
            return obj == nint.Zero ? 0 : Marshal.ReadInt32(obj, offset);
        }

        // Il2CppArray layout: length at 0x18, elements from 0x20.
        public static int ArrayLength(nint array)
        {
            // The length is read as a 32-bit int at 0x18.
            return array == nint.Zero ? 0 : Marshal.ReadInt32(array, 0x18);
        }

        public static nint ArrayElement(nint array, int index)
        {
            // The index is not checked against ArrayLength, so callers must keep 0 <= index <
            // length. For example, index 2 on a 64-bit process reads at 0x20 + 2 * 8 = 0x30.
            return array == nint.Zero ? nint.Zero : Marshal.ReadIntPtr(array, 0x20 + index * nint.Size);
        }

        // List<T> layout: _items array at 0x10, _size at 0x18. Reading _items directly dodges the
        // enumerator's concurrent-modification check, so a live game list can be walked without exceptions.
        public static nint ListItems(nint list) => ReadPtr(list, 0x10);
        /// <summary>
        /// _size is the number of live entries, while the _items array can be longer (its
        /// capacity). Loops should stop at ListCount, not at ArrayLength of ListItems.
        /// </summary>
        public static int ListCount(nint list) => ReadInt(list, 0x18);

        public static void SetLocalization(nint targetLocalizationField, int value)
        {
            // An unresolved field handle makes this a no-op.
            if (targetLocalizationField == nint.Zero) return;
            // The value is passed to the runtime by pointer, so it is staged in native memory. The
            // finally block frees the buffer even if setting the field throws.
            nint buffer = Il2.Alloc(sizeof(int));
            try
            {
                Marshal.WriteInt32(buffer, value);
                Il2.FieldStaticSetValue(targetLocalizationField, buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public static int CurrentLocalization(nint targetLocalizationField)
        {
            nint buffer = Il2.Alloc(sizeof(int));
            try
            {
                // The runtime copies the static field's int into the buffer, which is read before
                // being freed.
                Il2.FieldStaticGetValue(targetLocalizationField, buffer);
                return Marshal.ReadInt32(buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
