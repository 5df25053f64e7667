/*
 * Checks the event bridge: a handler name registered for a .NET event makes each firing call the
 * host back with the Event command and that name. Registering again with false switches the
 * handler off but keeps its name. UnRegisterForEvent drops one event and EndAllEvents drops them
 * all; after either, firing calls back nothing and FindEvent returns null.
 */
using System;
using System.ComponentModel;
using TorraVo;
using Xunit;

namespace TorraVo.Tests
{
    public class EventTests : TestHost
    {
        // Component.Dispose fires Disposed on every call.
        [Fact]
        public void AnEnabledHandlerCallsBackOncePerFiringUntilDisabled()
        {
            Component component = new Component();
            CDotNetObject proxy = Proxy(component);
            proxy.RegisterForEvent("Disposed", "onDisposed", true);

            component.Dispose();
            component.Dispose();
            HostCall[] events = Calls.FindAll(call => call.Command == CallBackCommand.Event).ToArray();
            Assert.Equal(2, events.Length);
            Assert.All(events, call => Assert.Equal("onDisposed", call.Name));
            // The event's arguments reach the host as a mapped object; Component passes
            // EventArgs.Empty.
            Assert.Same(EventArgs.Empty, Mapped(events[0].Value));

            // False only disables the handler: the name stays onDisposed, and the next firing
            // calls back nothing.
            proxy.RegisterForEvent("Disposed", "other", false);
            Assert.Equal("onDisposed", proxy.FindEvent("Disposed").jadeHandlerName);
            Calls.Clear();
            component.Dispose();
            Assert.Empty(Calls);
        }

        [Fact]
        public void UnRegisterAndEndAllEventsStopTheCallBacks()
        {
            Component first = new Component(), second = new Component();
            CDotNetObject firstProxy = Proxy(first), secondProxy = Proxy(second);
            firstProxy.RegisterForEvent("Disposed", "onFirst", true);
            secondProxy.RegisterForEvent("Disposed", "onSecond", true);

            firstProxy.UnRegisterForEvent("Disposed");
            // Unlike the line above, this drops every event of the proxy without naming any.
            secondProxy.EndAllEvents();
            first.Dispose();
            second.Dispose();

            Assert.Empty(Calls);
            Assert.Null(firstProxy.FindEvent("Disposed"));
            Assert.Null(secondProxy.FindEvent("Disposed"));
        }
    }
}
