using System.Runtime.InteropServices;

/// <summary>
/// A GCHandle value in 4 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct gcroot
{
}

internal enum __enative_startup_state
{
    uninitialized,
    initializing,
    initialized
}

/// <summary>
/// Passed only by pointer: the exception and context records.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _EXCEPTION_POINTERS
{
}

/// <summary>
/// Passed only by pointer: a C stream.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct _iobuf
{
}

/// <summary>
/// Passed only by pointer: what a thrown C++ object is and how it is destroyed.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _s__ThrowInfo
{
}

/// <summary>
/// A decimal number: 0 sign (0 non-negative, 1 negative), 4 integer digit count, 8 fraction digit
/// count, 20 pointer to the digits, values 0 to 9, most significant first.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct bc_struct
{
}

/// <summary>
/// 0: pointer to its zero number.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct MyBCMath
{
}

/// <summary>
/// Three number pointers, at 0, 4 and 8.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct RSABCMath
{
}

internal static class NativeHeap
{
    internal static unsafe void Free(uint handle)
    {
        Module1.FreeMemory((void*)handle);
    }
}
