// Stand-in for the assembly's native module: only the functions that the managed code calls. The
// real module's fibers are not rebuilt; the call runs on the caller's thread.
using System;
using System.Runtime.InteropServices;

internal static unsafe class Module1
{
    /// <summary>The count that means "all the rest of the source" for Assign.</summary>
    public const uint Remainder = uint.MaxValue;

    /// <summary>A small block that stands for the fiber; DeleteFiber frees it.</summary>
    public static void* CreateFiber()
    {
        return (void*)Marshal.AllocHGlobal(IntPtr.Size);
    }

    public static void DeleteFiber(void* fiber)
    {
        if (fiber != null)
        {
            Marshal.FreeHGlobal((IntPtr)fiber);
        }
    }

    // The native string block: characters inline in bytes 0-15 while the capacity at byte 20 is
    // under 16, else a heap buffer whose address is at byte 0; the size at byte 16.
    private static byte* Chars(std.NativeBlock* block)
    {
        return *Capacity(block) < 16 ? (byte*)block : *(byte**)block;
    }

    private static uint* Size(std.NativeBlock* block)
    {
        return (uint*)((byte*)block + 16);
    }

    private static uint* Capacity(std.NativeBlock* block)
    {
        return (uint*)((byte*)block + 20);
    }

    public static void Reset(std.NativeBlock* block, bool built, uint newSize)
    {
        if (built && *Capacity(block) >= 16)
        {
            Marshal.FreeHGlobal((IntPtr)(*(byte**)block));
        }
        *Capacity(block) = 15;
        *Size(block) = newSize;
        ((byte*)block)[newSize] = 0;
    }

    public static void Assign(std.NativeBlock* target, std.NativeBlock* source, uint pos, uint count)
    {
        uint n = Math.Min(count, *Size(source) - pos);
        if (n >= 16)
        {
            *(byte**)target = (byte*)Marshal.AllocHGlobal((int)n + 1);
            *Capacity(target) = n;
        }
        byte* chars = Chars(target);
        Buffer.MemoryCopy(Chars(source) + pos, chars, n, n);
        chars[n] = 0;
        *Size(target) = n;
    }
}
