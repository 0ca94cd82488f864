/*
 * Checks that loading the library starts the module, that unloading runs its exit lists, and when
 * start-up is allowed, by reading and setting Module1's statics. ran records the order in which
 * exit functions run.
 */
using SelneTec;
using System.Collections.Generic;
using Xunit;

public unsafe class ModuleTests
{
    private static readonly List<int> ran = new List<int>();

    private static void First()
    {
        ran.Add(1);
    }

    private static void Second()
    {
        ran.Add(2);
    }

    [Fact]
    public void LoadingTheLibraryStartsTheModule()
    {
        new Selmenex();
        // Once started, one domain is counted, the lock exists and the per-process exit list holds
        // one pointer-sized entry, RegisterAtExit's.
        Assert.Equal(1, Module1.initializedFlag);
        Assert.Equal(1, Module1.domainCount);
        Assert.True(Module1.IsLockCreated());
        Assert.Equal(sizeof(void*), (byte*)Module1._decode_pointer(Module1.__onexitend_m) - (byte*)Module1._decode_pointer(Module1.__onexitbegin_m));
    }

    [Fact]
    public void DomainUnloadRunsTheExitListsOnceNewestFirst()
    {
        new Selmenex();
        try
        {
            fixed (RSABCMath* math = &Module1.globalRsaMath)
            fixed (byte* text = new byte[] { 55, 0 })
            {
                // The global RSABCMath's first slot serves as the zero-number pointer, and the
                // parsed number goes into its slot at offset 4.
                Module1.StringToNumber((MyBCMath*)math, (bc_struct**)((byte*)math + 4), (sbyte*)text);
                Assert.NotEqual(0, *(int*)((byte*)math + 4));
                // Twenty-one more entries outgrow the list's first 128 bytes.
                for (int i = 0; i < 20; i++)
                {
                    Assert.Equal(0, Module1._atexit_m(&First));
                }
                Assert.Equal(0, Module1._atexit_m(&Second));
                // _atexit_m doubles __exit_list_size once the next entry would pass its size times
                // four bytes, so one growth from 128 bytes gives 64.
                Assert.Equal(64u, Module1.__exit_list_size);
                ran.Clear();

                // Unloading runs the exit lists: the registered destroyer frees the global number,
                // and the added functions run newest first, each once.
                Module1.DomainUnload(null, null);
                Assert.Equal(0, *(int*)((byte*)math + 4));
            }
            Assert.Equal(2, ran[0]);
            Assert.Equal(21, ran.Count);
            Assert.Equal(0, Module1.domainCount);
            Assert.False(Module1.IsLockCreated());

            // Both lists are freed by now, so a second unload runs nothing.
            Module1.DomainUnload(null, null);
            Assert.Equal(21, ran.Count);
            Assert.Equal(0, Module1.domainCount);
        }
        finally
        {
            // Resetting the flags and running Initialize again restarts the module for the tests
            // that follow.
            Module1.ResetInitializedFlag();
            Module1.ResetUninitializedFlag();
            Module1.ResetDefaultDomainFlag();
            Module1.ResetDefaultDomainProgress();
            Module1.ResetPerProcessProgress();
            Module1.ResetAppDomainProgress();
            Module1.ResetUnloadRegistrationProgress();
            CrtImplementationDetails.LanguageSupport support;
            Module1.ConstructLanguageSupport(&support);
            Module1.Initialize(&support);
            Module1.DestroyLanguageSupport(&support);
        }
        Assert.Equal(1, Module1.domainCount);
        Assert.True(Module1.IsLockCreated());
    }

    [Fact]
    public void NativeReasonAndInitializationNeed()
    {
        try
        {
            // Expected: true with no DllMain call under way or with reason 2, false with reasons 1
            // and 0, true when a vcclrit reason is set.
            Assert.True(Module1.CheckNativeReason());
            Module1.__native_dllmain_reason = 1u;
            Assert.False(Module1.CheckNativeReason());
            Module1.__native_dllmain_reason = 0u;
            Assert.False(Module1.CheckNativeReason());
            Module1.__native_dllmain_reason = 2u;
            Assert.True(Module1.CheckNativeReason());
            Module1.__native_dllmain_reason = 1u;
            Module1.__native_vcclrit_reason = 1u;
            Assert.True(Module1.CheckNativeReason());

            Assert.False(Module1.IsInitializationNeeded());
            Module1.perProcessInitialized = false;
            Assert.True(Module1.IsInitializationNeeded());
        }
        finally
        {
            Module1.__native_dllmain_reason = uint.MaxValue;
            Module1.__native_vcclrit_reason = uint.MaxValue;
            Module1.perProcessInitialized = true;
        }
    }
}
