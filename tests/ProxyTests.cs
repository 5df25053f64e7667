/*
 * Checks the proxy's own operations. GetType binds a type, GetColor and GetFont read a Color or
 * Font target, and GetBoxed copies a boxed value. DestroyObject removes the proxy's id and object
 * mapping and disposes the target. Proxy ids must be unique, and control proxies are kept in their
 * own map. Obj2Jom maps objects and host ids both ways. Some failures return a code directly,
 * while others go through the callback.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using TorraVo;
using Xunit;

namespace TorraVo.Tests
{
    public unsafe class ProxyTests : TestHost
    {
        [Fact]
        public void GetTypeBindsTheTypeAndAnswers0x38F1ForAnUnknownOne()
        {
            CDotNetObject proxy = Proxy(null);
            Assert.Equal(0, proxy.GetType("System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", "System.Timers.Timer"));
            Assert.Same(typeof(System.Timers.Timer), proxy.GetTarget());
            Assert.Empty(Calls);

            // An unknown type answers 0x38F1 directly, calls nothing back, and clears the target.
            Assert.Equal(0x38F1, proxy.GetType("mscorlib", "System.NoSuchType"));
            Assert.Null(proxy.GetTarget());
            Assert.Empty(Calls);
        }

        [Fact]
        public void GetColorPacksAndGetFontFillsAndAWrongTargetIsReported()
        {
            uint color = 0;
            Assert.Equal(0, Proxy(Color.FromArgb(0x7F, 0x12, 0x34, 0x56)).GetColor(&color));
            // Packed as 0x00BBGGRR: red 0x12 in the low byte, then green 0x34 and blue 0x56, with
            // alpha 0x7F dropped.
            Assert.Equal(0x00563412u, color);

            Font font = new Font(FontFamily.GenericSansSerif, 12f, FontStyle.Bold | FontStyle.Underline);
            string name = null;
            float size = 0;
            // Italic and strikeout start true and underline false, which shows GetFont overwrites
            // every flag.
            bool bold = false, italic = true, strikeout = true, underline = false;
            Assert.Equal(0, Proxy(font).GetFont(ref name, ref size, ref bold, ref italic, ref strikeout, ref underline));
            Assert.Equal(font.Name, name);
            Assert.Equal(12f, size);
            Assert.True(bold && underline);
            Assert.False(italic || strikeout);
            Assert.Empty(Calls);

            // A target of the wrong type goes through the callback with 0x38F3 for both calls, and
            // name keeps its earlier value.
            Assert.Equal(ErrorAnswer, Proxy("not a font").GetFont(ref name, ref size, ref bold, ref italic, ref strikeout, ref underline));
            Assert.Equal(ErrorAnswer, Proxy(font).GetColor(&color));
            Assert.Equal(new long[] { 0x38F3, 0x38F3 }, Calls.ConvertAll(call => call.Value));
            Assert.Equal(font.Name, name);
        }

        [Fact]
        public void GetBoxedCopiesAValueAndRefusesOtherTypesWithoutACallback()
        {
            DskParam dp = new DskParam();
            Assert.Equal(0, Proxy(42).GetBoxed(&dp));
            Assert.Equal(DskFormat.Integer, dp.format);
            Assert.Equal(42, dp.value);

            // A value that is not boxed answers 0x38F3 directly, unlike GetFont and GetColor,
            // which call back.
            Assert.Equal(0x38F3, Proxy(new object()).GetBoxed(&dp));
            Assert.Empty(Calls);
        }

        [Fact]
        public void DestroyObjectRemovesTheIdAndTheMappingAndDisposesTheTarget()
        {
            Component component = new Component();
            bool disposed = false;
            component.Disposed += (sender, e) => disposed = true;
            CDotNetObject proxy = Proxy(component);
            ShortDskObjectId oid = NewOid();
            // Giving the proxy a host id maps the component, so DestroyObject has a mapping to
            // remove.
            proxy.SetJadeOid(new ManagedShortOid(&oid));

            proxy.DestroyObject();

            Assert.False(Global.GetGlobals().g_Id2Proxy.ContainsKey(proxy.GetId()));
            Assert.Null(Mapped(*(long*)&oid));
            Assert.True(disposed);
            Assert.Empty(Calls);
        }

        [Fact]
        public void AProxyKeepsItsCreatingThreadAndASecondWithAUsedIdThrows()
        {
            CDotNetObject proxy = Proxy(null);
            Assert.Equal((uint)Thread.CurrentThread.ManagedThreadId, proxy.GetCreatingThread());
            // The existing proxy stays registered under the id.
            Assert.Throws<ArgumentException>(() => new CDotNetObject(proxy.GetId()));
            Assert.Same(proxy, Global.GetGlobals().g_Id2Proxy[proxy.GetId()]);
        }

        [Fact]
        public void AControlProxyIsKeptInTheControlMap()
        {
            // An id far past the ones used, so it cannot collide; a control proxy is entered in
            // the control map only.
            int id = Proxy(null).GetId() + 1000000;
            CDotNetControl control = new CDotNetControl(id);
            Assert.Same(control, Global.GetGlobals().g_ControlId2Proxy[id]);
            Assert.False(Global.GetGlobals().g_Id2Proxy.ContainsKey(id));

            // DestroyObject removes the id through the control's own RemoveFromIdMap.
            control.DestroyObject();
            Assert.False(Global.GetGlobals().g_ControlId2Proxy.ContainsKey(id));
        }

        [Fact]
        public void Obj2JomGivesTheObjectBackAndAReusedOidReplacesIt()
        {
            Obj2Jom mapper = new Obj2Jom();
            object first = new object(), second = new object();
            ManagedShortOid oid = new ManagedShortOid(7, 1);

            mapper.Add(first, oid);
            Assert.Same(first, mapper.Get(oid));
            Assert.Equal(oid, mapper.Get(first));

            // Reusing an id replaces its object, and the old object's reverse lookup then gives a
            // null id.
            mapper.Add(second, oid);
            Assert.Same(second, mapper.Get(oid));
            Assert.True(mapper.Get(first).IsNullOid());

            // Adding the same pair again keeps the mapping.
            mapper.Add(second, oid);
            Assert.Equal(oid, mapper.Get(second));
        }
    }
}
