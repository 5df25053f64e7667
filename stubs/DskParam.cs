// Stand-in for the host runtime's header: its parameter block, its short object id, the format codes
// and the callback command numbers, as shared/HOST.md reads them from the bridge's code. The host
// itself is not part of this project.
using System.Runtime.InteropServices;

/// <summary>One parameter block of the host, 16 bytes.</summary>
[StructLayout(LayoutKind.Explicit, Size = 16)]
public struct DskParam
{
    [FieldOffset(0)] public short format;
    /// <summary>1 input, 2 output, 3 input and output.</summary>
    [FieldOffset(2)] public byte usage;
    /// <summary>Byte count of a Binary value.</summary>
    [FieldOffset(4)] public int length;
    /// <summary>The value, the address of text or bytes, or a ShortDskObjectId in place.</summary>
    [FieldOffset(8)] public long value;
}

/// <summary>The host's object id: only the low 24 bits of classNo are the class.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct ShortDskObjectId
{
    public uint classNo;
    public uint instNo;
}

/// <summary>The host's format codes of a DskParam.</summary>
public static class DskFormat
{
    public const short Binary = 2;
    public const short Object = 3;
    public const short Integer = 4;
    public const short Any = 5;
    public const short Real = 6;
    public const short Boolean = 7;
    public const short Decimal = 8;
    public const short Timestamp = 18;
    public const short StringUtf8 = 51;
}

/// <summary>The commands that the bridge sends through the host's callback.</summary>
public static class CallBackCommand
{
    public const int Error = 1;
    public const int NewObject = 2;
    public const int Event = 3;
}
