/*
 * Connects a native caller to Server instances and also keeps this module's load and unload state.
 * initInstance creates an instance for a port and writes back its id. The other entry points take
 * that id, look the instance up with Server.getInstance and forward the call. They return 1 on
 * success, or log the exception under "CInterface" and return 0. Strings sent back are ANSI-copied
 * and cut to 127 characters. The rest pairs a message slot stored in a support struct with a
 * reference-counted lock, once-only domain-unload cleanup and encoded exit-callback buffers.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using MT4API.Internal;
using System.Threading;
using System.Diagnostics;

internal unsafe partial class Module1
{
    /// <summary>
    /// Set to 1 by the first onDomainUnload that gets past its guard, so that later calls skip the
    /// cleanup.
    /// </summary>
    [FixedAddressValueType]
    internal static int domainUninitialized;

    [FixedAddressValueType]
    internal static b.Progress.State perAppDomainState;

    [FixedAddressValueType]
    internal static bool isDefaultDomain;

    [FixedAddressValueType]
    internal static b.Progress.State nativeState;

    /// <summary>
    /// onDomainUnload does nothing while this is 0, so resetDomainInitialized turns the unload
    /// cleanup off.
    /// </summary>
    [FixedAddressValueType]
    internal static int domainInitialized;

    [FixedAddressValueType]
    internal static b.Progress.State vtablesState;

    [FixedAddressValueType]
    internal static b.Progress.State perProcessState;

    /// <summary>
    /// Set to 32 by _initatexit_app_domain, next to a 128-byte buffer, so each of the 32 entries
    /// gets four bytes.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// Return Type: void
    [FixedAddressValueType]
    internal static void* __onexitbegin_app_domain;

    /// Return Type: void
    [FixedAddressValueType]
    internal static void* __onexitend_app_domain;

    [FixedAddressValueType]
    internal static void* lockHandle;

    /// <summary>
    /// Counts initLock calls that have not yet been matched by releaseLock; ce runs when the count
    /// returns to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockCount;
    [DllImport("msvcr90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern int strncpy_s(
        sbyte* p0,
        uint p1,
        sbyte* p2,
        uint p3);
    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern int MessageBoxA(
        HWND__* p0,
        sbyte* p1,
        sbyte* p2,
        uint p3);
    [DllImport("msvcr90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern uint strlen(
        sbyte* p0);
    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern int AllocConsole();
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern void* _getFiberPtrId();
    [DllImport("msvcr90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void _amsg_exit(
        int p0);
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern void __security_init_cookie();
    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void Sleep(
        uint p0);
    [DllImport("msvcm90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void cm();
    [DllImport("msvcr90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void _cexit();
    [DllImport("msvcr90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void* _encode_pointer(
        void* p0);
    [DllImport("msvcr90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void* _decode_pointer(
        void* p0);
    [DllImport("msvcr90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void* _encoded_null();
    [DllImport("msvcr90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern int __FrameUnwindFilter(
        _EXCEPTION_POINTERS* p0);

    internal static int MessageBox(HWND__* hWnd, sbyte* lpText, sbyte* lpCaption, uint uType) { return MessageBoxA(hWnd, lpText, lpCaption, uType); }

    /// <summary>
    /// A non-zero showConsole opens a console first, and its result is ignored. The log level is
    /// set before the server starts, so startup messages are already filtered. *id is written only
    /// when Server.initInstance returns normally. Otherwise the exception text is logged, copied
    /// into err (cut to 127 characters) and 0 is returned.
    /// </summary>
    internal static int initInstance(int showConsole, int logLevel, int port, int* id, int isOnQuote, int backtest, MqlStr* err)
    {
        if (showConsole != 0) AllocConsole();

        try
        {
            Logger.Level = MsgType.fromInt(logLevel);
            *id = Server.initInstance(port, isOnQuote != 0, backtest != 0);
            return 1;
        }
        catch (Exception e)
        {
            new Logger("CInterface").error(e.Message);
            mqlStrFromNetStr(err, e.Message);
            return 0;
        }
    }

    internal static int onQuote(int id)
    {
        // Any exception from the lookup or from the call is logged and turned into 0. The native
        // side never sees managed exceptions, only the return code.
        try { Server.getInstance(id).onQuote();                   return 1; }
        catch (Exception e) { new Logger("CInterface"). error(e.Message); return 0; }
    }


    internal static int onQuoteDone(int id, int* res)
    {
        // The return value only says whether the call finished. The server's own answer goes into
        // *res as 1 or 0, so callers must check both, and *res is untouched on failure.
        try { *res = Server.getInstance(id).onQuoteDone() ? 1 : 0; return 1; }
        catch (Exception e) { new Logger("CInterface").error(e.Message);       return 0; }
    }

    internal static int deinitInstance(int id)
    {
        try { Server.getInstance(id).close();                     return 1; }
        catch (Exception e) { new Logger("CInterface").error(e.Message); return 0; }
    }
    internal static int waitRequest(int id, int* res)
    {
        // Same pattern as onQuoteDone: *res carries the server's bool as 1 or 0, and it is written
        // only when the call succeeds.
        try { *res = Server.getInstance(id).waitRequest() ? 1 : 0; return 1; }
        catch (Exception e) { new Logger("CInterface").error(e.Message);        return 0; }
    }
    internal static int requestType(int id, int* type)
    {
        try { *type = Server.getInstance(id).requestType();       return 1; }
        catch (Exception e) { new Logger("CInterface").error(e.Message); return 0; }
    }
    internal static int intParam(int id, int ind, int* param)
    {
        // ind is passed through unchanged, so any range check belongs to the server. On an
        // exception *param keeps its old value.
        try { *param = Server.getInstance(id).intParam(ind);      return 1; }
        catch (Exception e) { new Logger("CInterface").error(e.Message); return 0; }
    }
    internal static int boolParam(int id, int ind, int* param)
    {
        try { *param = Server.getInstance(id).boolParam(ind) ? 1 : 0; return 1; }
        catch (Exception e) { new Logger("CInterface").error(e.Message);   return 0; }
    }
    internal static int doubleParam(int id, int ind, double* param)
    {
        try { *param = Server.getInstance(id).doubleParam(ind);   return 1; }
        catch (Exception e) { new Logger("CInterface").error(e.Message); return 0; }
    }
    internal static int stringParam(int id, int ind, MqlStr* param)
    {
        // The returned string goes through mqlStrFromNetStr, so the caller's buffer must hold 128
        // bytes and receives at most 127 characters.
        try { mqlStrFromNetStr(param, Server.getInstance(id).stringParam(ind)); return 1; }
        catch (Exception e) { new Logger("CInterface").error(e.Message);       return 0; }
    }
    internal static int intResponse(int id, int value)
    {
        // value is an int here, so C# overload resolution picks setResponse(int). doubleResponse
        // reaches setResponse(double) the same way.
        try { Server.getInstance(id).setResponse(value);  return 1; }
        catch (Exception e) { new Logger("CInterface").error(e.Message); return 0; }
    }
    internal static int boolResponse(int id, int value)
    {
        // The native int becomes a bool: 0 is false, and every other value, such as 2 or -1, is
        // true.
        try { Server.getInstance(id).setResponse(value != 0); return 1; }
        catch (Exception e) { new Logger("CInterface").error(e.Message);   return 0; }
    }
    internal static int doubleResponse(int id, double value)
    {
        try { Server.getInstance(id).setResponse(value);  return 1; }
        catch (Exception e) { new Logger("CInterface").error(e.Message); return 0; }
    }
    internal static int stringResponse(int id, sbyte* value)
    {
        // new string(sbyte*) reads the null-terminated ANSI text at value, so value must point to
        // a terminated string.
        try { Server.getInstance(id).setResponse(new string(value)); return 1; }
        catch (Exception e) { new Logger("CInterface").error(e.Message);  return 0; }
    }
    internal static int datetimeResponse(int id, int value)
    {
        // Datetimes and colors arrive as plain ints but use their own setters, so the server can
        // tell them apart from intResponse.
        try { Server.getInstance(id).setDatetimeResponse(value);  return 1; }
        catch (Exception e) { new Logger("CInterface").error(e.Message); return 0; }
    }
    internal static int colorResponse(int id, int value)
    {
        try { Server.getInstance(id).setColorResponse(value);     return 1; }
        catch (Exception e) { new Logger("CInterface").error(e.Message); return 0; }
    }
    internal static int quoteResponse(int id, double bid, double ask)
    {
        try { Server.getInstance(id).setQuoteResponse(bid, ask);  return 1; }
        catch (Exception e) { new Logger("CInterface").error(e.Message); return 0; }
    }
    internal static int doubleArrayResponse(int id, double* ar, int size)
    {
        double[] ret = null;
        try
        {
            // The native array is copied element by element before the server sees it, so the
            // server keeps no pointer into native memory. With size 3, ar[0] to ar[2] are copied.
            // size 0 gives an empty array. A negative size makes the allocation throw, which
            // returns 0.
            ret = new double[size];
            for (int i = 0; i < size; i++) ret[i] = ar[i];
            Server.getInstance(id).setResponse(ret);
            return 1;
        }
        catch (Exception e) { new Logger("CInterface").error(e.Message); return 0; }
    }
    internal static int datetimeArrayResponse(int id,  int* ar, int size)
    {
        int[] ret = null;
        try
        {
            // Same copying as doubleArrayResponse, but for int datetimes passed to
            // setDatetimeArrayResponse.
            ret = new int[size];
            for (int i = 0; i < size; i++) ret[i] = ar[i];
            Server.getInstance(id).setDatetimeArrayResponse(ret);
            return 1;
        }
        catch (Exception e) { new Logger("CInterface").error(e.Message); return 0; }
    }
    internal static int voidResponse(int id)
    {
        try { Server.getInstance(id).setVoidResponse(); return 1; }
        catch (Exception e) { new Logger("CInterface").error(e.Message); return 0; }
    }

    /// <summary>
    /// Converts src to ANSI in unmanaged memory, measures it, caps the length at 127 and copies it
    /// into dst-&gt;ptr with a destination size of 128, leaving room for the terminator. A
    /// 200-character message becomes 127 characters with dst-&gt;len = 127, while "abc" gives len
    /// 3. The temporary buffer is freed before the length is stored.
    /// </summary>
    internal static void mqlStrFromNetStr(MqlStr* dst, string src)
    {
        sbyte* resLocal = (sbyte*)System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(src);
        int len = (int)strlen(resLocal);
        if (len >= 128) len = 127;
        strncpy_s(dst->ptr, 128, resLocal, (uint)len);
        System.Runtime.InteropServices.Marshal.FreeHGlobal((IntPtr)resLocal);
        dst->len = len;
    }


    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool isNativeReasonInvalid()
    {
        // Returns true when the dllmain reason is 0xFFFFFFFF or the vcclrit reason is anything
        // other than 0xFFFFFFFF. Otherwise it returns true only when the dllmain reason is not 0
        // or 1. For example, dllmain 1 with vcclrit 0xFFFFFFFF gives false.
        if (__native_dllmain_reason == 0xFFFFFFFF)
        {
            return true;
        }
        if (__native_vcclrit_reason != 0xFFFFFFFF)
        {
            return true;
        }
        return (__native_dllmain_reason != 0x00000001u) && (__native_dllmain_reason != 0x00000000u);
    }

    /// Return Type: int
    ///cookie: void*
    internal static int keepAliveCallback(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool needsInitialization()
    {
        // exitCallback clears both ad and af, so once it has run this check can report true again.
        return (aw() && !ad) || (ax() && !af && (__native_startup_state == __enative_startup_state.__uninitialized));
    }

    internal static void resetDomainInitialized() { domainInitialized = 0; }
    internal static void resetDomainUninitialized() { domainUninitialized = 0; }
    internal static void resetIsDefaultDomain() { isDefaultDomain = false; }
    internal static void resetVtablesState() { vtablesState = default(b.Progress.State); }
    internal static void resetNativeState() { nativeState = default(b.Progress.State); }
    internal static void resetPerProcessState() { perProcessState = default(b.Progress.State); }
    internal static void resetPerAppDomainState() { perAppDomainState = default(b.Progress.State); }
    /// <summary>
    /// The message is set before az runs, so if az throws, the failure report built from getMessage
    /// names this step.
    /// </summary>
    internal static void initializeDefaultDomain(b.LanguageSupport* sp)
    {
        setMessage((d*)sp, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        az();
    }
    [DebuggerStepThrough]
    internal static void registerDomainUnload(b.LanguageSupport* sp)
    {
        setMessage((d*)sp, "The C++ module failed to load during registration for the unload events.\n");
        // Replaces the stored message before passing onDomainUnload to co, so a failure here is
        // reported with this text.
        co(new EventHandler(onDomainUnload));
    }
    internal static void runAppExitCallbacks()
    {
        _app_exit_callback();
    }
    internal static int exitCallback(void* cookie)
    {
        // Runs _exit_callback, then clears ad. _cexit runs only while aj is set, and aj is cleared
        // straight after, which returns the native startup state to uninitialized. Calling this
        // again skips _cexit until aj is set once more. It always returns 0.
        _exit_callback();
        ad = false;
        if (aj)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            aj = false;
        }

        af = false;
        return 0;
    }
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    internal static void onDomainUnload(object source, EventArgs arguments)
    {
        // Interlocked.Exchange lets only the first caller through, even if the event fires twice
        // or on two threads. The decrement result is taken before the callbacks run, so bq runs
        // only for the call that takes ag to 0. For example, ag 2 becomes 1 and bq is skipped.
        if (domainInitialized != 0)
        {
            if (((Interlocked.Exchange(ref domainUninitialized, 1)) == 0))
            {
                bool lastDomain = Interlocked.Decrement(ref ag) == 0;
                _app_exit_callback();
                if (lastDomain)
                {
                    bq();
                }
            }
        }
    }
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal static void cleanupAfterFailure(b.LanguageSupport* sp, Exception innerException)
    {
        try
        {
            // Undoes the increment that initializeModule made, runs the app-domain exit callbacks
            // and calls bq when ag reaches 0. Any failure during cleanup is passed to cn together
            // with the original exception. The bare catch covers throws that are not Exceptions.
            bool lastDomain = Interlocked.Decrement(ref ag) == 0;
            runAppExitCallbacks();
            if (lastDomain)
            {
                bq();
            }
        }
        catch (Exception ex)
        {
            cn(innerException, ex);
        }
        catch
        {
            cn(innerException, null);
        }
    }
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal static void initializeModule(b.LanguageSupport* cppModule)
    {
        // The increment of ag happens in the finally block of an empty try inside a constrained
        // region. This keeps the increment and the setting of incremented together, so
        // cleanupAfterFailure runs only when there is an increment to undo. cl gets whatever
        // message was set last, either the generic one or a more specific one set by a later step.
        bool incremented = false;

        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            setMessage((d*)cppModule, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref ag);
                incremented = true;
            }
            bn(cppModule);

        }
        catch (Exception ex)
        {
            if (incremented)
            {
                cleanupAfterFailure(cppModule, ex);
            }
            cl(getMessage((d*)cppModule), ex);
        }
        catch
        {
            if (incremented)
            {
                cleanupAfterFailure(cppModule, null);
            }
            cl(getMessage((d*)cppModule), null);
        }
    }
    /// <summary>
    /// Gives the support struct its message slot. destructSupport must release it, once, with the
    /// same pointer.
    /// </summary>
    internal static b.LanguageSupport* constructSupport(b.LanguageSupport* v)
    {
        allocMessageHandle((d*)v);
        return v;
    }

    internal static void destructSupport(b.LanguageSupport* v)
    {
        freeMessageHandle((d*)v);
    }

    /// <summary>
    /// Stores a new GCHandle with a null target as a 32-bit int in the first four bytes of the
    /// struct. setMessage, getMessage and freeMessageHandle all read the handle back from there.
    /// </summary>
    [DebuggerStepThrough]
    internal static d* allocMessageHandle(d* __instance)
    {
        *(int*)__instance = (int)(IntPtr)GCHandle.Alloc(null);

        return __instance;
    }

    /// <summary>
    /// Rebuilds the handle from the stored int, frees it and zeroes the slot. The slot must hold a
    /// live handle from allocMessageHandle.
    /// </summary>
    [DebuggerStepThrough]
    internal static void freeMessageHandle(d* __instance)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)__instance);
        handle.Free();
        *(int*)__instance = 0;
    }
    /// <summary>
    /// Only the handle's target changes, so repeated calls just replace the text. The instance is
    /// returned so the call can be chained.
    /// </summary>
    [DebuggerStepThrough]
    internal static d* setMessage(d* __instance, string message)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)__instance);
        handle.Target = message;
        return __instance;
    }

    /// <summary>
    /// Returns the text from the last setMessage, or null if none was set since allocMessageHandle.
    /// </summary>
    internal static string getMessage(d* __instance)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)__instance);
        return (string)handle.Target;
    }

    /// <summary>
    /// Returns a boxed GCHandle rebuilt from lockHandle, or null while lockHandle is null, which
    /// initLock sets before calling cc.
    /// </summary>
    [DebuggerStepThrough]
    internal static ValueType getLockHandle()
    {
        if ((lockHandle != null))
        {
            return GCHandle.FromIntPtr(new IntPtr(lockHandle));
        }
        return null;
    }
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool isLockInitialized()
    {
        return cd() != null;
    }
    [DebuggerStepThrough]
    internal static void initLock()
    {
        // Only when cd() returns null does this create a new object, clear lockHandle, hand the
        // object to cc and reset the count. Every call then adds one. Two calls give lockCount 2,
        // and ce then runs on the second releaseLock.
        if (!isLockInitialized())
        {
            object lockObject = new object();
            lockHandle = null;
            cc(lockObject);
            lockCount = 0;
        }
        lockCount++;
    }
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool initLockChecked()
    {
        initLock();
        return isLockInitialized();
    }
    [DebuggerStepThrough]
    internal static void releaseLock()
    {
        lockCount--;
        if ((lockCount == 0))
        {
            ce();
        }
    }
    [DebuggerStepThrough]
    internal static int _initatexit_m()
    {
        // Allocates 128 bytes and stores the encoded pointer as both ao and ap, so the list starts
        // empty. an is set to 32, which fits 128 bytes at four bytes per entry. It returns 0 and
        // allocates nothing if the lock could not be set up.
        int result = 0;

        if (initLockChecked())
        {
            IntPtr managed_buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
            ao = _encode_pointer(managed_buffer.ToPointer());
            ap = ao;
            an = 32;
            result = 1;
        }

        return result;
    }
    [DebuggerStepThrough]
    internal static int _initatexit_app_domain()
    {
        // Same setup for the app-domain list, except that it returns 1 even when the lock check
        // fails, leaving the fields untouched.
        if (initLockChecked())
        {
            IntPtr managed_buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = _encode_pointer(managed_buffer.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32;
        }

        return 1;
    }
    [DebuggerStepThrough]
    internal static ModuleHandle getThisModuleHandle()
    {
        return typeof(b.ThisModule).Module.ModuleHandle;
    }
    [DebuggerStepThrough]
    internal static delegate*<void*> resolveFunctionPointer(delegate*<void*> methodToken)
    {
        // The pointer's value is used as a metadata token and resolved in this module's metadata.
        // The returned pointer is the method's native entry point, and an invalid token makes
        // ResolveMethodHandle throw.
        ModuleHandle moduleHandle = getThisModuleHandle();
        RuntimeMethodHandle methodHandle = moduleHandle.ResolveMethodHandle((int)(methodToken));
        IntPtr methodPointer = methodHandle.GetFunctionPointer();
        return (delegate*<void*>)(methodPointer.ToPointer());
    }
}
