namespace TorraVo
{
    public abstract class Root
    {
        private uint m_threadId;

        /// <summary>
        /// The creating thread's managed id is captured once at construction and returned
        /// unchanged by GetCreatingThread.
        /// </summary>
        public Root()
        {
            this.m_threadId = (uint)System.Threading.Thread.CurrentThread.ManagedThreadId;
        }
        abstract unsafe public int CallBack(int command, DskParam* pParam, DskParam* pRetn, string name, ShortDskObjectId* pOid);

        public uint GetCreatingThread()
        {
            return this.m_threadId;
        }
    }
}
