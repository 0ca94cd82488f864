using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal unsafe partial class Module1
{
	/// <summary>
	/// uint.MaxValue while no native DllMain or vcclrit call is under way, which is always here.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __native_dllmain_reason = uint.MaxValue;
	[FixedAddressValueType]
	internal static uint __native_vcclrit_reason = uint.MaxValue;
	[FixedAddressValueType]
	internal static __enative_startup_state __native_startup_state;
	// ranNativeStartup: this module ran the native start-up, so it owes _cexit; domainCount: how
	// many domains have started the module.
	[FixedAddressValueType]
	internal static bool perProcessInitialized;
	[FixedAddressValueType]
	internal static bool nativeInitialized;
	[FixedAddressValueType]
	internal static bool ranNativeStartup;
	[FixedAddressValueType]
	internal static int domainCount;
	// The encoded begin and end of the per-process exit list, and its capacity.
	[FixedAddressValueType]
	internal static unsafe void* __onexitbegin_m;
	[FixedAddressValueType]
	internal static unsafe void* __onexitend_m;
	[FixedAddressValueType]
	internal static uint __exit_list_size;
	[FixedAddressValueType]
	internal static RSABCMath globalRsaMath;

	/// <summary>
	/// What a C++/CLI module's constructor does: the module starts when it is loaded.
	/// </summary>
	[ModuleInitializer]
	internal static unsafe void StartModule()
	{
		CrtImplementationDetails.LanguageSupport languageSupport;
		ConstructLanguageSupport(&languageSupport);
		try
		{
			Initialize(&languageSupport);
		}
		finally
		{
			DestroyLanguageSupport(&languageSupport);
		}
	}

	/// <summary>
	/// The module has one per-process initializer, RegisterAtExit.
	/// </summary>
	internal static bool HasPerProcessInitializers()
	{
		return true;
	}

	/// <summary>
	/// The module has no native initializers.
	/// </summary>
	internal static bool HasNativeInitializers()
	{
		return false;
	}

	// Every static of Module1 belongs to one domain, so the domain at hand is the one whose state
	// these two set up and clear.
	internal static unsafe void RunDefaultDomainCallback()
	{
		DefaultDomainCallback(null);
	}

	internal static unsafe void RunProcessExitCleanup()
	{
		ProcessExitCleanup(null);
	}

	[DebuggerStepThrough]
	internal static unsafe void RunStartupStages(CrtImplementationDetails.LanguageSupport* t)
	{
		// Managed code may not start while a native DllMain call is under way.
		if (!CheckNativeReason())
		{
			ThrowModuleLoadException("The C++ module failed to load during a native DllMain call.\n");
		}
		defaultDomainFlag = AppDomain.CurrentDomain.IsDefaultAppDomain();
		if (IsInitializationNeeded())
		{
			defaultDomainProgress = CrtImplementationDetails.Progress.State.Started;
			InitializeDefaultDomain(t);
			defaultDomainProgress = CrtImplementationDetails.Progress.State.Finished;
		}
		if (HasPerProcessInitializers() && !perProcessInitialized)
		{
			SetHandleTarget((gcroot*)t, "The C++ module failed to load during process initialization.\n");
			perProcessProgress = CrtImplementationDetails.Progress.State.Started;
			_initatexit_m();
			RegisterAtExit();
			perProcessInitialized = true;
			perProcessProgress = CrtImplementationDetails.Progress.State.Finished;
		}
		SetHandleTarget((gcroot*)t, "The C++ module failed to load during appdomain initialization.\n");
		appDomainProgress = CrtImplementationDetails.Progress.State.Started;
		_initatexit_app_domain();
		appDomainProgress = CrtImplementationDetails.Progress.State.Finished;
		initializedFlag = 1;
		unloadRegistrationProgress = CrtImplementationDetails.Progress.State.Started;
		RegisterUnloadEvents(t);
		unloadRegistrationProgress = CrtImplementationDetails.Progress.State.Finished;
	}

	[DebuggerStepThrough]
	internal static unsafe void CreateLockHandle(object value)
	{
		lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
	}

	[DebuggerStepThrough]
	internal static object GetLockObject()
	{
		ValueType handle = GetLockHandle();
		return handle != null ? ((GCHandle)handle).Target : null;
	}

	[DebuggerStepThrough]
	internal static unsafe void FreeLockHandle()
	{
		((GCHandle)GetLockHandle()).Free();
		lockHandle = null;
	}

	/// <summary>
	/// Appends func to the per-process exit list under the lock. __exit_list_size counts the
	/// four-byte entries that _initatexit_m made room for, so a pointer-sized entry may take two.
	/// Returns 0, or -1 when there is no lock or the list could not grow.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe int _atexit_m(delegate*<void> func)
	{
		int result = -1;
		if (EnterLock())
		{
			try
			{
				void** begin = (void**)_decode_pointer(__onexitbegin_m);
				long used = (byte*)_decode_pointer(__onexitend_m) - (byte*)begin;
				if (used + sizeof(void*) > __exit_list_size * 4L)
				{
					begin = (void**)Marshal.ReAllocHGlobal((IntPtr)begin, (IntPtr)(__exit_list_size * 8L)).ToPointer();
					__exit_list_size *= 2u;
					__onexitbegin_m = _encode_pointer(begin);
				}
				void** end = (void**)((byte*)begin + used);
				*end = _encode_pointer(func);
				__onexitend_m = _encode_pointer(end + 1);
				result = 0;
			}
			catch (OutOfMemoryException)
			{
			}
			finally
			{
				ExitLock();
			}
		}
		return result;
	}

	/// <summary>
	/// Registered by RegisterAtExit: destroys the module's global RSABCMath.
	/// </summary>
	internal static unsafe void DestroyGlobalRsaMath()
	{
		fixed (RSABCMath* math = &globalRsaMath)
		{
			DestroyRsaMath(math);
		}
	}

	internal static unsafe void _exit_callback()
	{
		RunExitList(ref __onexitbegin_m, ref __onexitend_m);
	}

	internal static unsafe void _app_exit_callback()
	{
		RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
	}

	/// <summary>
	/// Runs the list's functions newest first, each once, frees the list and releases the lock
	/// reference that its set-up took. A list that was never set up, or is freed, is passed over.
	/// </summary>
	internal static unsafe void RunExitList(ref void* begin, ref void* end)
	{
		if (begin == null)
		{
			return;
		}
		void** first = (void**)_decode_pointer(begin);
		void** last = (void**)_decode_pointer(end);
		while (last > first)
		{
			last--;
			((delegate*<void>)_decode_pointer(*last))();
		}
		Marshal.FreeHGlobal((IntPtr)first);
		begin = null;
		end = null;
		ReleaseLockReference();
	}
}
