using System.Collections.Generic;
using TorraVo;
using Xunit;

// Global is one per process: the tests that share it run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorraVo.Tests
{
    /// <summary>What the test host was told through its callback.</summary>
    public class HostCall
    {
        public int Command;
        public string Name;
        public long Value;
    }

    /// <summary>
    /// Plays the host: records every callback, answers errors with ErrorAnswer and new objects with
    /// the next instance number of class 7.
    /// </summary>
    public unsafe abstract class TestHost
    {
        public const int ErrorAnswer = 77;
        protected readonly List<HostCall> Calls = new List<HostCall>();
        private static int s_lastProxy;
        private static uint s_lastObject;

        protected TestHost()
        {
            Global.GetGlobals().g_CallBack = this.CallBack;
        }

        private int CallBack(int id, int command, DskParam* pParam, DskParam* pReturn, string name, ShortDskObjectId* pOid)
        {
            Calls.Add(new HostCall { Command = command, Name = name, Value = pParam == null ? 0 : pParam->value });
            if (command == CallBackCommand.NewObject)
            {
                pOid->classNo = 7;
                pOid->instNo = ++s_lastObject;
            }
            return command == CallBackCommand.Error ? ErrorAnswer : 0;
        }

        protected static CDotNetObject Proxy(object target)
        {
            CDotNetObject proxy = new CDotNetObject(++s_lastProxy);
            proxy.SetTarget(target);
            return proxy;
        }

        protected static ShortDskObjectId NewOid()
        {
            return new ShortDskObjectId { classNo = 7, instNo = ++s_lastObject };
        }

        protected static object Mapped(long oidValue)
        {
            return Global.GetGlobals().g_ObjectMapper.Get(new ManagedShortOid((ShortDskObjectId*)&oidValue));
        }
    }
}
