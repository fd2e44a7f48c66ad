using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Str.Scripts.Localization;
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

        public bool Ready { get; private set; }

        private static int OffsetOf(nint klass, string fieldName)
        {
            nint field = Il2.Field(klass, fieldName);
            return field != nint.Zero ? Il2.FieldOffset(field) : -1;
        }

        public static nint ReadPtr(nint obj, int offset)
        {
            if (obj == nint.Zero || offset <= 0) return nint.Zero;
            return Marshal.ReadIntPtr(obj, offset);
        }

        public static int ReadInt(nint obj, int offset)
        {
            return obj == nint.Zero ? 0 : Marshal.ReadInt32(obj, offset);
        }

        // Il2CppArray layout: length at 0x18, elements from 0x20.
        public static int ArrayLength(nint array)
        {
            return array == nint.Zero ? 0 : Marshal.ReadInt32(array, 0x18);
        }

        public static nint ArrayElement(nint array, int index)
        {
            return array == nint.Zero ? nint.Zero : Marshal.ReadIntPtr(array, 0x20 + index * nint.Size);
        }

        // List<T> layout: _items array at 0x10, _size at 0x18. Reading _items directly dodges the
        // enumerator's concurrent-modification check, so a live game list can be walked without exceptions.
        public static nint ListItems(nint list) => ReadPtr(list, 0x10);
        public static int ListCount(nint list) => ReadInt(list, 0x18);

        public static void SetLocalization(nint targetLocalizationField, int value)
        {
            if (targetLocalizationField == nint.Zero) return;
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
