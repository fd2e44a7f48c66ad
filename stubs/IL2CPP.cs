// Stand-in for Il2CppInterop's IL2CPP class (the il2cpp_* calls), and the managed half of the
// GameAssembly stand-in: it registers the class model in the native runtime and runs its methods.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime
{
    public static unsafe class IL2CPP
    {
        private const string Dll = "GameAssembly";

        [DllImport(Dll)] public static extern nint il2cpp_object_new(nint klass);
        [DllImport(Dll)] public static extern nint il2cpp_object_get_class(nint obj);
        [DllImport(Dll)] public static extern nint il2cpp_class_get_field_from_name(nint klass, string name);
        [DllImport(Dll)] private static extern int il2cpp_field_get_offset(nint field);
        [DllImport(Dll)] private static extern uint il2cpp_class_value_size(nint klass, out uint align);
        [DllImport(Dll)] private static extern nint il2cpp_string_new_utf16(char* text, int length);
        [DllImport(Dll)] public static extern void il2cpp_field_static_get_value(nint field, void* value);
        [DllImport(Dll)] public static extern void il2cpp_field_static_set_value(nint field, void* value);
        [DllImport(Dll)] private static extern void stub_set_invoke(delegate* unmanaged[Cdecl]<int, nint, nint, nint*, nint> callback);
        [DllImport(Dll)] public static extern nint stub_image(string name);
        [DllImport(Dll)] private static extern nint stub_class(nint image, string ns, string name);
        [DllImport(Dll)] public static extern int stub_field(nint klass, string name, string type, int size, int isStatic);
        [DllImport(Dll)] private static extern void stub_method(nint klass, string name, int id, int argc, string param0, string param1);

        private static readonly List<Func<nint, nint, nint>> Methods = new();

        static IL2CPP() => stub_set_invoke(&Invoke);

        // il2cpp_runtime_invoke lands here; a managed exception becomes the IL2CPP exception object.
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static nint Invoke(int id, nint obj, nint args, nint* exception)
        {
            // The exception slot gets an IL2CPP string that holds only the message, whereas the
            // real il2cpp_runtime_invoke stores an exception object there; the call then returns
            // 0.
            try
            {
                return Methods[id](obj, args);
            }
            catch (Exception e)
            {
                *exception = String(e.Message);
                return 0;
            }
        }

        // "name:Type" fields ("name" alone is a System.String); Int32 and Boolean take 4 bytes, the rest 8.
        public static nint Class(nint image, string ns, string name, params string[] fields)
        {
            nint klass = stub_class(image, ns, name);
            foreach (var field in fields)
            {
                var parts = field.Split(':');
                string type = parts.Length > 1 ? parts[1] : "System.String";
                // A System.Boolean field is given 4 bytes here, whereas IL2CPP lays out a bool
                // field in 1 byte.
                stub_field(klass, parts[0], type, type is "System.Int32" or "System.Boolean" ? 4 : 8, 0);
            }
            return klass;
        }

        public static void Method(nint klass, string name, Func<nint, nint, nint> run, params string[] parameters)
        {
            stub_method(klass, name, Methods.Count, parameters.Length, parameters.Length > 0 ? parameters[0] : null,
                parameters.Length > 1 ? parameters[1] : null);
            Methods.Add(run);
        }

        public static void Method(nint klass, string name, Action<nint, nint> run, params string[] parameters)
            => Method(klass, name, (obj, args) => { run(obj, args); return 0; }, parameters);

        public static nint Arg(nint args, int index) => Marshal.ReadIntPtr(args, index * 8);
        public static int Offset(nint klass, string field) => il2cpp_field_get_offset(il2cpp_class_get_field_from_name(klass, field));
        public static int ValueSize(nint klass) => (int)il2cpp_class_value_size(klass, out _);
        private static int OffsetIn(nint obj, string field) => Offset(il2cpp_object_get_class(obj), field);
        public static nint Get(nint obj, string field) => Marshal.ReadIntPtr(obj, OffsetIn(obj, field));
        public static void Set(nint obj, string field, nint value) => Marshal.WriteIntPtr(obj, OffsetIn(obj, field), value);
        public static int GetInt(nint obj, string field) => Marshal.ReadInt32(obj, OffsetIn(obj, field));
        public static void SetInt(nint obj, string field, int value) => Marshal.WriteInt32(obj, OffsetIn(obj, field), value);
        public static string Text(nint obj, string field) => Text(Get(obj, field));

        public static nint String(string value)
        {
            fixed (char* chars = value)
                return value == null ? 0 : il2cpp_string_new_utf16(chars, value.Length);
        }

        public static string Text(nint s) => s == 0 ? null : new string((char*)(s + 0x14), 0, *(int*)(s + 0x10));

        // Arrays: length at 0x18, elements inline from 0x20.
        public static nint NewArray(int length, int elementSize = 8)
        {
            // The header, including the class pointer, stays zero, whereas a real IL2CPP array
            // carries its class there; the memory also comes from the native heap rather than the
            // garbage-collected one.
            nint array = Marshal.AllocHGlobal(0x20 + length * elementSize);
            new Span<byte>((void*)array, 0x20 + length * elementSize).Clear();
            *(int*)(array + 0x18) = length;
            return array;
        }

        public static nint ArrayOf(params nint[] items)
        {
            nint array = NewArray(items.Length);
            Marshal.Copy(items, 0, array + 0x20, items.Length);
            return array;
        }

        public static int Length(nint array) => array == 0 ? 0 : *(int*)(array + 0x18);
        public static nint Element(nint array, int index) => *(nint*)(array + 0x20 + index * 8);

        // List<T>: _items at 0x10, _size at 0x18.
        public static nint NewList() => NewArray(0); // a zeroed 0x20-byte object
        public static int Count(nint list) => *(int*)(list + 0x18);
        public static nint Item(nint list, int index) => Element(*(nint*)(list + 0x10), index);

        /// <summary>
        /// This leaves _version unchanged, unlike List&lt;T&gt;.Add, which increments it.
        /// </summary>
        public static void Add(nint list, nint item)
        {
            nint items = *(nint*)(list + 0x10);
            int count = Count(list);
            if (count == Length(items))
            {
                nint grown = NewArray(Math.Max(4, count * 2));
                for (int i = 0; i < count; i++)
                    *(nint*)(grown + 0x20 + i * 8) = Element(items, i);
                *(nint*)(list + 0x10) = items = grown;
            }
            *(nint*)(items + 0x20 + count * 8) = item;
            *(int*)(list + 0x18) = count + 1;
        }
    }
}
