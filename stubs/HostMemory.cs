// Stand-in for the host's memory for parameter blocks: it hands out DskParams and parameter lists
// that lie below 2 GB, because a list names its entries by 4-byte addresses. One block is mapped
// low through libc's mmap and handed out in order; nothing is given back. The example and the
// tests use it in the host's place.
using System;
using System.Runtime.InteropServices;

public static unsafe class HostMemory
{
    private const int BlockSize = 1 << 20;
    private const long Limit = 0x80000000L;
    private static byte* s_block;
    private static int s_used;

    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

    private static byte* Allocate(int size)
    {
        if (s_block == null)
        {
            // A hint, not MAP_FIXED; PROT_READ|PROT_WRITE and MAP_PRIVATE|MAP_ANONYMOUS.
            IntPtr p = mmap((IntPtr)0x10000000, (UIntPtr)BlockSize, 0x3, 0x22, -1, IntPtr.Zero);
            if ((long)p == -1 || (long)p + BlockSize > Limit)
            {
                throw new OutOfMemoryException("The host's parameter memory could not be mapped below 2 GB.");
            }
            s_block = (byte*)p;
        }
        size = (size + 15) & ~15;
        if (s_used + size > BlockSize)
        {
            throw new OutOfMemoryException("The host's parameter memory is used up.");
        }
        byte* block = s_block + s_used;
        s_used += size;
        return block;
    }

    /// <summary>A DskParam with the given format and value, an input (usage 1) unless told.</summary>
    public static DskParam* NewParam(short format, long value, byte usage = 1)
    {
        DskParam* dp = (DskParam*)Allocate(sizeof(DskParam));
        dp->format = format;
        dp->usage = usage;
        dp->value = value;
        return dp;
    }

    /// <summary>The parameter list of an Invoke: a header whose ushort at byte 8 counts the
    /// entries, then their 4-byte addresses from byte 16. Entry 0 is the member name, entries 1 and
    /// 2 are the host's own and left empty, the arguments follow.</summary>
    public static DskParam* NewInvokeList(string memberName, params DskParam*[] args)
    {
        int count = 3 + args.Length;
        DskParam* list = (DskParam*)Allocate(16 + 4 * count);
        *(ushort*)((byte*)list + 8) = (ushort)count;
        *((int*)list + 4) = (int)NewParam(DskFormat.StringUtf8, (long)new TorraVo.StringConverter(memberName).AsCharacter());
        for (int k = 0; k < args.Length; k++)
        {
            *((int*)list + 4 + 3 + k) = (int)args[k];
        }
        return list;
    }
}
