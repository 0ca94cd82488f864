/*
 * Supports a mixed native and managed module: it starts it up, shuts it down, and works on native
 * data through raw pointers and fixed byte offsets. Initialize stores a failure message in a GC
 * handle, counts the domain in domainCount and runs the startup stages. On failure, Cleanup undoes
 * the count and runs the exit callbacks before a ModuleLoadException carries the stored message.
 * DomainUnload is hooked to both domain unload and process exit, and runs the exit work once per
 * domain; process-wide cleanup runs only when the last domain count is released. A
 * reference-counted lock object sits beside the encoded exit lists, and the rest handles byte
 * arrays and decimal numbers stored one digit per byte.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;

internal unsafe partial class Module1
{
	/// <summary>
	/// Set to 1 by the first DomainUnload that gets past its exchange, so the exit work runs at
	/// most once; ResetUninitializedFlag sets it back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int uninitializedFlag;
	/// <summary>
	/// The Progress.State fields are set back to NotStarted only by the matching Reset methods in
	/// this class.
	/// </summary>
	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State defaultDomainProgress;
	[FixedAddressValueType]
	internal static bool defaultDomainFlag;
	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State perProcessProgress;
	/// <summary>
	/// DomainUnload does nothing while this is 0; ResetInitializedFlag clears it.
	/// </summary>
	[FixedAddressValueType]
	internal static int initializedFlag;
	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State appDomainProgress;
	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State unloadRegistrationProgress;
	/// <summary>
	/// Raw GCHandle value of the shared lock object; null means no lock exists, and GetLockHandle
	/// turns it back into a GCHandle.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe void* lockHandle;
	/// <summary>
	/// Number of lock users: AddLockReference adds one and ReleaseLockReference frees the lock when
	/// the count returns to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int lockCount;
	/// <summary>
	/// Capacity of the per-domain exit list in entries; _initatexit_app_domain sets it to 32.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;
	/// <summary>
	/// Begin and end are kept encoded with _encode_pointer, and equal values mean the list is
	/// empty.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe void* __onexitbegin_app_domain;
	[FixedAddressValueType]
	internal static unsafe void* __onexitend_app_domain;

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public static extern unsafe void* _getFiberPtrId();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern void _amsg_exit(int p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public static extern void __security_init_cookie();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	public static extern void Sleep(uint p0);

	/// <summary>
	/// Always throws, so no caller continues past this call.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	public static void ThrowModuleLoadException(string p0, Exception p1)
	{
		throw new CrtImplementationDetails.ModuleLoadException(p0, p1);
	}

	[SuppressUnmanagedCodeSecurity]
	public static void ThrowModuleLoadException(string p0)
	{
		throw new CrtImplementationDetails.ModuleLoadException(p0, null);
	}

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern void InvokeNativeRoutine();

	/// <summary>
	/// p0, the original load failure, becomes the inner exception, while the message describes what
	/// the clean-up threw.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	public static void ThrowNestedModuleLoadException(Exception p0, Exception p1)
	{
		// p1 is null when what the clean-up threw was not an Exception.
		throw new CrtImplementationDetails.ModuleLoadException("The C++ module failed to load, and the clean-up after it failed too: " +
		                                 (p1 != null ? p1.Message : "an object that is not an Exception was thrown") + "\n", p0);
	}

	/// <summary>
	/// The same handler is attached to two events and may run twice; DomainUnload's exchange on
	/// uninitializedFlag makes the second call do nothing.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	public static void RegisterModuleUninitializer(EventHandler p0)
	{
		AppDomain.CurrentDomain.DomainUnload += p0;
		AppDomain.CurrentDomain.ProcessExit += p0;
	}

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern void _cexit();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern unsafe void* _encode_pointer(void* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern unsafe void* _decode_pointer(void* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern unsafe void* _encoded_null();

	/// <summary>
	/// ThisCall passes p0 as the native this pointer of the string being built.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	public static extern unsafe std.basic_string* StringConstruct(std.basic_string* p0, std.basic_string* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	public static extern unsafe void StringDestruct(std.basic_string* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	public static extern unsafe sbyte* StringCStr(std.basic_string* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern unsafe void* @new(uint p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern unsafe void delete(void* p0);

	/// <summary>
	/// Releases buffers obtained from AllocateMemory, which is how ByteArray buffers are allocated
	/// and freed in this class.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern unsafe void FreeMemory(void* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	public static extern unsafe std.exception* ExceptionConstruct(std.exception* p0, std.exception* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	public static extern unsafe void ExceptionDestruct(std.exception* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern void terminate();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	public static extern unsafe std.basic_string* StringConstruct(std.basic_string* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	public static extern unsafe std.basic_string* StringAssign(std.basic_string* p0, sbyte* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	public static extern unsafe int StringCompare(std.basic_string* p0, sbyte* p1);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern unsafe void* AllocateMemory(uint p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern unsafe sbyte* strchr(sbyte* p0, int p1);

	/// <summary>
	/// p1 is the size of the destination buffer p0, and p3 is the argument list for the format p2.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern unsafe int vsprintf_s(sbyte* p0, uint p1, sbyte* p2, sbyte* p3);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern void exit(int p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern unsafe _iobuf* __iob_func();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern int isdigit(int p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern double ceil(double p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern unsafe int atoi(sbyte* p0);

	/// <summary>
	/// Writes p0 into buffer p1 of size p2 using radix p3.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern unsafe int _itoa_s(int p0, sbyte* p1, uint p2, int p3);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	public static extern unsafe std.basic_string* StringConstruct(std.basic_string* p0, sbyte* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	public static extern unsafe std.exception* ExceptionConstruct(std.exception* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern void _invalid_parameter_noinfo();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	public static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern int __CxxQueryExceptionSize();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern unsafe int __CxxDetectRethrow(void* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcr90", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

	/// <summary>
	/// Returns true when __native_dllmain_reason is uint.MaxValue, when __native_vcclrit_reason is
	/// anything other than uint.MaxValue, or when the dllmain reason is neither 0 nor 1. For
	/// example, a dllmain reason of 1 with a vcclrit reason of uint.MaxValue gives false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool CheckNativeReason()
	{
		return __native_dllmain_reason == uint.MaxValue ||
		        __native_vcclrit_reason != uint.MaxValue ||
		        __native_dllmain_reason != 1u && __native_dllmain_reason != 0u;
	}

	/// <summary>
	/// Reads nothing through cookie and returns 0 every time.
	/// </summary>
	internal static unsafe int DefaultDomainCallback(void *cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	/// <summary>
	/// True when per-process initializers exist and have not run, or when native initializers
	/// exist, have not run and the startup state is still uninitialized. ProcessExitCleanup clears
	/// these flags, so this can become true again.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsInitializationNeeded()
	{
		return HasPerProcessInitializers() && !perProcessInitialized ||
		        HasNativeInitializers() && !nativeInitialized &&
		        __native_startup_state == __enative_startup_state.uninitialized;
	}

	/// <summary>
	/// With the flag at 0, DomainUnload skips all of its exit work.
	/// </summary>
	internal static void ResetInitializedFlag()
	{
		initializedFlag = 0;
	}

	/// <summary>
	/// Clearing this lets the Interlocked.Exchange in DomainUnload succeed once more.
	/// </summary>
	internal static void ResetUninitializedFlag()
	{
		uninitializedFlag = 0;
	}

	internal static void ResetDefaultDomainFlag()
	{
		defaultDomainFlag = false;
	}

	internal static void ResetAppDomainProgress()
	{
		appDomainProgress = CrtImplementationDetails.Progress.State.NotStarted;
	}

	internal static void ResetPerProcessProgress()
	{
		perProcessProgress = CrtImplementationDetails.Progress.State.NotStarted;
	}

	internal static void ResetUnloadRegistrationProgress()
	{
		unloadRegistrationProgress = CrtImplementationDetails.Progress.State.NotStarted;
	}

	internal static void ResetDefaultDomainProgress()
	{
		defaultDomainProgress = CrtImplementationDetails.Progress.State.NotStarted;
	}

	/// <summary>
	/// The handle's message is replaced before the callback runs, so a later read through
	/// GetHandleTarget reports this stage if the callback fails.
	/// </summary>
	internal static unsafe void InitializeDefaultDomain(CrtImplementationDetails.LanguageSupport* t)
	{
		SetHandleTarget((gcroot*)t, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		RunDefaultDomainCallback();
	}

	/// <summary>
	/// Same pattern as InitializeDefaultDomain: set the stage message, then register DomainUnload
	/// on both events.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe void RegisterUnloadEvents(CrtImplementationDetails.LanguageSupport* t)
	{
		SetHandleTarget((gcroot*)t, "The C++ module failed to load during registration for the unload events.\n");
		RegisterModuleUninitializer(DomainUnload);
	}

	internal static void RunAppExitCallback()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// _cexit runs only if ranNativeStartup was set. The startup state goes back to uninitialized
	/// and perProcessInitialized and nativeInitialized are cleared, so IsInitializationNeeded sees
	/// the module as not started.
	/// </summary>
	internal static unsafe int ProcessExitCleanup(void* cookie)
	{
		// The exit callbacks run before any flag is cleared, so they still see the module as
		// initialized.
		_exit_callback();
		perProcessInitialized = false;
		if (ranNativeStartup)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.uninitialized;
			ranNativeStartup = false;
		}
		// Cleared even when native startup never ran here, unlike the startup state inside the if
		// block.
		nativeInitialized = false;
		return 0;
	}

	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static void DomainUnload(object source, EventArgs arguments)
	{
		// Both conditions must hold: the module was marked initialized, and this is the first call
		// to swap uninitializedFlag from 0 to 1.
		if (initializedFlag != 0 &&
		    Interlocked.Exchange(ref uninitializedFlag, 1) == 0)
		{
			// domainCount is decremented before the callbacks run, and RunProcessExitCleanup runs only
			// for the caller that released the last count.
			bool last = Interlocked.Decrement(ref domainCount) == 0;
			_app_exit_callback();
			if (last)
			{
				RunProcessExitCleanup();
			}
		}
	}

	/// <summary>
	/// Undoes the domainCount increment from Initialize after a load failure. Anything thrown while
	/// cleaning up is rethrown as a nested load exception, with innerException kept as the original
	/// cause.
	/// </summary>
	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static unsafe void Cleanup(CrtImplementationDetails.LanguageSupport* t, Exception innerException)
	{
		try
		{
			// The decrement happens before the callback, so the last domain is identified even if
			// RunAppExitCallback throws.
			bool last = Interlocked.Decrement(ref domainCount) == 0;
			RunAppExitCallback();
			if (last) {
				RunProcessExitCleanup();
			}
		}
		catch (Exception exception)
		{
			// Throwing here means the ModuleLoadException in Initialize's catch block is not
			// reached.
			ThrowNestedModuleLoadException(innerException, exception);
		}
		catch
		{
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static unsafe void Initialize(CrtImplementationDetails.LanguageSupport* t)
	{
		// Tracks whether domainCount was raised, so a failure before the increment does not lead
		// Cleanup to decrement it.
		bool incremented = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			// Every stage may overwrite this message; Initialize's catch blocks read whichever
			// message was stored last.
			SetHandleTarget((gcroot*)t, "The C++ module failed to load.\n");
			// The increment and its flag sit in a constrained finally so a thread abort cannot
			// land between them. Cleanup then decrements domainCount only when it really was
			// incremented.
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref domainCount);
				incremented = true;
			}
			// Any exception from the stages reaches the catch blocks below with incremented
			// already true.
			RunStartupStages(t);
		}
		catch (Exception exception)
		{
			if (incremented)
			{
				Cleanup(t, exception);
			}
			// The message comes from the GC handle, so the exception names the stage that was
			// running when the failure happened.
			ThrowModuleLoadException(GetHandleTarget((gcroot*)t), exception);
		}
		catch
		{
			if (incremented)
			{
				Cleanup(t, null);
			}
			ThrowModuleLoadException(GetHandleTarget((gcroot*)t), null);
		}
	}

	/// <summary>
	/// t must point to at least 4 writable bytes for the handle value. Construct must run before
	/// any SetHandleTarget or GetHandleTarget call on t, and DestroyLanguageSupport afterwards
	/// releases the handle.
	/// </summary>
	internal static unsafe CrtImplementationDetails.LanguageSupport* ConstructLanguageSupport(CrtImplementationDetails.LanguageSupport* t)
	{
		AllocHandle((gcroot*)t);
		return t;
	}

	internal static unsafe void DestroyLanguageSupport(CrtImplementationDetails.LanguageSupport* t)
	{
		FreeHandle((gcroot*)t);
	}

	/// <summary>
	/// The handle value is stored in the first 4 bytes as an int, so it must fit in 32 bits, as
	/// Mono's small handle numbers do. The handle starts with a null target that SetHandleTarget
	/// fills in later.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe gcroot* AllocHandle(gcroot* t)
	{
		IntPtr value = (IntPtr)GCHandle.Alloc(null);
		*(int*)t = (int)value;
		return t;
	}

	[DebuggerStepThrough]
	internal static unsafe void FreeHandle(gcroot* t)
	{
		// Rebuilds the GCHandle from the stored int, frees it, then zeroes the slot so the stored
		// value no longer refers to the freed handle.
		IntPtr value = new IntPtr(*(int*)t);
		GCHandle gchandle = (GCHandle)value;
		gchandle.Free();
		*(int*)t = 0;
	}

	[DebuggerStepThrough]
	internal static unsafe gcroot* SetHandleTarget(gcroot* t, string target)
	{
		// Returns t so calls can be chained; the handle must already exist through AllocHandle.
		IntPtr value = new IntPtr(*(int*)t);
		GCHandle gchandle = (GCHandle)value;
		gchandle.Target = target;
		return t;
	}

	/// <summary>
	/// The cast succeeds because SetHandleTarget stores only strings; a handle whose target was
	/// never set yields null.
	/// </summary>
	internal static unsafe string GetHandleTarget(gcroot* t)
	{
		IntPtr value = new IntPtr(*(int*)t);
		GCHandle gchandle = (GCHandle)value;
		return (string)gchandle.Target;
	}

	/// <summary>
	/// Returns a boxed GCHandle, or null when no lock handle exists, which is why the return type
	/// is ValueType.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe ValueType GetLockHandle()
	{
		if (lockHandle != null)
		{
			return GCHandle.FromIntPtr(new IntPtr(lockHandle));
		}
		return null;
	}

	/// <summary>
	/// True exactly when GetLockObject returns a non-null object.
	/// </summary>
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsLockCreated()
	{
		return GetLockObject() != null;
	}

	/// <summary>
	/// lockCount counts users of the shared lock. The first reference creates the lock object
	/// through CreateLockHandle and restarts the count at 0 before incrementing.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe void AddLockReference()
	{
		if (!IsLockCreated())
		{
			object value = new object();
			// lockHandle is cleared before CreateLockHandle, so the new handle does not mix with a
			// previous value.
			lockHandle = null;
			CreateLockHandle(value);
			lockCount = 0;
		}
		lockCount++;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool EnterLock()
	{
		// Returns false without blocking when no lock exists, so a caller should call ExitLock
		// only after EnterLock returned true.
		bool result = false;
		if (IsLockCreated())
		{
			Monitor.Enter(GetLockObject());
			result = true;
		}
		return result;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ExitLock()
	{
		bool result = false;
		if (IsLockCreated())
		{
			Monitor.Exit(GetLockObject());
			result = true;
		}
		return result;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool InitializeLock()
	{
		// Each call adds one reference and needs its own ReleaseLockReference; the result says
		// whether a lock exists now.
		AddLockReference();
		return IsLockCreated();
	}

	[DebuggerStepThrough]
	internal static void ReleaseLockReference()
	{
		// FreeLockHandle runs only when the last reference is released.
		lockCount--;
		if (lockCount == 0)
		{
			FreeLockHandle();
		}
	}

	/// <summary>
	/// 128 bytes hold 32 four-byte entries, matching the capacity 32 stored in __exit_list_size.
	/// Begin and end start at the same encoded pointer, which marks an empty list. Returns 0 and
	/// leaves the list unset when no lock could be created.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe int _initatexit_m()
	{
		int result = 0;
		if (InitializeLock())
		{
			// The 128-byte block comes from AllocHGlobal and only its encoded address is kept;
			// readers must pass it through _decode_pointer.
			__onexitbegin_m = _encode_pointer(Marshal.AllocHGlobal(128).ToPointer());
			__onexitend_m = __onexitbegin_m;
			__exit_list_size = 32u;
			result = 1;
		}
		return result;
	}

	[DebuggerStepThrough]
	internal static unsafe int _initatexit_app_domain()
	{
		// Unlike _initatexit_m, this returns 1 even when no lock was created, and in that case the
		// list fields keep their previous values.
		if (InitializeLock())
		{
			__onexitbegin_app_domain = _encode_pointer(Marshal.AllocHGlobal(128).ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	/// <summary>
	/// The message string object sits at byte offset 12 of the logic_error; its C string comes back
	/// through StringCStr.
	/// </summary>
	internal static unsafe sbyte* GetLogicErrorMessage(std.logic_error* t)
	{
		return StringCStr((std.basic_string*)((byte*)t + 12));
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		// The module that defines ThisModule is the module that contains this code.
		return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
	}

	/// <summary>
	/// The pointer's value is read as a metadata method token, resolved in this module and turned
	/// into a callable native function pointer.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
	{
		ModuleHandle module = GetThisModuleHandle();
		RuntimeMethodHandle handle = module.ResolveMethodHandle((int)methodToken);
		return (delegate *<void*>)handle.GetFunctionPointer().ToPointer();
	}

	/// <summary>
	/// A ByteArray stores its buffer pointer as an int at offset 0 and its length at offset 4.
	/// </summary>
	internal static unsafe int GetLength(ByteArray* t)
	{
		return *(int*)((byte*)t + 4);
	}

	internal static unsafe sbyte* GetBuffer(ByteArray* t)
	{
		// Returns the buffer pointer directly; GetConstBuffer returns the same pointer.
		return (sbyte*)*(int*)t;
	}

	internal static unsafe sbyte* GetConstBuffer(ByteArray* t)
	{
		return (sbyte*)*(int*)t;
	}

	internal static unsafe void RegisterAtExit()
	{
		// DestroyGlobalRsaMath is added to the module's exit list through _atexit_m, so it runs
		// during exit-list processing.
		_atexit_m(&DestroyGlobalRsaMath);
	}

	/// <summary>
	/// The object begins with three number pointers at offsets 0, 4 and 8. Each is released through
	/// FreeNumber, with the object itself passed as the MyBCMath.
	/// </summary>
	internal static unsafe void DestroyRsaMath(RSABCMath* t)
	{
		FreeNumber((MyBCMath*)t, (bc_struct**)t);
		FreeNumber((MyBCMath*)t, (bc_struct**)((byte*)t + 4));
		FreeNumber((MyBCMath*)t, (bc_struct**)((byte*)t + 8));
	}

	internal static unsafe void FreeByteArray(ByteArray* t)
	{
		// A zero pointer is not freed; after the call the pointer is zero, but the length at
		// offset 4 keeps its old value.
		uint num = (uint)(*(int*)t);
		if (num != 0U)
		{
			FreeMemory((void*)num);
		}
		*(int*)t = 0;
	}

	internal static unsafe ByteArray* AssignByteArray(ByteArray* t, ByteArray* right)
	{
		// Assigning an array to itself is skipped, so its buffer is never both source and target
		// of AssignBytes.
		if (right != t)
		{
			// Passes right's buffer pointer and its length from offset 4 to AssignBytes.
			AssignBytes(t, (sbyte*)*(int*)right, *(int*)((byte*)right + 4));
		}
		return t;
	}

	internal static unsafe ByteArray* AssignByteArray(ByteArray* t, sbyte* right)
	{
		// A non-null string is measured up to its terminator, so "abc" gives length 3, and
		// AssignBytes copies those bytes.
		if (right != null)
		{
			sbyte* ptr = right;
			// The loop starts only when the first byte is non-zero, so an empty string gives
			// length 0.
			if (*right != 0)
			{
				do
				{
					ptr++;
				}
				while (*ptr != 0);
			}
			int length = (int)(ptr - right);
			AssignBytes(t, right, length);
		}
		else
		{
			// For null the old buffer is freed, the length set to 0, and a 1-byte buffer holding
			// only a terminator is allocated, so the pointer is not left null.
			uint num = (uint)(*(int*)t);
			if (num != 0U)
			{
				FreeMemory((void*)num);
			}
			*(int*)t = 0;
			*(int*)((byte*)t + 4) = 0;
			void* value = AllocateMemory(1U);
			*(int*)t = (int)value;
			*(sbyte*)value = 0;
		}
		return t;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsEmpty(ByteArray* t)
	{
		// Checks only the length at offset 4, not the buffer pointer.
		return *(int*)((byte*)t + 4) == 0;
	}

	internal static unsafe sbyte* ElementAt(ByteArray* t, int subscript)
	{
		// An out-of-range subscript falls back to 0. For example, length 5 with subscript 7
		// returns the first element, and an empty array returns the buffer start.
		if (subscript < 0 || subscript >= *(int*)((byte*)t + 4))
		{
			subscript = 0;
		}
		return (sbyte*)*(int*)t + subscript;
	}

	/// <summary>
	/// The scale is the number of characters after the first '.', so "12.345" gives scale 3 and
	/// "42" gives 0; ParseNumber always gets the whole string.
	/// </summary>
	internal static unsafe void StringToNumber(MyBCMath* t, bc_struct** num, sbyte* str)
	{
		sbyte* ptr = strchr(str, '.');
		if (ptr == null)
		{
			ParseNumber(t, num, str, 0);
		}
		else
		{
			sbyte* ptr2 = ptr + 1;
			sbyte* ptr3 = ptr2;
			if (*ptr2 != 0)
			{
				do
				{
					ptr3++;
				}
				while (*ptr3 != 0);
			}
			int scale = (int)(ptr3 - ptr2);
			ParseNumber(t, num, str, scale);
		}
	}

	/// <summary>
	/// Returns 1, -1 or 0 as n1 is greater than, less than or equal to n2. A non-zero int at offset
	/// 0 marks a negative number, offset 4 holds the integer digit count, offset 8 the scale, and
	/// offset 20 points to the digits, most significant first.
	/// </summary>
	internal static unsafe int CompareNumbers(MyBCMath* t, bc_struct* n1, bc_struct* n2)
	{
		int result;
		// When the signs differ, the non-negative number is the larger one.
		if (*(int*)n1 != *(int*)n2)
		{
			result = ((*(int*)n1 == 0) ? 1 : -1);
		}
		else
		{
			int n1len = *(int*)((byte*)n1 + 4);
			int n2len = *(int*)((byte*)n2 + 4);
			// Integer digit counts decide magnitude here, so integer parts must have no leading
			// zeros; for negative numbers the larger magnitude is the smaller number.
			if (n1len != n2len)
			{
				result = ((n1len <= n2len) ? ((*(int*)n1 == 0) ? -1 : 1) : ((*(int*)n1 == 0) ? 1 : -1));
			}
			else
			{
				int n1scale = *(int*)((byte*)n1 + 8);
				int n2scale = *(int*)((byte*)n2 + 8);
				int minScale = (n1scale > n2scale) ? n2scale : n1scale;
				// Compares the integer digits plus the fraction digits that both numbers have.
				int count = n1len + minScale;
				sbyte* n1ptr = (sbyte*)*(int*)((byte*)n1 + 20);
				sbyte* n2ptr = (sbyte*)*(int*)((byte*)n2 + 20);
				if (count > 0)
				{
					// Stops at the first pair of differing digits or after count digits.
					while (*n1ptr == *n2ptr)
					{
						n1ptr++;
						n2ptr++;
						count--;
						if (count <= 0)
						{
							break;
						}
					}
				}
				if (count != 0)
				{
					// The first differing digit decides, with the result flipped for negative
					// numbers.
					result = ((*n1ptr <= *n2ptr) ? ((*(int*)n1 == 0) ? -1 : 1) : ((*(int*)n1 == 0) ? 1 : -1));
				}
				else
				{
					// The remaining fraction digits of the number with the longer scale decide.
					// For example, 1.50 against 1.5 matches on "15", then finds only a 0 in the
					// extra digit, giving 0.
					if (n1scale > n2scale)
					{
						for (count = n1scale - n2scale; count > 0; count--)
						{
							sbyte digit = *n1ptr;
							n1ptr++;
							if (digit != 0)
							{
								return (*(int*)n1 == 0) ? 1 : -1;
							}
						}
					}
					else if (n1scale < n2scale)
					{
						for (count = n2scale - n1scale; count > 0; count--)
						{
							sbyte digit = *n2ptr;
							n2ptr++;
							if (digit != 0)
							{
								return (*(int*)n1 == 0) ? -1 : 1;
							}
						}
					}
					result = 0;
				}
			}
		}
		return result;
	}

	internal static unsafe void SimpleMultiply(MyBCMath* t, bc_struct* n1, int n1len, bc_struct* n2, int n2len, bc_struct** prod, int full_scale)
	{
		// The product is built with n1len+n2len+1 digits and scale 0, and prod receives it.
		int prodlen = n2len + n1len + 1;
		bc_struct* product = NewNumber(t, prodlen, 0);
		*(int*)prod = (int)product;
		sbyte* n1end = (sbyte*)*(int*)((byte*)n1 + 20) + n1len - 1;
		sbyte* n2end = (sbyte*)*(int*)((byte*)n2 + 20) + n2len - 1;
		sbyte* productDigit = (sbyte*)*(int*)((byte*)product + 20) + prodlen - 1;
		int sum = 0;
		int index = 0;
		// One column is computed per pass from the least significant end, and the carry left after
		// the last column fills the top digit.
		int columns = prodlen - 1;
		if (0 < columns)
		{
			// n1Offset is clamped at 0 so that n1ptr never starts past n1's last digit, and n2Offset
			// at n2len-1 so that n2ptr never starts before n2's first digit.
			int n1Shift = 1 - n2len;
			do
			{
				int n1Offset;
				if (0 <= index + n1Shift)
				{
					n1Offset = index + n1Shift;
				}
				else
				{
					n1Offset = 0;
				}
				sbyte* n1ptr = n1end - n1Offset;
				int n2Offset;
				if (index > n2len - 1)
				{
					n2Offset = n2len - 1;
				}
				else
				{
					n2Offset = index;
				}
				sbyte* n2ptr = n2end - n2Offset;
				// n1's first-digit address: the inner loop stops once n1ptr walks in front of it.
				sbyte* n1First = (sbyte*)*(int*)((byte*)n1 + 20);
				if (n1ptr >= n1First)
				{
					while (n2ptr <= n2end)
					{
						// Adds one diagonal pair: n2ptr moves toward n2's last digit while n1ptr
						// moves toward n1's first.
						sum = *n1ptr * *n2ptr + sum;
						n2ptr++;
						n1ptr--;
						if (n1ptr < n1First)
						{
							break;
						}
					}
				}
				// Keeps the low decimal digit and carries the rest. For example, 12 times 3 gives
				// columns 6, 3 and 0 with no carry, so the product digits are 0036.
				int carry = sum / 10;
				*productDigit = (sbyte)(sum - carry * 10);
				productDigit--;
				sum = carry;
				index++;
			}
			while (index < columns);
		}
		*productDigit = (sbyte)sum;
	}

	internal static unsafe sbyte IsZero(MyBCMath* t, bc_struct* num)
	{
		// The number whose pointer is stored at offset 0 of t counts as zero without scanning its
		// digits.
		if (num == (bc_struct*)*(int*)t)
		{
			return 1;
		}
		// Scans integer and fraction digits and ignores the sign, so any all-zero value returns 1.
		int count = *(int*)((byte*)num + 8) + *(int*)((byte*)num + 4);
		sbyte* ptr = (sbyte*)*(int*)((byte*)num + 20);
		while (count > 0 && *ptr++ == 0)
		{
			count--;
		}
		return (sbyte)(count == 0 ? 1 : 0);
	}

	/// <summary>
	/// Only integer digits are used, and the fraction is dropped. A value that does not fit in an
	/// int returns 0.
	/// </summary>
	internal static unsafe int NumberToLong(MyBCMath* t, bc_struct* num)
	{
		int value = 0;
		sbyte* digits = (sbyte*)*(int*)((byte*)num + 20);
		int remaining = *(int*)((byte*)num + 4);
		if (remaining > 0)
		{
			// Stops adding digits once value is above int.MaxValue/10, since one more digit would
			// overflow. For example, "123" gives 123, while eleven digits leave digits unread.
			while (remaining > 0 && value <= int.MaxValue / 10)
			{
				value = *digits + value * 10;
				digits++;
				remaining--;
			}
			if (remaining > 0)
			{
				value = 0;
			}
			else if (value < 0)
			{
				value = 0;
			}
		}
		// A non-zero sign word negates the result, so "123" with the sign set gives -123.
		if (*(int*)num != 0)
		{
			return -value;
		}
		return value;
	}

	internal static unsafe void DeleteBuffer(std.aq* t)
	{
		// Deletes the pointer stored at offset 0 of the object.
		delete((void*)*(int*)t);
	}

	internal static unsafe void DeallocateNode(std.allocator* t, std.ar._Node* _Ptr, uint __unnamed001)
	{
		delete(_Ptr);
	}

	/// <summary>
	/// Does nothing with either pointer.
	/// </summary>
	internal static unsafe void delete(void* t, void* u)
	{
	}

	/// <summary>
	/// source must not be null. Each byte becomes the char with the same value from 0 to 255, with
	/// no multi-byte decoding, so byte 0xE9 becomes 'é'.
	/// </summary>
	internal static unsafe string ToManagedString(sbyte* source)
	{
		sbyte* ptr = source;
		// An empty C string gives length 0, so the copy and append steps do nothing and the result
		// is "".
		if (*source != 0)
		{
			do
			{
				ptr++;
			}
			while (*ptr != 0);
		}
		int num = (int)(ptr - source);
		StringBuilder stringBuilder = new StringBuilder(num);
		byte[] array = new byte[num];
		Marshal.Copy((IntPtr)((void*)source), array, 0, num);
		int i = 0;
		if (0 < num)
		{
			do
			{
				stringBuilder.Append((char)array[i]);
				i++;
			}
			while (i < num);
		}
		return stringBuilder.ToString();
	}
}
