/*
 * Checks Invoke end to end. The member string picks a method by plain name, by a parenthesised
 * list of type names or TypeCode numbers, or by a metadata token. Arguments are converted from
 * host parameter blocks to the wanted types, and results come back with a host format. Only output
 * blocks are written back. Errors are reported through the callback, while a failed value
 * conversion throws. ImplementedEvents is checked as well.
 */
using System;
using System.ComponentModel;
using TorraVo;
using Xunit;

namespace TorraVo.Tests
{
    /// <summary>
    /// An empty byte-based enum; Narrow takes it, so an integer argument must be narrowed to fit.
    /// </summary>
    public enum Small : byte
    {
    }

    public static class Sample
    {
        /// <summary>
        /// A single fixed instance, so the tests can check object identity across the bridge.
        /// </summary>
        public static readonly object Kept = new object();

        public static object Echo(object value)
        {
            return value;
        }

        public static object GetKept()
        {
            return Kept;
        }

        public static Small Narrow(Small value)
        {
            return value;
        }
    }

    public unsafe class InvokeTests : TestHost
    {
        /// <summary>
        /// Usage 1 marks an input, usage 2 an output that Invoke writes back.
        /// </summary>
        private static DskParam* Int(long value, byte usage = 1)
        {
            return HostMemory.NewParam(DskFormat.Integer, value, usage);
        }

        /// <summary>
        /// An output block with format 0, so the format read afterwards is the one Invoke set.
        /// </summary>
        private static DskParam* Result()
        {
            return HostMemory.NewParam(0, 0, 2);
        }

        [Fact]
        public void AStaticCallIsChosenByTypeNamesOrTypeCodeNumbers()
        {
            CDotNetObject math = Proxy(null);
            math.GetType("mscorlib", "System.Math");
            DskParam* result = Result();

            Assert.Equal(0, math.Invoke(HostMemory.NewInvokeList("Max (System.Int32;System.Int32)", Int(3), Int(7)), result));
            Assert.Equal(DskFormat.Integer, result->format);
            Assert.Equal(7, result->value);

            // Both TypeCode numbers are 14, which is Double, so Max(double, double) is chosen: -4
            // is converted, and 2.5 comes back in Real format.
            Assert.Equal(0, math.Invoke(HostMemory.NewInvokeList("Max (14;14)", HostMemory.NewParam(DskFormat.Real, BitConverter.DoubleToInt64Bits(2.5)), Int(-4)), result));
            Assert.Equal(DskFormat.Real, result->format);
            Assert.Equal(2.5, BitConverter.Int64BitsToDouble(result->value));
        }

        [Fact]
        public void AMetadataTokenChoosesTheOverloadAndOnlyOutputsAreWrittenBack()
        {
            // The token names the DivRem(int, int, out int) overload exactly, with no type list
            // needed.
            int token = typeof(Math).GetMethod("DivRem", new[] { typeof(int), typeof(int), typeof(int).MakeByRefType() }).MetadataToken;
            // Real 17.0 is converted to int 17, so 17 / 5 gives 3 with remainder 2. The dividend
            // is an input, so its format stays Real afterwards.
            DskParam* dividend = HostMemory.NewParam(DskFormat.Real, BitConverter.DoubleToInt64Bits(17.0));
            DskParam* remainder = Int(0, 2);
            DskParam* result = Result();

            Assert.Equal(0, Proxy(typeof(Math)).Invoke(HostMemory.NewInvokeList("DivRem " + token, dividend, Int(5), remainder), result));
            Assert.Equal(3, result->value);
            Assert.Equal(2, remainder->value);
            Assert.Equal(DskFormat.Real, dividend->format);
        }

        [Fact]
        public void AnObjectResultGetsOneHostObjectAndAnObjectArgumentItsMappedObject()
        {
            CDotNetObject sample = Proxy(typeof(Sample));
            DskParam* first = Result(), second = Result();

            // Mapping an object for the first time costs one NewObject callback, named with the
            // type's full name System.Object.
            sample.Invoke(HostMemory.NewInvokeList("GetKept"), first);
            HostCall created = Assert.Single(Calls);
            Assert.Equal(CallBackCommand.NewObject, created.Command);
            Assert.Equal(typeof(object).FullName, created.Name);
            Assert.Same(Sample.Kept, Mapped(first->value));

            // The id maps back to Kept, and Echo returns it; the existing id is reused, so no
            // second callback follows.
            sample.Invoke(HostMemory.NewInvokeList("Echo", HostMemory.NewParam(DskFormat.Object, first->value)), second);
            Assert.Equal(DskFormat.Object, second->format);
            Assert.Equal(first->value, second->value);
            Assert.Single(Calls);
        }

