/*
 * Converts values between the host's DskParam blocks and .NET objects in both directions.
 * FromDskParam switches on the block's format and then coerces the value to the wanted parameter
 * type. ToDskParam switches on the .NET type code and, for anything that is not a simple value,
 * writes the oid that the shared Global.g_ObjectMapper holds for the object. When no oid is
 * mapped, the optional CreateJomInstance delegate given to the constructor is asked to make one.
 * Strings, decimals and byte arrays travel as a pointer stored in the long value field.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;





namespace TorraVo
{
        /// <summary>
        /// The two-argument form keeps the failed conversion's exception as InnerException.
        /// </summary>
        public class DataConversionException : Exception
        {

            public DataConversionException(string message, Exception inner) : base(message,inner)
            {
            }

            public DataConversionException(string message) : base(message)
            {
            }
        }

        public class Convert
        {
            private CreateJomInstance m_JomCreateDelegate;
            /// <summary>
            /// Fetched from the singleton, so every Convert instance shares one object-to-oid map.
            /// </summary>
            private Obj2Jom m_JomObjMappings;

            public Convert(CreateJomInstance jomCreateDelegate)
            {
                m_JomObjMappings = Global.GetGlobals().g_ObjectMapper;
                m_JomCreateDelegate = jomCreateDelegate;
            }

            /// <summary>
            /// Static, so CreateJomObject can record a mapping without creating a Convert instance.
            /// </summary>
            static unsafe public void AddMapping(object obj, ShortDskObjectId* pOid)
            {
                
                    ManagedShortOid oid = new ManagedShortOid(pOid);
                    Global.GetGlobals().g_ObjectMapper.Add(obj, oid);
            }

            public delegate ManagedShortOid CreateJomInstance(object obj);

            /// <summary>
            /// Makes the .NET value of the wanted type from the block at pParam. A by-ref type
            /// converts to its element type.
            /// </summary>
            unsafe public void FromDskParam(ref object obj, Type type, int pParam)
            {
                // pParam is a 32-bit int holding the block's address, as read from the params
                // array.
                DskParam* dp = (DskParam*)pParam;
                object value;

                if (type.IsByRef)
                {
                    // A ref or out type such as Int32& converts to Int32, so the value placed in
                    // aArgs fits what MethodInfo.Invoke expects for that slot.
                    type = type.GetElementType();
                }

                switch (dp->format)
                {
                    case DskFormat.Object:
                        // The looked-up object is returned as it is, with no check against the
                        // wanted type.
                        obj = m_JomObjMappings.Get(new ManagedShortOid((ShortDskObjectId*)&dp->value));
                        return;
                    case DskFormat.Integer:
                        // Enums get their own path because Convert.ChangeType cannot convert to an
                        // enum type.
                        if (type.IsEnum)
                        {
                            obj = EnumFromDskParam(type, dp);
                            return;
                        }
                        value = dp->value;
                        break;
                    case DskFormat.Boolean:
                        value = dp->value != 0;
                        break;
                    case DskFormat.Real:
                        // The long carries the double's bit pattern, the reverse of
                        // DoubleToInt64Bits in ToDskParam: 0x3FF0000000000000 gives 1.0.
                        value = BitConverter.Int64BitsToDouble(dp->value);
                        break;
                    case DskFormat.Timestamp:
                        // Read as a tick count with Kind Unspecified, matching the Ticks that
                        // ToDskParam writes; any Kind the value had before is lost in the round
                        // trip.
                        value = new DateTime(dp->value);
                        break;
                    case DskFormat.StringUtf8:
                        value = StringConverter.CharacterToString((sbyte*)dp->value);
                        break;
                    case DskFormat.Decimal:
                        // The text is parsed with the invariant culture, so "1.5" reads the same
                        // under every locale.
                        value = decimal.Parse(StringConverter.CharacterToString((sbyte*)dp->value), CultureInfo.InvariantCulture);
                        break;
                    case DskFormat.Binary:
                        byte[] bytes = new byte[dp->length];
                        // Copies length bytes out of the host's buffer, so the resulting array
                        // does not share memory with the block.
                        Marshal.Copy((IntPtr)dp->value, bytes, 0, dp->length);
                        value = bytes;
                        break;
                    default:
                        throw new DataConversionException(ConversionMessage(dp->format, type));
                }

                try
                {
                    // A value already of the wanted type passes through unchanged; others go
                    // through ChangeType. So an Integer 5 for a Double parameter becomes 5.0, a
                    // Boolean for a String becomes "True", and a failure is wrapped in
                    // DataConversionException.
                    obj = type.IsInstanceOfType(value) ? value : System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    throw new DataConversionException(ConversionMessage(dp->format, type), ex);
                }
            }

            private string ConversionMessage(short format, Type type)
            {
                return string.Format("Cannot convert {0} to {1}", JadeTypeString(format), type);
            }

            /// <summary>
            /// Writes obj to the host's block: format, length and value; usage stays as it is.
            /// An object that is no simple value goes as the oid mapped to it, made through the
            /// delegate where it has none.
            /// </summary>
            unsafe public void ToDskParam(object obj, DskParam* dp)
            {
                // length is cleared for every format and set again only for Binary, so a reused
                // block carries no stale length.
                dp->length = 0;
                if (obj == null)
                {
                    // null goes out as an Object with value 0.
                    dp->format = DskFormat.Object;
                    dp->value = 0;
                    return;
                }
                if (obj is byte[])
                {
                    ArrayToDskParam(obj, dp);
                    return;
                }

                IConvertible convertible = obj as IConvertible;
                switch (Type.GetTypeCode(obj.GetType()))
                {
                    case TypeCode.Boolean:
                        dp->format = DskFormat.Boolean;
                        dp->value = (bool)obj ? 1 : 0;
                        return;
                    case TypeCode.Char:
                    case TypeCode.SByte:
                    case TypeCode.Byte:
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                    case TypeCode.Int32:
                    case TypeCode.UInt32:
                    case TypeCode.Int64:
                        dp->format = DskFormat.Integer;
                        // Integer-like values widen to long through IConvertible; the char 'A'
                        // becomes 65.
                        dp->value = convertible.ToInt64(CultureInfo.InvariantCulture);
                        return;
                    case TypeCode.UInt64:
                        dp->format = DskFormat.Integer;
                        // UInt64 values above long.MaxValue keep their bit pattern: ulong.MaxValue
                        // becomes -1.
                        dp->value = unchecked((long)convertible.ToUInt64(CultureInfo.InvariantCulture));
                        return;
                    case TypeCode.Single:
                    case TypeCode.Double:
                        dp->format = DskFormat.Real;
                        // Single widens to double, so 0.1f arrives as 0.100000001490116.
                        dp->value = BitConverter.DoubleToInt64Bits(convertible.ToDouble(CultureInfo.InvariantCulture));
                        return;
                    case TypeCode.DateTime:
                        dp->format = DskFormat.Timestamp;
                        dp->value = ((DateTime)obj).Ticks;
                        return;
                    case TypeCode.String:
                        dp->format = DskFormat.StringUtf8;
                        dp->value = (long)new StringConverter((string)obj).AsCharacter();
                        return;
                    case TypeCode.Decimal:
                        dp->format = DskFormat.Decimal;
                        // The text is written with the invariant culture, matching the invariant
                        // parse in FromDskParam.
                        dp->value = (long)new StringConverter(((decimal)obj).ToString(CultureInfo.InvariantCulture)).AsCharacter();
                        return;
                }

                // DBNull and every value whose type code is Object reach this point. A mapped oid
                // is reused; a new one is made only when none is mapped and a delegate was given;
                // otherwise the null oid goes out.
                ManagedShortOid oid = m_JomObjMappings.Get(obj);
                if (oid.IsNullOid() && m_JomCreateDelegate != null)
                {
                    oid = m_JomCreateDelegate(obj);
                }
                dp->format = DskFormat.Object;
                // The oid is copied into the bytes of the value field itself, not pointed to.
                oid.CopyTo((ShortDskObjectId*)&dp->value);
            }

            /// <summary>
            /// Copies a byte[] into a block that the host owns from then on.
            /// </summary>
            unsafe public void ArrayToDskParam(object obj, DskParam* dp)
            {
                byte[] bytes = (byte[])obj;
                // Memory from AllocCoTaskMem is not freed here; it has to be released with the COM
                // task allocator, e.g. Marshal.FreeCoTaskMem.
                IntPtr copy = Marshal.AllocCoTaskMem(bytes.Length);
                Marshal.Copy(bytes, 0, copy, bytes.Length);
                dp->format = DskFormat.Binary;
                dp->length = bytes.Length;
                dp->value = (long)copy;
            }

            private string JadeTypeString(Int16 format)
            {
                switch (format)
                {
                    case DskFormat.Object:
                        return "Object";

                    case DskFormat.Integer:
                        return "Integer";

                    case DskFormat.Any:
                        return "Any";

                    case DskFormat.Boolean:
                        return "Boolean";

                    case DskFormat.Timestamp:
                        return "Timestamp";

                    case DskFormat.StringUtf8:
                        return "StringUtf8";

                }

                // Formats without a case here, such as Real, Decimal and Binary, print as their
                // number.
                return format.ToString();
            }
            /// <summary>
            /// The casts truncate the long to the enum's underlying type, so 300 for a byte-based
            /// enum gives 44. Enum.ToObject then accepts values that name no member.
            /// </summary>
            unsafe private object EnumFromDskParam(Type enumType, DskParam* dp)
            {
                object result = null;
                object value = null;

                TypeCode code = Type.GetTypeCode(enumType);

                switch (code)
                {
                    case TypeCode.SByte:
                        {
                            value = (sbyte)dp->value;
                            break;
                        }
                    case TypeCode.Byte:
                        {
                            value = (byte)dp->value;
                            break;
                        }
                    case TypeCode.Int16:
                        {
                            value = (Int16)dp->value;
                            break;
                        }
                    case TypeCode.UInt16:
                        {
                            value = (UInt16)dp->value;
                            break;
                        }
                    case TypeCode.Int32:
                        {
                            value = (int)dp->value;
                            break;
                        }
                    case TypeCode.UInt32:
                        {
                            value = (uint)dp->value;
                            break;
                        }
                    case TypeCode.Int64:
                        {
                            value = (long)dp->value;
                            break;

                        }
                    case TypeCode.UInt64:
                        {
                            value = (ulong)dp->value;
                            break;
                        }
                }
                result = Enum.ToObject(enumType, value);

                return result;
            }
        }
    }
