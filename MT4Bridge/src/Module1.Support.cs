// The C++ runtime's module load and unload support that Module1 calls, under the short names that
// the code uses; the module initializer at the end starts the load when the assembly loads.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace b
{
    internal struct LanguageSupport
    {
        // First, so that a LanguageSupport* is also a d*.
        internal d message;
    }

    internal class Progress
    {
        internal enum State
        {
            Uninitialized,
            Started,
            Completed
        }
    }

    /// <summary>
    /// Its type names this module for getThisModuleHandle.
    /// </summary>
    internal class ThisModule
    {
    }
}

/// <summary>
/// Holds the handle of the message that a failed load reports.
/// </summary>
internal struct d
{
    internal int handle;
}

internal enum __enative_startup_state
{
    __uninitialized,
    __initializing,
    __initialized
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

internal unsafe partial class Module1
{
    // Per-process part initialized.
    internal static bool ad;

    // Native part initialized.
    internal static bool af;

    // The native part was started by this module's own load, so its teardown is the module's too.
    internal static bool aj;

    // How many domains have loaded the module.
    internal static int ag;

    // Begin and end (encoded) and size of the per-process exit list.
    internal static void* ao;
    internal static void* ap;
    internal static uint an;

    // No DllMain runs in a managed load.
    internal static uint __native_dllmain_reason = 0xFFFFFFFF;
    internal static uint __native_vcclrit_reason = 0xFFFFFFFF;
    internal static __enative_startup_state __native_startup_state = __enative_startup_state.__uninitialized;

    // The module has a per-process part, its per-process exit list.
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool aw() { return true; }

    // The module has a native part, the C runtime it imports.
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ax() { return true; }

    // Initializes the default domain.
    internal static void az()
    {
        if (!needsInitialization())
            return;
        if (__native_startup_state == __enative_startup_state.__uninitialized)
        {
            __native_startup_state = __enative_startup_state.__initializing;
            __native_startup_state = __enative_startup_state.__initialized;
            af = true;
            aj = isNativeReasonInvalid();
        }
        if (!ad)
        {
            _initatexit_m();
            ad = true;
        }
    }

    // The load that initializeModule runs; each step names itself first, so that a failure
    // reports where it was.
    internal static void bn(b.LanguageSupport* sp)
    {
        resetDomainInitialized();
        resetDomainUninitialized();
        resetIsDefaultDomain();
        resetVtablesState();
        resetNativeState();
        resetPerProcessState();
        resetPerAppDomainState();
        isDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();

        setMessage((d*)sp, "The C++ module failed to load during vtable initialization.\n");
        vtablesState = b.Progress.State.Started;
        // Managed code has no vtables to fix up.
        vtablesState = b.Progress.State.Completed;

        if (isDefaultDomain)
        {
            setMessage((d*)sp, "The C++ module failed to load during native initialization.\n");
            nativeState = b.Progress.State.Started;
            setMessage((d*)sp, "The C++ module failed to load during process initialization.\n");
            perProcessState = b.Progress.State.Started;
            initializeDefaultDomain(sp);
            nativeState = b.Progress.State.Completed;
            perProcessState = b.Progress.State.Completed;
        }

        setMessage((d*)sp, "The C++ module failed to load during appdomain initialization.\n");
        perAppDomainState = b.Progress.State.Started;
        _initatexit_app_domain();
        perAppDomainState = b.Progress.State.Completed;

        registerDomainUnload(sp);
        domainInitialized = 1;
    }

    // Uninitializes the default domain when the last domain unloads.
    internal static void bq()
    {
        exitCallback(null);
    }

    internal static void cc(object obj)
    {
        lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(obj)).ToPointer();
    }

    internal static object cd()
    {
        ValueType handle = getLockHandle();
        return handle == null ? null : ((GCHandle)handle).Target;
    }

    internal static void ce()
    {
        ValueType handle = getLockHandle();
        if (handle != null)
            ((GCHandle)handle).Free();
        lockHandle = null;
    }

    internal static void _exit_callback()
    {
        runExitList(ref ao, ref ap, ref an);
    }

    internal static void _app_exit_callback()
    {
        runExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
    }

    // Runs an exit list that was made, last registered first, skipping empty entries; then frees
    // and clears it and releases the lock that making it took.
    static void runExitList(ref void* begin, ref void* end, ref uint size)
    {
        if (begin == null)
            return;
        void** first = (void**)_decode_pointer(begin);
        for (void** entry = (void**)_decode_pointer(end); entry-- > first; )
        {
            delegate*<void> function = (delegate*<void>)_decode_pointer(*entry);
            if (function != null)
                function();
        }
        Marshal.FreeHGlobal((IntPtr)first);
        begin = null;
        end = null;
        size = 0;
        releaseLock();
    }

    // The module failed to load.
    internal static void cl(string message, Exception inner)
    {
        throw new Exception(message, inner);
    }

    internal static void cl(string message)
    {
        throw new Exception(message);
    }

    // The module failed to load, and the cleanup after it failed too.
    internal static void cn(Exception inner, Exception nested)
    {
        throw new AggregateException("The C++ module failed to load, and its cleanup failed.",
            Array.FindAll(new[] { inner, nested }, e => e != null));
    }

    internal static void co(EventHandler handler)
    {
        AppDomain.CurrentDomain.DomainUnload += handler;
        AppDomain.CurrentDomain.ProcessExit += handler;
    }

    [ModuleInitializer]
    internal static void moduleConstructor()
    {
        b.LanguageSupport support;
        constructSupport(&support);
        try
        {
            initializeModule(&support);
        }
        finally
        {
            destructSupport(&support);
        }
    }
}
