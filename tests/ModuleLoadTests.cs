/*
 * Checks the module's load and unload. The load test reads the state that the static constructor
 * left in the test domain. The other two tests run a job in a new app domain and pass their result
 * back through domain data or, for the unload, a process environment variable; then they unload
 * that domain.
 */
using System;
using Xunit;

public class ModuleLoadTests {
    [Fact]
    public unsafe void LoadRunsEveryStage()
    {
        Assert.Equal(new[] { b.Progress.Finished, b.Progress.Finished, b.Progress.Finished, b.Progress.Finished }, new[] { Module1.vtablesProgress, Module1.nativeProgress, Module1.perProcessProgress, Module1.appDomainProgress });
        Assert.Equal(1, Module1.moduleLoaded);
        Assert.True(Module1.initFlag);
        Assert.False(Module1.isStartupRequired());
        Assert.True(Module1.readInitState());
        // Both the process and the app-domain exit lists exist, and two lock references are held.
        // runExitList releases one reference each time it frees a list.
        Assert.True(Module1.gz != null && Module1.__onexitbegin_app_domain != null);
        Assert.True(Module1.isLockCreated());
        Assert.Equal(2, Module1.lockRefCount);
    }

    [Fact]
    public void UnloadRunsTheExitListsAndShutsDown()
    {
        // Expected: the two app-domain entries run newest first, and every exit list and the lock
        // are gone. Native start-up is back to uninitialized with all three flags cleared, and a
        // second onDomainUnload calls nothing more.
        Assert.Equal("second first | lists freed True, lock gone True, uninitialized, gi False gp False gm False | again: second first", inFreshDomain(InFreshDomain.watchUnload, true));
    }

    [Fact]
    public void AFailingStageEndsInModuleLoadException()
    {
        Assert.Equal("The C++ module failed to load during appdomain initialization.\n ArgumentException", inFreshDomain(InFreshDomain.failAppDomainStage, false));
    }

    private static unsafe string inFreshDomain(CrossAppDomainDelegate job, bool unload)
    {
        AppDomain domain = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
        domain.SetData("foreign lock", new IntPtr(Module1.lockHandle));
        domain.DoCallBack(job);
        string result = (string) domain.GetData("result");
        AppDomain.Unload(domain);
        // The unload handler's report outlives the domain only through the environment variable,
        // which is process-wide.
        return unload ? Environment.GetEnvironmentVariable("MODULE1_UNLOAD") : result;
    }
}

/// <summary>
/// Runs in a fresh app domain, where the module loads on first use.
/// </summary>
internal static class InFreshDomain {
    private static string calls = "";

    private static void first() => calls += "first ";

    private static void second() => calls += "second ";

    internal static unsafe void watchUnload()
    {
        // Two entries in the app-domain exit list, which the unload must call last first.
        void** list = (void**) Module1.DecodePointer(Module1.__onexitbegin_app_domain);
        list[0] = (delegate*<void>) &first;
        list[1] = (delegate*<void>) &second;
        // The end is stored encoded because runExitList decodes both ends. The list must already
        // have room for two entries.
        Module1.__onexitend_app_domain = Module1.EncodePointer(list + 2);
        // Handed out after the module's own, so it runs after the module has unloaded.
        AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
        {
            string state = $"{calls}| lists freed {Module1.gz == null && Module1.__onexitbegin_app_domain == null}, lock gone {Module1.lockHandle == null}, {Module1.__scrt_current_native_startup_state}, gi {Module1.gi} gp {Module1.gp} gm {Module1.gm}";
            // The lists are already null, so runExitList returns at once and calls stays
            // unchanged.
            Module1.onDomainUnload(null, EventArgs.Empty);
            Environment.SetEnvironmentVariable("MODULE1_UNLOAD", $"{state} | again: {calls.TrimEnd()}");
        };
    }

    internal static unsafe void failAppDomainStage()
    {
        // A lock handle from another domain can't be used here, so the next start fails when the
        // appdomain stage takes its lock reference.
        void* ownLock = Module1.lockHandle;
        Module1.lockHandle = ((IntPtr) AppDomain.CurrentDomain.GetData("foreign lock")).ToPointer();
        b.LanguageSupport support;
        Module1.constructLanguageSupport(&support);
        try
        {
            Module1.initializeLanguageSupport(&support);
        }
        catch (b.ModuleLoadException e)
        {
            // The expected message names the stage that was running, with an ArgumentException as
            // the inner exception.
            AppDomain.CurrentDomain.SetData("result", $"{e.Message} {e.InnerException?.GetType().Name}");
        }
        Module1.destroyLanguageSupport(&support);
        // Restoring this domain's own handle lets its unload release the lock it really owns.
        Module1.lockHandle = ownLock;
    }
}
