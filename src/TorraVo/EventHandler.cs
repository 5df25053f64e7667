/*
 * Subscribes through reflection to one named event of the owner's target and forwards each firing
 * to the host as an Event callback. The callback carries the converted event args and the host
 * handler name, and is sent only while the handler is enabled. Initialize must run first: it
 * stores the event info and the delegate that RemoveDynamicEventHandler later detaches.
 */
using System;
using System.Reflection;

namespace TorraVo
{
    /// <summary>
    /// Hands the firings of one event of the owner's target to the host's handler.
    /// </summary>
    public class EventHandler
    {
        public string jadeHandlerName;
        public bool enabled;

        private readonly CDotNetObject m_owner;
        private readonly string m_eventName;
        private EventInfo m_eventInfo;
        /// <summary>
        /// Set by Initialize; removal detaches this same delegate.
        /// </summary>
        private Delegate m_delegate;

        public EventHandler(CDotNetObject owner, string eventName)
        {
            m_owner = owner;
            m_eventName = eventName;
        }

        public void Initialize()
        {
            object target = m_owner.GetTarget();
            m_eventInfo = target.GetType().GetEvent(m_eventName);
            // The MethodInfo form binds to any handler type whose args derive from EventArgs.
            m_delegate = Delegate.CreateDelegate(m_eventInfo.EventHandlerType, this, typeof(EventHandler).GetMethod("DynamicEventHandler"));
            m_eventInfo.AddEventHandler(target, m_delegate);
        }

        public unsafe void DynamicEventHandler(object sender, EventArgs e)
        {
            // A disabled handler stays subscribed; its firings are dropped here.
            if (!enabled)
            {
                return;
            }
            DskParam args = new DskParam();
            // Usage 1 marks the converted args as input.
            args.usage = 1;
            new Convert(m_owner.CreateJomObject).ToDskParam(e, &args);
            m_owner.CallBack(CallBackCommand.Event, &args, null, jadeHandlerName, null);
        }

        public void RemoveDynamicEventHandler()
        {
            m_eventInfo.RemoveEventHandler(m_owner.GetTarget(), m_delegate);
        }
    }
}
