/*
 * Checks the state that the module load leaves in Module1, then runs the per-process exit list
 * through exitCallback, loads the default domain again with az, and unloads through
 * onDomainUnload, counting how often the registered functions run.
 */
using System;
using Xunit;

public unsafe class ModuleTests
{
    static int exitRuns, appExitRuns;

    static void countExit() { exitRuns++; }

    static void countAppExit() { appExitRuns++; }

    // Puts a function at the end of an exit list, as a registration does.
    static void register(ref void* end, delegate*<void> function)
    {
        // Stores the encoded function in the slot that the decoded end points to, then moves the
        // encoded end one slot on.
        void** entry = (void**)Module1._decode_pointer(end);
        *entry = Module1._encode_pointer((void*)function);
        end = Module1._encode_pointer(entry + 1);
    }

    [Fact]
    public void LoadExitAndUnload()
    {
        // An id no instance has; its result is not checked.
        Module1.deinitInstance(-1);
        Assert.Equal(1, Module1.domainInitialized);
        Assert.Equal(b.Progress.State.Completed, Module1.vtablesState);
        Assert.Equal(b.Progress.State.Completed, Module1.nativeState);
        Assert.Equal(b.Progress.State.Completed, Module1.perProcessState);
        Assert.Equal(b.Progress.State.Completed, Module1.perAppDomainState);
        Assert.True(Module1.ad && Module1.af && Module1.aj);
        Assert.True(Module1.ao != null && Module1.__onexitbegin_app_domain != null);
        // Each of the two exit lists made holds the lock, which runExitList releases when that
        // list runs, so the count is 0 at the end.
        Assert.Equal(2, Module1.lockCount);

        register(ref Module1.ap, &countExit);
        Module1.exitCallback(null);
        Assert.Equal(1, exitRuns);
        Assert.False(Module1.ad || Module1.af || Module1.aj);
        Assert.Equal(__enative_startup_state.__uninitialized, Module1.__native_startup_state);
        Assert.True(Module1.needsInitialization());
        Module1.az();
        Assert.True(Module1.ad && Module1.af && Module1.aj && Module1.ao != null);

        register(ref Module1.ap, &countExit);
        register(ref Module1.__onexitend_app_domain, &countAppExit);
        int domains = Module1.ag;
        Module1.onDomainUnload(null, EventArgs.Empty);
        // The second unload runs the domain's exit list no more and lowers ag no further.
        Module1.onDomainUnload(null, EventArgs.Empty);
        Assert.Equal(1, appExitRuns);
        Assert.Equal(domains - 1, Module1.ag);
        Assert.Equal(2, exitRuns);
        Assert.False(Module1.ad);
        Assert.Equal(0, Module1.lockCount);
    }
}
