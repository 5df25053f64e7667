/*
 * Wraps one .NET value behind an integer id so a host can call into it: either an instance set by
 * SetTarget, or a Type set by GetType, whose methods are then called statically. The constructor
 * registers the proxy in the shared Global.g_Id2Proxy map, and DestroyObject removes it from there
 * and removes the target from g_ObjectMapper. Invoke reads the member name and arguments from the
 * host's DskParam block, picks a method by reflection, converts values through Convert, then
 * writes by-ref arguments and the result back. Calls out to the host go through Global.CallBack,
 * which runs them one at a time under a single lock. Event subscriptions are kept per event name
 * in m_eventHandlers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using TorraVo;
using System.Reflection;
using System.Drawing;
using System.Runtime.InteropServices;

namespace TorraVo
{
    public partial class CDotNetObject : Root
    {
            /// <summary>
            /// One handler per event name; RegisterForEvent adds an entry only for a new name, and
            /// UnRegisterForEvent and EndAllEvents remove entries.
            /// </summary>
            private readonly Dictionary<string, EventHandler> m_eventHandlers = new Dictionary<string, EventHandler>();
            /// <summary>
            /// Key used by both AddToIdMap and RemoveFromIdMap, so the two calls only reach the
            /// same map entry while this value stays the same between them.
            /// </summary>
            private int m_id;
            /// <summary>
            /// Either an instance, or a Type from GetType; Invoke treats a Type as a static target,
            /// and ImplementedEvents reads the events of the Type itself.
            /// </summary>
            private object m_object;

            private CDotNetObject m_owner;
            unsafe private void* pProcessAgent;

            /// <summary>
            /// Registering here means the id must not already be in g_Id2Proxy, because the
            /// Dictionary.Add under ObjectMap.Add throws ArgumentException on a duplicate key.
            /// </summary>
            public CDotNetObject(int id) 
            {
                this.m_id = id;
                this.AddToIdMap();
            }

        public virtual void AddToIdMap()
        {
            Global.GetGlobals().g_Id2Proxy.Add(this.m_id, this);
        }

        /// <summary>
        /// Tags every host call with GetId rather than m_id, so a subclass that overrides GetId
        /// changes which id the host sees.
        /// </summary>
        public override unsafe int CallBack(int command, DskParam* pParam, DskParam* pReturn, string name, ShortDskObjectId* pOid)
        {
            return Global.CallBack(this.GetId(), command, pParam, pReturn, name, pOid);
        }

        public virtual int DotNetType()
        {
            return 1;
        }

            public virtual int GetId()
            {
                return this.m_id;
            }

        public virtual void RemoveFromIdMap()
        {
            Global.GetGlobals().g_Id2Proxy.Remove(this.m_id);
        }

        public void DeleteJomObject()
        {
        }

        /// <summary>
        /// Asks the host for a new object standing for obj and maps obj to it.
        /// </summary>
        public unsafe ManagedShortOid CreateJomObject(object obj)
        {
            ShortDskObjectId oid = new ShortDskObjectId();
            // The callback receives the address of the zeroed stack oid, and whatever that oid
            // holds afterwards is what AddMapping records and what the returned ManagedShortOid
            // wraps.
            this.CallBack(CallBackCommand.NewObject, null, null, obj.GetType().FullName, &oid);
            Convert.AddMapping(obj, &oid);
            return new ManagedShortOid(&oid);
        }


        /// <summary>
        /// The teardown order is id map, object mapper, then the target's Dispose. An exception in
        /// any of these steps skips the steps after it, is logged, and is reported to the host. The
        /// final Dispose of the proxy runs in either case, and only when the proxy is IDisposable.
        /// </summary>
        public void DestroyObject()
        {
            IDisposable disposable;

                try
                {
                    // Remove from the Id Mapping.
                    this.RemoveFromIdMap();

                    // Remove the object from the Object Mapper
                    Global.GetGlobals().g_ObjectMapper.Remove(this.m_object);

                    if (this.m_object is IDisposable)
                    {
                        (this.m_object as IDisposable).Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Global.Log(string.Format("Failed to dispose .NET object. {0}", ex.Message));
                    this.ReportError(ex, 0x38F8, null, null);
                }

                disposable = this as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
        }

        //
        // Helper methods
        //
        public int GetType(string AsmName, string TypName)
        {
            try
            {
                // Builds an assembly-qualified name, e.g. "System.Text.StringBuilder, mscorlib".
                // The Type itself is stored as the target, so later Invoke calls become static
                // calls. An unknown type makes Type.GetType return null here, which gives 0x38F1
                // without a report; an exception thrown by the lookup is logged and reported with
                // the same code.
                this.m_object = System.Type.GetType(TypName + ", " + AsmName);

                if (this.m_object == null)
                {
                    return 0x38F1;
                }
            }
            catch (Exception exception)
            {
                Global.Log(string.Format("Failed to create .NET object. {0}", exception.Message));
                return ReportError(exception, 0x38F1, null, null);
            }

            return 0;
        }
        
        public EventHandler FindEvent(string key)
        {
            EventHandler handler = null;
            // TryGetValue leaves handler null when the key is absent, so the result is null for an
            // unregistered event.
            m_eventHandlers.TryGetValue(key, out handler);
            return handler;
        }

        /// <summary>
        /// Reads m_id directly, unlike GetId, which a subclass can override.
        /// </summary>
        public int GetDotNetId()
        {
            return this.m_id;
        }

            public object GetTarget()
            {
                return this.m_object;
            }

        /// <summary>
        /// Only casts the untyped pointers and forwards to the typed overload.
        /// </summary>
        public unsafe int ImplementedEvents(void* pParams, void* pReturn)
        {
            return this.ImplementedEvents((DskParam*)pParams, (DskParam*)pReturn);
        }

        /// <summary>
        /// Writes the names of the public events of the target's type, or of the target itself
        /// when it is a Type, into pReturn as one string separated by ';'.
        /// </summary>
        public unsafe int ImplementedEvents(DskParam* pParams, DskParam* pReturn)
        {
            // The ?? picks the stored Type itself when GetType set one, so its own events are
            // listed rather than those of System.Type; a null target throws
            // NullReferenceException.
            Type type = (this.m_object as Type) ?? this.m_object.GetType();
            // A type with events Click and Load gives "Click;Load", in the order GetEvents returns
            // them; a type with no events gives an empty string.
            string names = string.Join(";", Array.ConvertAll(type.GetEvents(), ev => ev.Name));
            // No create delegate is needed, because a string always takes the String case in
            // ToDskParam and never reaches the oid path.
            new Convert(null).ToDskParam(names, pReturn);
            return 0;
        }

        /// <summary>
        /// Only casts the untyped pointers and forwards to the typed overload.
        /// </summary>
        public unsafe int Invoke(void* pParams, void* pReturn)
        {
            return this.Invoke((DskParam*)pParams, (DskParam*)pReturn);
        }

        /// <summary>
        /// Entry 0 of the list is the member name. A target that is a Type, as GetType sets it,
        /// takes a static call.
        /// </summary>
        public unsafe int Invoke(DskParam* pParams, DskParam* pReturn)
        {
            // Reads the fifth int of the params block (byte offset 16) as a 32-bit pointer to the
            // entry holding the name. Arguments follow at int slots 7 and up, which InvokeMethod
            // reads with the same offset arithmetic.
            DskParam* pName = (DskParam*)*((int*)pParams + 4);
            string memberName = StringConverter.CharacterToString((sbyte*)pName->value);
            // Passing CreateJomObject lets ToDskParam create a new host object for any result or
            // by-ref value that has no mapped oid yet.
            Convert converter = new Convert(this.CreateJomObject);
            Type type = this.m_object as Type;
            if (type != null)
            {
                // The Type is passed as the search type and null as the instance, which is how
                // MethodInfo.Invoke calls a static method.
                return this.InvokeMethod(type, null, memberName, converter, pParams, pReturn);
            }
            // An instance target is searched by its runtime type, not by its declared type.
            return this.InvokeMethod(this.m_object, memberName, converter, pParams, pReturn);
        }

        /// <summary>
        /// A repeat call for a known event name keeps the first handler and its handlerName and
        /// only updates enabled. So registering twice and then unregistering once removes the
        /// handler completely. U1 marshals enable as a single byte.
        /// </summary>
        public int RegisterForEvent(string eventName, string handlerName, [MarshalAs(UnmanagedType.U1)] bool enable)
        {
            EventHandler eventHandler = null;
            if (!m_eventHandlers.TryGetValue(eventName, out eventHandler))
            {
                eventHandler = new EventHandler(this, eventName);
                eventHandler.jadeHandlerName = handlerName;
                eventHandler.Initialize();
                m_eventHandlers.Add(eventName, eventHandler);
            }
            eventHandler.enabled = enable;

            return 0;
        }

        public int ReportError(int jadeError, string pItem)
        {
            // With no exception and no message given, pItem becomes the name sent to the host.
            return this.ReportError(null, jadeError, pItem, null);
        }

        /// <summary>
        /// Sends the error code to the host as an Integer, named by the message, else the
        /// exception's message, else pItem, and returns the host's answer.
        /// </summary>
        public unsafe int ReportError(Exception ex, int jadeError, string pItem, string message)
        {
            DskParam error = new DskParam();
            error.format = DskFormat.Integer;
            error.usage = 1;
            error.value = jadeError;
            // Example: with message null and an exception whose Message is "x", the name is "x";
            // with both null, the name is pItem, which may itself be null.
            string name = message ?? (ex != null ? ex.Message : pItem);
            return this.CallBack(CallBackCommand.Error, &error, null, name, null);
        }

        public void SetTarget(object obj)
        {
            // Set the target before SetJadeOid, which maps whatever target is current at that
            // moment.
            this.m_object = obj;
        }

        public void SetDotNetId(int id)
        {
            this.m_id = id;
        }

        public void SetJadeOid(ManagedShortOid pRuntimeOid)
        {
            // DestroyObject later removes this mapping by the same target, so replacing the target
            // in between leaves the two calls working on different keys.
            Global.GetGlobals().g_ObjectMapper.Add(m_object, pRuntimeOid);
        }

        public unsafe int GetColor(uint* color)
        {
            try
            {
                // The unboxing throws InvalidCastException for a target that is not a Color, or
                // NullReferenceException for a null target; both are SystemExceptions and are
                // reported. On success the colour is packed with red in the low byte and alpha
                // dropped: R=0x12, G=0x34, B=0x56 gives 0x563412.
                Color value = (Color)this.m_object;
                *color = (uint)(value.R | (value.G << 8) | (value.B << 16));
            }
            catch (SystemException exception)
            {
                return this.ReportError(exception, 0x38F3, null, null);
            }

            return 0;
        }

        public int GetFont(ref string fontName, ref float pointSize, ref bool bold, ref bool italic, ref bool strikeout, ref bool underline)
        {
            try
            {
                // A failed cast leaves every ref argument at the caller's value. SizeInPoints
                // converts from whatever unit the Font was created with.
                Font font = (Font)this.m_object;
                fontName = font.Name;
                pointSize = font.SizeInPoints;
                bold = font.Bold;
                italic = font.Italic;
                strikeout = font.Strikeout;
                underline = font.Underline;
            }
            catch (SystemException exception)
            {
                return ReportError(exception, 0x38F3, null, null);
            }

            return 0;
        }

        public unsafe int GetBoxed(DskParam* dp)
        {
            try
            {
                // Copy primitive value types, DateTime, String, and Decimal by value.
                System.Type type = this.m_object.GetType();
                    // DateTime, string and decimal are named because they are not primitive. The
                    // converter has no create delegate, so an IntPtr target, which is primitive
                    // but has TypeCode Object, can only go out as an oid that is already mapped.
                    if (
                        type.IsPrimitive ||
                        (type == typeof(System.DateTime)) ||
                        (type == typeof(string)) ||
                        (type == typeof(Decimal))
                        )
                    {
                        new Convert(null).ToDskParam(this.m_object, dp);
                        return 0;
                    }

                    // Copy primitive arrays of byte by value.
                    if (type.IsArray && (type.GetElementType() == typeof(byte)))
                    {
                        // A byte array goes out as a fresh unmanaged copy made by ArrayToDskParam.
                        new Convert(null).ArrayToDskParam(this.m_object, dp);
                        return 0;
                    }

                    // Return an error for everything else.
                    return 0x38F3;
                }
                catch (SystemException exception)
                {
                    // Unsupported types fall through to the plain 0x38F3 return without a report;
                    // only exceptions, such as a null target, are reported to the host.
                    return this.ReportError(exception, 0x38F3, null, null);
                }
            }

        public int EndAllEvents()
        {
            // The keys are copied first because UnRegisterForEvent removes entries from
            // m_eventHandlers, and changing a Dictionary while enumerating its live Keys throws
            // InvalidOperationException.
            foreach (string key in new List<string>(m_eventHandlers.Keys))
            {
                this.UnRegisterForEvent(key);
            }

            return 0;
        }

        public int UnRegisterForEvent(string eventName)
        {
            EventHandler eventHandler = null;
            // An unknown name is ignored and still returns 0.
            if (m_eventHandlers.TryGetValue(eventName, out eventHandler))
            {
                eventHandler.enabled = false;
                eventHandler.RemoveDynamicEventHandler();
                m_eventHandlers.Remove(eventName);
            }

            return 0;
        }

        /// <summary>
        /// Chooses the method in one of three ways, based on what follows a space in memberName:
        /// "Name (types)" gives an exact signature, "Name token" chooses by MetadataToken only when
        /// the plain name is overloaded, and a bare "Name" must be unique. The arguments are
        /// converted, the call runs between CreateFiber and DeleteFiber, and then the by-ref
        /// arguments and the result go back to the host.
        /// </summary>
        unsafe private int InvokeMethod(Type objType, object obj, string memberName, Convert converter, DskParam* pParams, DskParam* pReturn)
        {
            MethodInfo method;
            BindingFlags findFlags;
            ushort methodArgCount;
            string[] typeNames;
            char[] separators;
            object[] aArgs;
            Type[] aTypeList;
            int index;
            int spaceIndex;
            int e;
            string typeNumber;
            string typeList;
            ParameterInfo[] paramInfos;
            MethodInfo[] methodInfos;
            MethodInfo methodItem;
            DskParam* param;
            void* handle;
            object boxedResult;
            typeNumber = null;
            paramInfos = null;
            methodInfos = null;
            methodItem = null;
            separators = null;
            boxedResult = null;
            typeList = null;

            //
            // Get the method.
            //
            spaceIndex = memberName.IndexOf(' ');
            // Example: "Add (System.Int32;System.String)" gives memberName "Add" and typeList
            // "(System.Int32;System.String)". A space at index 0 is not treated as a separator.
            if(spaceIndex > 0)
            {
                typeNumber = memberName.Substring(spaceIndex + 1);
                typeList = typeNumber;
                memberName = memberName.Substring(0, spaceIndex);
            }

            // Only public members are searched; static and instance members are both included.
            findFlags = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod;

            method = null;

            // Get the number of method parameters
            methodArgCount = *((ushort*)((byte*)pParams + 8));
            // The ushort at byte offset 8 counts every entry, and the first three are not
            // arguments: a count of 5 means two arguments, at int slots 7 and 8. A count below 3
            // wraps the ushort to a value near 65535.
            methodArgCount -= 3;

            // Find the MethodInfo for the .NET method and invoke it.
            aArgs = new object[methodArgCount];
            aTypeList = new Type[methodArgCount];
            
            if (typeList != null && typeList.StartsWith("("))
            {
                // We need to parse the string encoding the types of the parameters.
                // The string is a semicolon or comma delimited list of type names or System.TypeCode numbers.
                separators = new char[] { ';' };
                // trim the brackets
                typeList = typeList.Substring(1, typeList.Length - 2);

                if (typeList.Length > 0)
                {
                    typeNames = typeList.Split(separators);
                    // Semicolons are tried first because assembly-qualified names contain commas.
                    // Commas are tried only when the semicolon split gives the wrong count, e.g.
                    // "System.Int32,System.String" with two arguments.
                    if (typeNames.Length != methodArgCount)
                    {
                        separators = new char[] { ',' };
                        typeNames = typeList.Split(separators);
                        if (typeNames.Length != methodArgCount)
                        {
                            return ReportError(null, 0x38F0, null, "Parameter type and number mismatch");
                        }
                    }
                    // Make a list of the types of the parameters.
                    for (index = 0; index < methodArgCount; ++index)
                    {
                        // A name that Type.GetType cannot resolve is read as a TypeCode number:
                        // "9" is Int32, giving System.Int32. A number that names no TypeCode
                        // leaves the slot null, and text that is not a number makes Int32.Parse
                        // throw FormatException out of this method.
                        aTypeList[index] = System.Type.GetType(typeNames[index]);
                        if (aTypeList[index] == null)
                        {
                            typeNumber = System.Enum.GetName(typeof(System.TypeCode), System.Int32.Parse(typeNames[index]));
                            if (typeNumber != null)
                            {
                                aTypeList[index] = System.Type.GetType("System." + typeNumber);
                            }
                        }
                    }
                    // After conversion, each slot takes the runtime type of the value FromDskParam
                    // produced, so the search uses the actual argument types; a null value keeps
                    // the type parsed above.
                    for (index = 0; index < methodArgCount; ++index)
                    {
                        // Create .NET objects and boxed value types for what ever was passed in pParams.
                        converter.FromDskParam(ref aArgs[index], aTypeList[index], *((int*)pParams + 4 + 3 + index));

                        if ((aArgs[index] != null))
                        {
                            aTypeList[index] = aArgs[index].GetType();
                        }
                    }
                }
                // GetMethod with a types array returns null rather than throwing when no overload
                // matches, which leads to the report below.
                method = objType.GetMethod(memberName, findFlags, null, aTypeList, null);
            }
            else
            {
                try
                {
                    // GetMethod by name alone throws AmbiguousMatchException when more than one
                    // public method has this name.
                    method = objType.GetMethod(memberName, findFlags);
                }
                catch (System.Reflection.AmbiguousMatchException )
                {
                    // Without a metadata token the overload cannot be chosen.
                    if (typeNumber == null) { throw; }
                    // System.Convert is written out because TorraVo.Convert would otherwise be
                    // found. The suffix must be the decimal MetadataToken of the wanted overload;
                    // if no method carries that token, method stays null.
                    Int32 jomChoice = System.Convert.ToInt32(typeNumber);
                    methodInfos = objType.GetMethods(findFlags);

                    for (index = 0; index < methodInfos.Length; ++index)
                    {
                        methodItem = methodInfos[index];
                        if (methodItem.MetadataToken == jomChoice)
                        {
                            method = methodItem;
                            break;
                        }
                    }
                }
                if (method != null)
                {
                    // Arguments convert to the declared parameter types; a method with fewer
                    // parameters than methodArgCount makes paramInfos[index] throw
                    // IndexOutOfRangeException.
                    paramInfos = method.GetParameters();

                    for (index = 0; index < methodArgCount; ++index)
                    {
                        // Create the parameters.
                        converter.FromDskParam(ref aArgs[index], paramInfos[index].ParameterType, *((int*)pParams + 4 + 3 + index));
                    }
                }
            }

            // Invoke the method.
            if (method == null)
            {
                // When no method is found, the host's answer to the error report becomes this
                // call's return value.
                e = ReportError(null, 0x38EE, null, null);
            }
            else
            {
                // Invoke the method.
                handle = null;
                try
                {
                    // DeleteFiber runs in finally, so it gets the handle even when the invoked
                    // method throws; that exception still leaves InvokeMethod. If CreateFiber
                    // itself throws, DeleteFiber receives null.
                    handle = Module1.CreateFiber();

                    boxedResult = method.Invoke(obj, aArgs);
                }
                finally
                {
                    Module1.DeleteFiber(handle);
                }

                // Copy back all the by-reference parameters.
                for (index = 0; index < methodArgCount; ++index)
                {
                    // MethodInfo.Invoke stores the final values of ref and out parameters back
                    // into aArgs, which is what gets copied here.
                    param = (DskParam*)*((int*)pParams + 4 + 3 + index);
                    // Only parameters whose usage is 2 or 3 are written back, so
                    // changes made by the method to by-reference arguments reach the host.
                    if ((param->usage == 2) || (param->usage == 3))
                    {
                        converter.ToDskParam(aArgs[index], param);
                    }
                }

                // Copy the returned object.
                if (pReturn != null)
                {
                    // A void method makes Invoke return null, which ToDskParam writes as a null
                    // Object.
                    converter.ToDskParam(boxedResult, pReturn);
                }

                e = 0;
            }

            return e;
        }

        unsafe private int InvokeMethod(object obj, string memberName, Convert converter, DskParam* pParams, DskParam* pReturn)
        {
            // A null obj throws NullReferenceException here, before any lookup.
            return this.InvokeMethod(obj.GetType(), obj, memberName, converter, pParams, pReturn);
        }
    }

    [DefaultMember("Item")]
    public class ControlMap : Dictionary<int, CDotNetControl>
    {
        public ControlMap()
        {
        }
            /// <summary>
            /// Static, so one lock covers Add and Remove across every ControlMap. These methods
            /// hide the Dictionary ones, so calls made through a Dictionary reference, and reads
            /// such as TryGetValue, do not take the lock.
            /// </summary>
            static object syncObject = new object();
        public void Add(int key, CDotNetControl value)
        {
            try
            {
                Monitor.Enter(syncObject);
                base.Add(key, value);
            }
            finally
            {
                Monitor.Exit(syncObject);
            }
        }

        /// <summary>
        /// U1 returns the bool to native callers as a single byte.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Remove(int key)
        {
            bool flag;
            try
            {
                Monitor.Enter(syncObject);
                flag = base.Remove(key);
            }
            finally
            {
                Monitor.Exit(syncObject);
            }
            return flag;
        }

    }

    [DefaultMember("Item")]
    public class ObjectMap : Dictionary<int, CDotNetObject>
    {
        public ObjectMap()
        {
        }
            /// <summary>
            /// Static, so one lock covers Add and Remove across every ObjectMap; reads and calls
            /// made through a Dictionary reference do not take it.
            /// </summary>
            static object syncObject = new object();
        public void Add(int key, CDotNetObject value)
        {
            try
            {
                Monitor.Enter(syncObject);
                base.Add(key, value);
            }
            finally
            {
                Monitor.Exit(syncObject);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool Remove(int key)
        {
            bool flag;
            try
            {
                Monitor.Enter(syncObject);
                flag = base.Remove(key);
            }
            finally
            {
                Monitor.Exit(syncObject);
            }
            return flag;
        }
    }


    public class EventData
    {
        public CDotNetObject obj;
        public EventHandler eventHandler;
        public string eventName;
        public int id;
        public bool guiEvent;
        public object[] args;
        public AutoResetEvent autoResetEvent;
    }


    /// <summary>
    /// GetGlobals hands out one process-wide instance, created by the static initializer through
    /// the private constructor, holding the shared maps and the host callback.
    /// </summary>
    public class Global
    {
        public readonly ObjectMap g_Id2Proxy = new ObjectMap();
        public readonly ControlMap g_ControlId2Proxy = new ControlMap();
        public readonly Obj2Jom g_ObjectMapper = new Obj2Jom();

        /// <summary>
        /// The host's callback, set by the host when it loads the bridge.
        /// </summary>
        public HostCallBack g_CallBack;

        public unsafe delegate int HostCallBack(int id, int command, DskParam* pParam, DskParam* pReturn, string name, ShortDskObjectId* pOid);

        private Global()
        {
        }

        public static Global GetGlobals()
        {
            return m_oneAndOnly;
        }
        private static Global m_oneAndOnly = new Global();

        /// <summary>
        /// Serializes every call made through Global.CallBack; the field is public, so any other
        /// code that locks it joins the same queue.
        /// </summary>
        public static object syncObject = new object();

        /// <summary>
        /// Hands the call to the host's callback, one call at a time, and returns its answer.
        /// </summary>
        public static unsafe int CallBack(int id, int command, DskParam* pParam, DskParam* pReturn, string name, ShortDskObjectId* pOid)
        {
            lock (syncObject)
            {
                // A host callback that has not been set makes this throw NullReferenceException;
                // lock still releases syncObject on the way out.
                return m_oneAndOnly.g_CallBack(id, command, pParam, pReturn, name, pOid);
            }
        }

        public static void Log(string message)
        {
            // Messages go to standard error, not to the host.
            Console.Error.WriteLine(message);
        }
    }
}
