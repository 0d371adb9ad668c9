using System;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1 {
    /// <summary>
    /// The last call found by findNextActiveCall; -1 before the first search, so it starts at call 0.
    /// </summary>
    internal static int fi = -1;
    // Per-process start-up done (gi), native start-up done (gp), the C runtime to shut down (gm), the
    // default appdomain initialized (gg), and the count of domains that loaded the module (gj).
    internal static bool gi;
    internal static bool gp;
    internal static bool gm;
    internal static bool gg;
    internal static int gj;
    internal static __scrt_native_startup_state __scrt_current_native_startup_state;
    /// <summary>
    /// The reason of the native DLL entry while the module is inside it (0 or 1); above 1 outside it.
    /// </summary>
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;
    // The process exit list: its two encoded ends and its size in entries.
    internal static unsafe void* gz;
    internal static unsafe void* hd;
    internal static uint ha;

    /// <summary>
    /// The module's start: loading the class runs the language support's start-up.
    /// </summary>
    [SecuritySafeCritical]
    static unsafe Module1()
    {
        b.LanguageSupport support;
        constructLanguageSupport(&support);
        try
        {
            initializeLanguageSupport(&support);
        }
        finally
        {
            destroyLanguageSupport(&support);
        }
    }

    [SecurityCritical]
    internal unsafe static void jk(b.LanguageSupport* support)
    {
        setMessage((bi*) support, "The C++ module failed to load during vtable initialization.\n");
        // No vtables need fixing up in this module.
        vtablesProgress = b.Progress.Finished;
        initializeDefaultDomain(support);
        setMessage((bi*) support, "The C++ module failed to load during native initialization.\n");
        nativeProgress = b.Progress.Started;
        if (it() && !gp)
        {
            // No native initializers run between the two states in this module.
            __scrt_current_native_startup_state = __scrt_native_startup_state.initializing;
            __scrt_current_native_startup_state = __scrt_native_startup_state.initialized;
            gp = true;
            gm = true;
        }
        nativeProgress = b.Progress.Finished;
        setMessage((bi*) support, "The C++ module failed to load during process initialization.\n");
        perProcessProgress = b.Progress.Started;
        if (ir() && !gi)
        {
            _initatexit_m();
            gi = true;
        }
        perProcessProgress = b.Progress.Finished;
        setMessage((bi*) support, "The C++ module failed to load during appdomain initialization.\n");
        appDomainProgress = b.Progress.Started;
        _initatexit_app_domain();
        initFlag = true;
        appDomainProgress = b.Progress.Finished;
        registerUnloadEvents(support);
        moduleLoaded = 1;
    }

    internal static bool ir() => true;

    internal static bool it() => true;

    [SecuritySafeCritical]
    internal unsafe static void iw()
    {
        if (isStartupRequired())
            doNothing(null);
        gg = true;
    }

    [SecurityCritical]
    internal unsafe static void jn()
    {
        if (gi || gp)
            onNativeExit(null);
    }

    [SecurityCritical]
    internal unsafe static void _exit_callback() => runExitList(ref gz, ref hd);

    [SecurityCritical]
    internal unsafe static void _app_exit_callback() => runExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);

    /// <summary>
    /// Calls an exit list's entries last first, frees the list and releases its lock reference.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void runExitList(ref void* begin, ref void* end)
    {
        if (begin == null)
            return;
        void** first = (void**) DecodePointer(begin);
        void** last = (void**) DecodePointer(end);
        while (--last >= first)
            ((delegate*<void>) *last)();
        Marshal.FreeHGlobal(new IntPtr(first));
        begin = end = null;
        releaseLockReference();
    }

    [SecurityCritical]
    internal unsafe static void ka(object value)
    {
        if (lockHandle == null)
            lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
        else
        {
            GCHandle handle = (GCHandle) getLockObject();
            handle.Target = value;
        }
    }

    [SecurityCritical]
    internal static object kb()
    {
        ValueType handle = getLockObject();
        return handle == null ? null : ((GCHandle) handle).Target;
    }

    [SecurityCritical]
    internal unsafe static void kc()
    {
        ValueType handle = getLockObject();
        if (handle == null)
            return;
        ((GCHandle) handle).Free();
        lockHandle = null;
    }

    internal unsafe static void ib(std.av* str, bool built, uint newSize)
    {
        uint* fields = (uint*) str;
        if (built && 15U < fields[5])
            deallocateBytes(*(sbyte**) str, fields[5] + 1U);
        fields[5] = 15U;
        fields[4] = newSize;
        ((sbyte*) str)[newSize] = 0;
    }

    internal unsafe static std.av* ic(std.av* str, sbyte* text, uint length)
    {
        uint* fields = (uint*) str;
        sbyte* buffer = 15U < fields[5] ? *(sbyte**) str : (sbyte*) str;
        if (fields[5] < length)
        {
            // Blocks of 4096 bytes or more are aligned, as deallocateBytes expects of them.
            sbyte* block = allocateBytes(length + 1U, null, true);
            if (15U < fields[5])
                deallocateBytes(buffer, fields[5] + 1U);
            *(sbyte**) str = buffer = block;
            fields[5] = length;
        }
        Buffer.MemoryCopy(text, buffer, length, length);
        buffer[length] = 0;
        fields[4] = length;
        return str;
    }

    internal static int app_destroy() => pjsua_destroy();
}
