/*
 * Wraps a native heap handle and frees it when released.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ByteArray
{
    private int data;

    public void Release()
    {
        uint handle = (uint)data;
        if (handle != 0u)
        {
            NativeHeap.Free(handle);
        }
        // Zeroing the handle makes a repeated Release skip the free.
        data = 0;
    }
}
