// The example plays the host's part: it sets the callback, makes proxies and calls them with
// parameter blocks from the host's low memory, and prints what comes back.
using System;
using TorraVo;

static unsafe class Program
{
    /// <summary>
    /// Passed to GetType as the assembly part in full display form; Math and Activator are found
    /// through the short name mscorlib instead.
    /// </summary>
    const string SystemAssembly = "System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
    const string DrawingAssembly = "System.Drawing, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

    /// <summary>
    /// Instance numbers of the host objects this example hands out; pre-incremented, so the first
    /// object gets 1.
    /// </summary>
    static uint s_lastObject;
    /// <summary>
    /// Proxy ids; each proxy takes the next one, and the tests show a second proxy with a used id
    /// throws.
    /// </summary>
    static int s_lastProxy;

    /// <summary>
    /// The bridge's only way back to the host: errors arrive with their code in pParam-&gt;value
    /// and the message in name, new objects must get an id written into *pOid, and events carry the
    /// handler name. The tests show Invoke passing the answer to an error back as its own result,
    /// so answering 0 here makes even a failed call return 0.
    /// </summary>
    static int HostCallBack(int id, int command, DskParam* pParam, DskParam* pReturn, string name, ShortDskObjectId* pOid)
    {
        switch (command)
        {
            case CallBackCommand.Error:
                Console.WriteLine("error 0x{0:X}: {1}", pParam->value, name);
                break;
            case CallBackCommand.NewObject:
                *pOid = NewObjectId();
                Console.WriteLine("new object {0}: {1}", pOid->instNo, name);
                break;
            case CallBackCommand.Event:
                // The event's argument object reaches the host as a ShortDskObjectId held in place
                // in the value field, so it is read through a pointer cast.
                Console.WriteLine("event {0}: args object {1}", name, ((ShortDskObjectId*)&pParam->value)->instNo);
                break;
        }
        return 0;
    }

    /// <summary>
    /// Every object gets class 1, and instance numbers count up from 1.
    /// </summary>
    static ShortDskObjectId NewObjectId()
    {
        ShortDskObjectId oid = new ShortDskObjectId();
        oid.classNo = 1;
        oid.instNo = ++s_lastObject;
        return oid;
    }

    static DskParam* Int(long value)
    {
        return HostMemory.NewParam(DskFormat.Integer, value);
    }

    /// <summary>Invokes member on the proxy with the arguments and returns the result block.</summary>
    static DskParam* Call(CDotNetObject proxy, string member, params DskParam*[] args)
    {
        // An output block (usage 2) with format 0, so Invoke sets both the format and the value of
        // the result.
        DskParam* result = HostMemory.NewParam(0, 0, 2);
        // Invoke's answer is dropped; failures show up through the Error callback instead.
        proxy.Invoke(HostMemory.NewInvokeList(member, args), result);
        return result;
    }

    /// <summary>
    /// A returned object parameter holds its host id in place. The mapper gives back the managed
    /// object registered for that id, and a fresh proxy is bound to it.
    /// </summary>
    static CDotNetObject ProxyOf(DskParam* objectParam)
    {
        CDotNetObject proxy = new CDotNetObject(++s_lastProxy);
        proxy.SetTarget(Global.GetGlobals().g_ObjectMapper.Get(new ManagedShortOid((ShortDskObjectId*)&objectParam->value)));
        return proxy;
    }

    static void Main()
    {
        // Must be set before the first call, since new objects and errors are reported through it.
        Global.GetGlobals().g_CallBack = HostCallBack;

        CDotNetObject math = new CDotNetObject(++s_lastProxy);
        // A type proxy for static calls; the member string picks the overload by parameter type
        // names in parentheses, separated by semicolons.
        math.GetType("mscorlib", "System.Math");
        Console.WriteLine("Math.Max(3, 7) = {0}", Call(math, "Max (System.Int32;System.Int32)", Int(3), Int(7))->value);

        CDotNetObject color = new CDotNetObject(++s_lastProxy);
        color.GetType(DrawingAssembly, "System.Drawing.Color");
        // Color is returned as an object, so the NewObject callback prints its new id and the
        // result holds that id.
        DskParam* fromArgb = Call(color, "FromArgb (System.Int32;System.Int32;System.Int32)", Int(0x12), Int(0x34), Int(0x56));
        uint packed;
        // Packs red into the low byte and drops alpha: FromArgb(0x12, 0x34, 0x56) prints
        // 0x00563412.
        ProxyOf(fromArgb).GetColor(&packed);
        Console.WriteLine("GetColor = 0x{0:X8}", packed);

        CDotNetObject timerType = new CDotNetObject(++s_lastProxy);
        timerType.GetType(SystemAssembly, "System.Timers.Timer");
        // The Timer type gets its own host id, so it can be passed below as an Object argument and
        // found again through the mapper.
        ShortDskObjectId typeOid = NewObjectId();
        timerType.SetJadeOid(new ManagedShortOid(&typeOid));
        CDotNetObject activator = new CDotNetObject(++s_lastProxy);
        activator.GetType("mscorlib", "System.Activator");
        // The 8-byte id is reinterpreted as the long value of the parameter block.
        DskParam* timer = Call(activator, "CreateInstance (System.Type)", HostMemory.NewParam(DskFormat.Object, *(long*)&typeOid));
        CDotNetObject timerProxy = ProxyOf(timer);
        // True enables the handler, so each firing of Disposed calls back with the name
        // timerDisposed.
        timerProxy.RegisterForEvent("Disposed", "timerDisposed", true);
        // Dispose fires Disposed, and HostCallBack prints the event line.
        Call(timerProxy, "Dispose");

        // An unknown member is reported through the Error callback, which prints the code and
        // message.
        Call(math, "NoSuchMethod");
    }
}
