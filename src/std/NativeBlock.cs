/*
 * Gives a 24-byte sequential struct a copy step and a teardown step: CopyConstruct zeroes the ints
 * at byte offsets 16 and 20, resets the target, then assigns from the source with
 * Module1.Remainder.
 */
namespace std
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [UnsafeValueType, NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct NativeBlock
    {
        [SpecialName]
        public static unsafe void CopyConstruct(NativeBlock* target, NativeBlock* source)
        {
            *((int*) (((byte*) target) + 0x10)) = 0;
            *((int*) (((byte*) target) + 20)) = 0;
            Module1.Reset(target, false, 0);
            Module1.Assign(target, source, 0, Module1.Remainder);
        }

        [SpecialName]
        public static unsafe void Destruct(NativeBlock* block)
        {
            // Passes true where CopyConstruct passes false to the same Module1.Reset call.
            Module1.Reset(block, true, 0);
        }
    }
}
