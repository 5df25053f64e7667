/*
 * Value-type id that pairs a class number with an instance number, records the managed id of the
 * thread that built it, and copies to and from the host's ShortDskObjectId.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace TorraVo
{
    [StructLayout(LayoutKind.Sequential)]
    public struct ManagedShortOid
    {
        private uint m_class;
        private ulong m_inst;
        /// <summary>
        /// Default struct equality compares every field, so two oids with the same class and
        /// instance but built on different threads are distinct dictionary keys.
        /// </summary>
        private int m_thread;

        public static ManagedShortOid NullOid()
        {
            return new ManagedShortOid(0, 0);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsNullOid()
        {
            return ((m_class == 0) && (m_inst == 0));
        }

        public unsafe ManagedShortOid(ShortDskObjectId* pOid)
        {
            // Keeps only the low 24 bits of classNo, so 0x12ABCDEF becomes 0x00ABCDEF.
            this.m_class = (uint)(pOid->classNo & (0x00FFFFFF));
            this.m_inst = pOid->instNo;
            this.m_thread = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Writes this oid into the host's ShortDskObjectId.
        /// </summary>
        public unsafe void CopyTo(ShortDskObjectId* pOid)
        {
            pOid->classNo = this.m_class;
            pOid->instNo = (uint)this.m_inst;
        }

        public ManagedShortOid(uint classId, ulong instNo)
        {
            this.m_class = classId;
            this.m_inst = instNo;
            this.m_thread = Thread.CurrentThread.ManagedThreadId;
        }
    }
}
