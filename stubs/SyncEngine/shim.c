/*
 * Stand-in for the native SyncML client engine "sysync_client_engine.dll" (here
 * libsysync_client_engine.so). The real engine cannot be had here, so this tiny shim exports the
 * engine's two entry points, ConnectEngineS and DisconnectEngine, and forwards them to the managed
 * stand-in engine SyncEngine.dll beside it (class SyncEngine.Engine) through Mono's embedding API.
 * The shim runs inside the caller's Mono, so that API is looked up in the running process; a
 * second runtime must never be loaded.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>

#define LOCERR_UNDEFINED 20999

typedef void *(*domain_get_f)(void);
typedef void *(*assembly_open_f)(void *domain, const char *path);
typedef void *(*get_image_f)(void *assembly);
typedef void *(*class_from_name_f)(void *image, const char *name_space, const char *name);
typedef void *(*method_from_name_f)(void *klass, const char *name, int param_count);
typedef void *(*runtime_invoke_f)(void *method, void *obj, void **params, void **exc);
typedef void *(*object_unbox_f)(void *obj);

/* Calls the static method SyncEngine.Engine.<name> with args (addresses of the values) and
   returns its ushort result, or LOCERR_UNDEFINED when the engine can't be reached or throws. */
static unsigned short call_engine(const char *name, int argc, void **args)
{
    domain_get_f domain_get = (domain_get_f)dlsym(RTLD_DEFAULT, "mono_domain_get");
    assembly_open_f assembly_open = (assembly_open_f)dlsym(RTLD_DEFAULT, "mono_domain_assembly_open");
    get_image_f get_image = (get_image_f)dlsym(RTLD_DEFAULT, "mono_assembly_get_image");
    class_from_name_f class_from_name = (class_from_name_f)dlsym(RTLD_DEFAULT, "mono_class_from_name");
    method_from_name_f method_from_name = (method_from_name_f)dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    runtime_invoke_f runtime_invoke = (runtime_invoke_f)dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    object_unbox_f object_unbox = (object_unbox_f)dlsym(RTLD_DEFAULT, "mono_object_unbox");
    Dl_info info;
    char path[4096];
    char *slash;
    void *assembly, *klass, *method, *result, *exc = NULL;

    if (!domain_get || !assembly_open || !get_image || !class_from_name || !method_from_name || !runtime_invoke || !object_unbox)
        return LOCERR_UNDEFINED;
    /* SyncEngine.dll lies in the folder of this library. */
    if (!dladdr((void *)&call_engine, &info) || strlen(info.dli_fname) + sizeof("SyncEngine.dll") > sizeof(path))
        return LOCERR_UNDEFINED;
    strcpy(path, info.dli_fname);
    slash = strrchr(path, '/');
    strcpy(slash ? slash + 1 : path, "SyncEngine.dll");

    assembly = assembly_open(domain_get(), path);
    if (!assembly)
        return LOCERR_UNDEFINED;
    klass = class_from_name(get_image(assembly), "SyncEngine", "Engine");
    method = klass ? method_from_name(klass, name, argc) : NULL;
    if (!method)
        return LOCERR_UNDEFINED;
    result = runtime_invoke(method, NULL, args, &exc);
    if (exc || !result)
        return LOCERR_UNDEFINED;
    return *(unsigned short *)object_unbox(result);
}

unsigned short ConnectEngineS(void *aCB, unsigned short aCallbackVersion, uint32_t *aEngVersion, uint32_t aPrgVersion, unsigned short aDebugFlags)
{
    void *args[] = { &aCB, &aCallbackVersion, aEngVersion, &aPrgVersion, &aDebugFlags };
    return call_engine("Connect", 5, args);
}

unsigned short DisconnectEngine(void *aCB)
{
    void *args[] = { &aCB };
    return call_engine("Disconnect", 1, args);
}
