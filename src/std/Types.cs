using System.Runtime.InteropServices;

namespace std
{
    /// <summary>
    /// std::string: the text in buffer while it fits in 15 characters and a terminator, else a
    /// pointer to it at the start of buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal unsafe struct basic_string
    {
        internal fixed sbyte buffer[16];
        internal uint size;
        internal uint capacity;
    }

    /// <summary>
    /// Passed only by pointer: a vtable pointer, the message and whether it is owned.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct exception
    {
    }

    [StructLayout(LayoutKind.Explicit, Size = 36)]
    internal struct logic_error
    {
        [FieldOffset(12)]
        internal basic_string message;
    }

    /// <summary>
    /// A buffer pointer at 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct aq
    {
    }

    /// <summary>
    /// An allocator, with no state.
    /// </summary>
    internal struct allocator
    {
    }

    internal struct ar
    {
        /// <summary>
        /// Passed only by pointer.
        /// </summary>
        internal struct _Node
        {
        }
    }
}
