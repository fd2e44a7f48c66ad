/* Stand-in for GameAssembly, the game's native IL2CPP runtime (built into libGameAssembly.so).
   Exports the il2cpp_* functions src/Il2.cs imports over a small class model that the managed
   stand-in (stubs/IL2CPP.cs) registers at start through the stub_* functions. Objects: class at 0,
   fields from 0x10; strings: length at 0x10, UTF-16 from 0x14. Methods run through one managed
   callback. There is no GC: nothing is freed and gchandles are plain numbers. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { const char *name, *type; int offset, size; char value[8]; } Field;
typedef struct { const char *name, *params[2]; int argc, id; } Method;
typedef struct { const char *ns, *name; int size, nfields, nmethods; Field fields[12]; Method methods[8]; } Class;
typedef struct { const char *name; int count; Class *classes[24]; } Image;

static Image images[4];
static Image *assemblies[4];
static uint32_t nimages, handles;
static intptr_t (*invoke)(int id, void *obj, void **params, void **exc);

static const char *dup(const char *s) { return s ? strdup(s) : 0; }

static void *next(char *first, int count, size_t size, void **iter)
{
    char *p = *iter ? (char *)*iter + size : first;
    return p < first + count * size ? (*iter = p) : 0;
}

void *il2cpp_domain_get(void) { return images; }
Image **il2cpp_domain_get_assemblies(void *domain, uint32_t *size) { *size = nimages; return assemblies; }
Image *il2cpp_assembly_get_image(Image *assembly) { return assembly; }
const char *il2cpp_image_get_name(Image *image) { return image->name; }
uint32_t il2cpp_image_get_class_count(Image *image) { return image->count; }
Class *il2cpp_image_get_class(Image *image, int index) { return image->classes[index]; }
const char *il2cpp_class_get_name(Class *klass) { return klass->name; }
const char *il2cpp_class_get_namespace(Class *klass) { return klass->ns; }
uint32_t il2cpp_class_value_size(Class *klass, uint32_t *align) { *align = 8; return klass->size - 0x10; }
Field *il2cpp_class_get_fields(Class *klass, void **iter) { return next((char *)klass->fields, klass->nfields, sizeof(Field), iter); }
Method *il2cpp_class_get_methods(Class *klass, void **iter) { return next((char *)klass->methods, klass->nmethods, sizeof(Method), iter); }
const char *il2cpp_field_get_name(Field *field) { return field->name; }
int il2cpp_field_get_offset(Field *field) { return field->offset; }
const char *il2cpp_field_get_type(Field *field) { return field->type; }
const char *il2cpp_type_get_name(const char *type) { return type; }
const char *il2cpp_method_get_name(Method *method) { return method->name; }
int il2cpp_method_get_param_count(Method *method) { return method->argc; }
const char *il2cpp_method_get_param(Method *method, int index) { return index < method->argc ? method->params[index] : 0; }
Class *il2cpp_object_get_class(Class **obj) { return *obj; }
char *il2cpp_object_unbox(char *obj) { return obj + 0x10; }
int il2cpp_string_length(char *s) { return *(int *)(s + 0x10); }
char *il2cpp_string_chars(char *s) { return s + 0x14; }
uint32_t il2cpp_gchandle_new(void *obj, int pinned) { return ++handles; }
void il2cpp_gchandle_free(uint32_t handle) { }
void il2cpp_field_get_value(char *obj, Field *field, void *value) { memcpy(value, obj + field->offset, field->size); }
void il2cpp_field_static_get_value(Field *field, void *value) { memcpy(value, field->value, field->size); }
void il2cpp_field_static_set_value(Field *field, void *value) { memcpy(field->value, value, field->size); }

Class *il2cpp_class_from_name(Image *image, const char *ns, const char *name)
{
    for (int i = 0; i < image->count; i++)
        if (!strcmp(image->classes[i]->ns, ns) && !strcmp(image->classes[i]->name, name))
            return image->classes[i];
    return 0;
}

Field *il2cpp_class_get_field_from_name(Class *klass, const char *name)
{
    for (int i = 0; i < klass->nfields; i++)
        if (!strcmp(klass->fields[i].name, name))
            return &klass->fields[i];
    return 0;
}

Method *il2cpp_class_get_method_from_name(Class *klass, const char *name, int argc)
{
    for (int i = 0; i < klass->nmethods; i++)
        if (!strcmp(klass->methods[i].name, name) && (argc < 0 || klass->methods[i].argc == argc))
            return &klass->methods[i];
    return 0;
}

void *il2cpp_object_new(Class *klass)
{
    Class **obj = calloc(1, klass->size);
    *obj = klass;
    return obj;
}

char *il2cpp_string_new_utf16(const uint16_t *text, int length)
{
    char *s = calloc(1, 0x16 + 2 * length);
    *(int *)(s + 0x10) = length;
    memcpy(s + 0x14, text, 2 * length);
    return s;
}

void *il2cpp_runtime_invoke(Method *method, void *obj, void **params, void **exc)
{
    *exc = 0;
    return (void *)invoke(method->id, obj, params, exc);
}

/* Registration, called by the managed stand-in. */
void stub_set_invoke(void *callback) { invoke = callback; }

Image *stub_image(const char *name)
{
    for (uint32_t i = 0; i < nimages; i++)
        if (!strcmp(images[i].name, name))
            return &images[i];
    images[nimages].name = dup(name);
    assemblies[nimages] = &images[nimages];
    return &images[nimages++];
}

Class *stub_class(Image *image, const char *ns, const char *name)
{
    Class *klass = calloc(1, sizeof(Class));
    klass->ns = dup(ns);
    klass->name = dup(name);
    klass->size = 0x10;
    return image->classes[image->count++] = klass;
}

/* Every instance field takes an 8-byte slot; a static one keeps its value in the field itself. */
int stub_field(Class *klass, const char *name, const char *type, int size, int is_static)
{
    Field *field = &klass->fields[klass->nfields++];
    field->name = dup(name);
    field->type = dup(type);
    field->size = size;
    if (!is_static)
    {
        field->offset = klass->size;
        klass->size += 8;
    }
    return field->offset;
}

void stub_method(Class *klass, const char *name, int id, int argc, const char *param0, const char *param1)
{
    Method *method = &klass->methods[klass->nmethods++];
    method->name = dup(name);
    method->id = id;
    method->argc = argc;
    method->params[0] = dup(param0);
    method->params[1] = dup(param1);
}
