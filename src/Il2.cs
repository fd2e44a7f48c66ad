/*
 * Wraps the IL2CPP runtime's C exports from GameAssembly so managed code can find loaded images,
 * classes, fields and methods by name, invoke methods, and move strings across the native
 * boundary. CacheImages reads the domain's assemblies once into a static image array that both
 * class lookups walk, and FindClassBySimpleName also memoizes its results, misses included, in a
 * dictionary. Strings go out through NewString, which copies UTF-16 code units into a temporary
 * native buffer, and come back through ToManaged. Invoke turns a reported IL2CPP exception into an
 * InvalidOperationException. None of the static caches are synchronized.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace InFalsusAdvVN
{
    // Minimal IL2CPP bindings against GameAssembly, used to discover game code (classes, fields, methods) at runtime.
    internal static class Il2
    {
        private const string Dll = "GameAssembly";
        private const CallingConvention Cc = CallingConvention.Cdecl;

        [DllImport(Dll, EntryPoint = "il2cpp_domain_get", CallingConvention = Cc)] private static extern nint DomainGet();
        /// <summary>
        /// The count of assembly pointers in the returned native array comes back through size.
        /// </summary>
        [DllImport(Dll, EntryPoint = "il2cpp_domain_get_assemblies", CallingConvention = Cc)] private static extern nint DomainGetAssemblies(nint domain, ref uint size);
        [DllImport(Dll, EntryPoint = "il2cpp_assembly_get_image", CallingConvention = Cc)] private static extern nint AssemblyGetImage(nint assembly);
        [DllImport(Dll, EntryPoint = "il2cpp_image_get_name", CallingConvention = Cc)] private static extern nint ImageGetName(nint image);
        [DllImport(Dll, EntryPoint = "il2cpp_class_from_name", CallingConvention = Cc)] private static extern nint ClassFromName(nint image, string namespaze, string name);
        [DllImport(Dll, EntryPoint = "il2cpp_image_get_class_count", CallingConvention = Cc)] private static extern uint ImageGetClassCount(nint image);
        [DllImport(Dll, EntryPoint = "il2cpp_image_get_class", CallingConvention = Cc)] private static extern nint ImageGetClass(nint image, int index);
        [DllImport(Dll, EntryPoint = "il2cpp_class_get_name", CallingConvention = Cc)] private static extern nint ClassGetName(nint klass);
        [DllImport(Dll, EntryPoint = "il2cpp_class_get_namespace", CallingConvention = Cc)] private static extern nint ClassGetNamespace(nint klass);
        [DllImport(Dll, EntryPoint = "il2cpp_class_value_size", CallingConvention = Cc)] private static extern uint ClassValueSize(nint klass, out uint align);
        /// <summary>
        /// The iter argument carries the enumeration position between calls: it starts at zero, and
        /// the runtime advances it until the call returns zero.
        /// </summary>
        [DllImport(Dll, EntryPoint = "il2cpp_class_get_fields", CallingConvention = Cc)] private static extern nint ClassGetFields(nint klass, out nint iter);
        [DllImport(Dll, EntryPoint = "il2cpp_class_get_field_from_name", CallingConvention = Cc)] private static extern nint ClassGetFieldFromName(nint klass, string name);
        [DllImport(Dll, EntryPoint = "il2cpp_field_get_name", CallingConvention = Cc)] private static extern nint FieldGetName(nint field);
        [DllImport(Dll, EntryPoint = "il2cpp_field_get_offset", CallingConvention = Cc)] private static extern int FieldGetOffset(nint field);
        [DllImport(Dll, EntryPoint = "il2cpp_field_get_type", CallingConvention = Cc)] private static extern nint FieldGetType(nint field);
        [DllImport(Dll, EntryPoint = "il2cpp_type_get_name", CallingConvention = Cc)] private static extern nint TypeGetName(nint type);
        [DllImport(Dll, EntryPoint = "il2cpp_class_get_method_from_name", CallingConvention = Cc)] private static extern nint ClassGetMethodFromName(nint klass, string name, int argCount);
        [DllImport(Dll, EntryPoint = "il2cpp_class_get_methods", CallingConvention = Cc)] private static extern nint ClassGetMethods(nint klass, out nint iter);
        [DllImport(Dll, EntryPoint = "il2cpp_method_get_name", CallingConvention = Cc)] private static extern nint MethodGetName(nint method);
        [DllImport(Dll, EntryPoint = "il2cpp_method_get_param_count", CallingConvention = Cc)] private static extern int MethodGetParamCount(nint method);
        [DllImport(Dll, EntryPoint = "il2cpp_method_get_param", CallingConvention = Cc)] private static extern nint MethodGetParam(nint method, int index);
        [DllImport(Dll, EntryPoint = "il2cpp_object_get_class", CallingConvention = Cc)] internal static extern nint ObjectGetClass(nint obj);
        /// <summary>
        /// The parameters array is marshaled as a pointer to its first element, so each entry
        /// reaches the runtime as one raw pointer argument.
        /// </summary>
        [DllImport(Dll, EntryPoint = "il2cpp_runtime_invoke", CallingConvention = Cc)] private static extern nint RuntimeInvoke(nint method, nint obj, nint[] parameters, out nint exception);
        [DllImport(Dll, EntryPoint = "il2cpp_object_new", CallingConvention = Cc)] internal static extern nint ObjectNew(nint klass);
        [DllImport(Dll, EntryPoint = "il2cpp_object_unbox", CallingConvention = Cc)] internal static extern nint ObjectUnbox(nint obj);
        [DllImport(Dll, EntryPoint = "il2cpp_string_new_utf16", CallingConvention = Cc)] private static extern nint StringNewUtf16(nint text, int length);
        [DllImport(Dll, EntryPoint = "il2cpp_string_length", CallingConvention = Cc)] internal static extern int StringLength(nint value);
        [DllImport(Dll, EntryPoint = "il2cpp_string_chars", CallingConvention = Cc)] internal static extern nint StringChars(nint value);
        [DllImport(Dll, EntryPoint = "il2cpp_gchandle_new", CallingConvention = Cc)] private static extern uint GcHandleNew(nint obj, bool pinned);
        [DllImport(Dll, EntryPoint = "il2cpp_gchandle_free", CallingConvention = Cc)] private static extern void GcHandleFree(uint handle);
        [DllImport(Dll, EntryPoint = "il2cpp_field_get_value", CallingConvention = Cc)] private static extern void FieldGetValue(nint obj, nint field, nint value);
        [DllImport(Dll, EntryPoint = "il2cpp_field_static_get_value", CallingConvention = Cc)] internal static extern void FieldStaticGetValue(nint field, nint value);
        [DllImport(Dll, EntryPoint = "il2cpp_field_static_set_value", CallingConvention = Cc)] internal static extern void FieldStaticSetValue(nint field, nint value);

        /// <summary>
        /// A zero pointer maps to null; any other pointer is read as ANSI bytes up to the first
        /// zero byte.
        /// </summary>
        public static string? ReadAnsi(nint p) => p == nint.Zero ? null : Marshal.PtrToStringAnsi(p);

        /// <summary>
        /// Names are stored in the same order as _images, so index i names image i; the list stays
        /// empty until CacheImages has run.
        /// </summary>
        public static IReadOnlyList<string> ImageNames { get; private set; } = Array.Empty<string>();
        private static nint[]? _images;

        public static void CacheImages()
        {
            // Only the first successful call enumerates the domain, so assemblies loaded
            // afterwards are not picked up by either lookup.
            if (_images != null) return;
            nint domain = DomainGet();
            uint count = 0;
            nint assemblies = DomainGetAssemblies(domain, ref count);
            var images = new nint[(int)count];
            var names = new List<string?>((int)count);
            for (uint i = 0; i < count; i++)
            {
                // Entry i lies at byte offset i times the pointer size; with 8-byte pointers,
                // entry 3 is read at offset 24.
                nint image = AssemblyGetImage(Marshal.ReadIntPtr(assemblies, (int)i * nint.Size));
                images[i] = image;
                // An image whose name pointer is zero adds a null entry, which the null-forgiving
                // assignment below lets into the list.
                names.Add(ReadAnsi(ImageGetName(image)));
            }
            // The cache is assigned only after the loop finishes, so an exception partway through
            // leaves _images null and the next call starts over.
            _images = images;
            ImageNames = names!;
        }

        /// <summary>
        /// Keys are compared ordinally and case-sensitively, and a zero value records a name that
        /// was searched for and not found.
        /// </summary>
        private static readonly Dictionary<string, nint> SimpleNameCache = new(StringComparer.Ordinal);

        // Walks every loaded image and returns the first class with the given simple name.
        public static nint FindClassBySimpleName(string simpleName)
        {
            // A cached zero is returned just like a hit, so repeated lookups of a missing name
            // skip the full scan.
            if (SimpleNameCache.TryGetValue(simpleName, out nint cached)) return cached;
            CacheImages();
            foreach (nint image in _images!)
            {
                uint classCount = ImageGetClassCount(image);
                // The scan runs in image order and then by class index, and the first match wins;
                // the same simple name in two namespaces resolves to whichever comes first.
                for (int i = 0; i < classCount; i++)
                {
                    nint klass = ImageGetClass(image, i);
                    if (klass == nint.Zero) continue;
                    if (ReadAnsi(ClassGetName(klass)) != simpleName) continue;
                    SimpleNameCache[simpleName] = klass;
                    return klass;
                }
            }
            SimpleNameCache[simpleName] = nint.Zero;
            return nint.Zero;
        }

        // Returns the class with the given namespace and name from the first loaded image that has it.
        public static nint FindClass(string namespaze, string name)
        {
            // Unlike the simple-name lookup, this result is not cached, so each call queries the
            // images again.
            CacheImages();
            foreach (nint image in _images!)
            {
                nint klass = ClassFromName(image, namespaze, name);
                if (klass != nint.Zero) return klass;
            }
            return nint.Zero;
        }

        // Picks an overload by the type name of its first parameter.
        public static nint MethodByFirstParam(nint klass, string name, string paramType)
        {
            nint iter = nint.Zero, method;
            // The method pointer and the iterator are reassigned on every pass, and a zero method
            // ends the scan.
            while ((method = ClassGetMethods(klass, out iter)) != nint.Zero)
            {
                // The && chain checks ParamCount before ParamTypeName is asked for index 0, so
                // parameterless overloads are never queried; the type name must match paramType
                // exactly.
                if (ReadAnsi(MethodGetName(method)) == name && ParamCount(method) > 0 && ParamTypeName(method, 0) == paramType)
                    return method;
            }
            return nint.Zero;
        }

        // il2cpp_runtime_invoke; an IL2CPP exception is rethrown as a managed one.
        public static nint Invoke(nint method, nint obj, params nint[] args)
        {
            // Only the presence of an exception object is checked; its contents are not read, so
            // the thrown message names just the method.
            nint result = RuntimeInvoke(method, obj, args, out nint exception);
            if (exception != nint.Zero)
                throw new InvalidOperationException($"IL2CPP exception in {ReadAnsi(MethodGetName(method))}.");
            return result;
        }

        public static string ClassName(nint klass)
        {
            // A zero class yields a readable placeholder instead of a native call on a null
            // pointer.
            if (klass == nint.Zero) return "<null>";
            string? ns = ReadAnsi(ClassGetNamespace(klass));
            string? name = ReadAnsi(ClassGetName(klass));
            // Namespace "A.B" with name "C" gives "A.B.C", an empty namespace with "C" gives "C",
            // and a null namespace with a null name gives "?".
            return string.IsNullOrEmpty(ns) ? name ?? "?" : ns + "." + name;
        }

        public static string? TypeName(nint type) => ReadAnsi(TypeGetName(type));

        public static int ValueSize(nint klass)
        {
            if (klass == nint.Zero) return 0;
            // The alignment output is discarded; only the size is returned.
            return (int)ClassValueSize(klass, out _);
        }

        public static int ParamCount(nint method) => MethodGetParamCount(method);
        public static string? ParamTypeName(nint method, int index) => TypeName(MethodGetParam(method, index));

        /// <summary>
        /// The zero check keeps a null object pointer from reaching the runtime.
        /// </summary>
        public static nint ObjectClass(nint obj) => obj == nint.Zero ? nint.Zero : ObjectGetClass(obj);

        public static int FieldOffset(nint field) => FieldGetOffset(field);
        public static nint Field(nint klass, string name) => ClassGetFieldFromName(klass, name);
        public static nint Method(nint klass, string name, int argCount) => ClassGetMethodFromName(klass, name, argCount);

        public static nint NewString(string value)
        {
            if (value == null) return nint.Zero;
            int length = value.Length;
            // Two bytes are allocated per UTF-16 code unit, so "ab" takes 4 bytes; an empty string
            // still gets 1 byte, so the allocation is never zero-sized.
            nint buffer = Marshal.AllocHGlobal(length == 0 ? 1 : length * 2);
            try
            {
                for (int i = 0; i < length; i++)
                    Marshal.WriteInt16(buffer, i * 2, (short)value[i]);
                // The finally block frees the buffer whether the runtime call returns or throws.
                return StringNewUtf16(buffer, length);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        public static string? ToManaged(nint il2cppString)
        {
            if (il2cppString == nint.Zero) return null;
            int length = StringLength(il2cppString);
            // The length is counted in UTF-16 code units, and PtrToStringUni copies exactly that
            // many, so the copy does not stop at a terminator.
            return length <= 0 ? string.Empty : Marshal.PtrToStringUni(StringChars(il2cppString), length);
        }

        /// <summary>
        /// The handle is created with pinned set to false, and the returned handle is the value
        /// Unpin expects.
        /// </summary>
        public static uint Pin(nint obj) => GcHandleNew(obj, false);
        /// <summary>
        /// A zero handle is ignored, so a failed or unset Pin result can be passed here without a
        /// native call.
        /// </summary>
        public static void Unpin(uint handle) { if (handle != 0) GcHandleFree(handle); }

        public static unsafe nint Alloc(int bytes)
        {
            // The memory comes from AllocHGlobal and is zeroed but never freed here, so releasing
            // it with Marshal.FreeHGlobal falls to the caller.
            nint p = Marshal.AllocHGlobal(bytes);
            new Span<byte>(p.ToPointer(), bytes).Clear();
            return p;
        }
    }
}
