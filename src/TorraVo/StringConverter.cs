/*
 * Holds one string both as a managed string and as an ANSI char pointer, built from either form.
 * Only the string constructor allocates native memory, and Dispose frees it.
 */
using System;
using System.Runtime.InteropServices;

namespace TorraVo
{
    public class StringConverter : IDisposable
    {

        public unsafe StringConverter(sbyte* pStr)
        {
            this.ptrStr = (IntPtr)pStr;
            // Borrows the caller's buffer, so pStr must stay valid while AsCharacter is used, and
            // Dispose does not free it.
            this.sysStr = Marshal.PtrToStringAnsi(this.ptrStr);
        }

        public StringConverter(string str)
        {
            this.sysStr = str;
            this.globalHeap = Marshal.StringToCoTaskMemAnsi(str);
            this.ptrStr = this.globalHeap;
        }

        public static unsafe string CharacterToString(sbyte* pInStr)
        {
            return Marshal.PtrToStringAnsi((IntPtr)pInStr);
        }

        public unsafe sbyte* AsCharacter()
        {
            return (sbyte*)(void*)this.ptrStr;
        }

        public string AsString()
        {
            return this.sysStr;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Marshal.FreeCoTaskMem(this.globalHeap);
                // Zeroing the handle makes a second Dispose do nothing, as FreeCoTaskMem ignores
                // IntPtr.Zero.
                this.globalHeap = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private IntPtr globalHeap;
        private IntPtr ptrStr;
        private string sysStr;
    }
}