        [Fact]
        public void AnUnknownMethodAndAWrongTypeListAreReported()
        {
            CDotNetObject math = Proxy(typeof(Math));
            Assert.Equal(ErrorAnswer, math.Invoke(HostMemory.NewInvokeList("NoSuchMethod"), Result()));
            // One type name for two arguments is a count mismatch, reported through the callback
            // like the unknown method. Invoke returns the callback's answer.
            Assert.Equal(ErrorAnswer, math.Invoke(HostMemory.NewInvokeList("Max (System.Int32)", Int(3), Int(7)), Result()));
            Assert.Equal(new long[] { 0x38EE, 0x38F0 }, Calls.ConvertAll(call => call.Value));
            Assert.Equal("Parameter type and number mismatch", Calls[1].Name);
        }

        [Fact]
        public void AValueThatCannotBecomeTheWantedTypeThrowsDataConversionException()
        {
            // A Boolean cannot become a DateTime; this is thrown to the caller, not sent through
            // the callback.
            DataConversionException ex = Assert.Throws<DataConversionException>(() =>
                Proxy(typeof(System.Convert)).Invoke(HostMemory.NewInvokeList("ToString (System.DateTime)", HostMemory.NewParam(DskFormat.Boolean, 1)), Result()));
            Assert.Equal("Cannot convert Boolean to System.DateTime", ex.Message);
            Assert.IsType<InvalidCastException>(ex.InnerException);
        }

        [Fact]
        public void AnIntegerIsNarrowedIntoAByteEnum()
        {
            DskParam* result = Result();
            // 0x1FF keeps only its low 8 bits in a byte enum, giving 0xFF.
            Proxy(typeof(Sample)).Invoke(HostMemory.NewInvokeList("Narrow", Int(0x1FF)), result);
            Assert.Equal(0xFF, result->value);
        }

        [Fact]
        public void ValuesSurviveTheWayToTheHostAndBack()
        {
            CDotNetObject sample = Proxy(typeof(Sample));
            DateTime when = new DateTime(2026, 12, 14, 1, 2, 3);
            byte[] bytes = { 1, 0, 255 };
            // Pinned so the address in the Binary block stays valid during the calls.
            fixed (byte* pBytes = bytes)
            {
                DskParam* binary = HostMemory.NewParam(DskFormat.Binary, (long)pBytes);
                binary->length = bytes.Length;
                // The decimal has more digits than a double holds, so it travels as text.
                object[] expected = { "grüße", 12345678901234567.89m, when, 0.1, bytes };
                DskParam*[] sent =
                {
                    HostMemory.NewParam(DskFormat.StringUtf8, (long)new StringConverter("grüße").AsCharacter()),
                    HostMemory.NewParam(DskFormat.Decimal, (long)new StringConverter("12345678901234567.89").AsCharacter()),
                    HostMemory.NewParam(DskFormat.Timestamp, when.Ticks),
                    HostMemory.NewParam(DskFormat.Real, BitConverter.DoubleToInt64Bits(0.1)),
                    binary,
                };
                for (int k = 0; k < sent.Length; k++)
                {
                    DskParam* result = Result();
                    Assert.Equal(0, sample.Invoke(HostMemory.NewInvokeList("Echo", sent[k]), result));
                    Assert.Equal(sent[k]->format, result->format);
                    object back = null;
                    // Reads the result back through its address cast to int, which works because
                    // HostMemory keeps blocks below 2 GB.
                    new Convert(null).FromDskParam(ref back, typeof(object), (int)result);
                    Assert.Equal(expected[k], back);
                }
            }
            // None of these values needed a host object.
            Assert.Empty(Calls);
        }

        [Fact]
        public void ImplementedEventsNamesThePublicEvents()
        {
            DskParam* result = Result();
            // The names come back as ';'-separated text in the result; Component has a single
            // public event.
            Assert.Equal(0, Proxy(new Component()).ImplementedEvents(null, result));
            Assert.Equal("Disposed", StringConverter.CharacterToString((sbyte*)result->value));

            Assert.Equal(0, Proxy(typeof(System.Timers.Timer)).ImplementedEvents(null, result));
            string[] names = StringConverter.CharacterToString((sbyte*)result->value).Split(';');
            // The order of the names is not fixed, so they are sorted first.
            Array.Sort(names);
            Assert.Equal(new[] { "Disposed", "Elapsed" }, names);
        }
    }
}
