using System;





namespace TorraVo
{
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
            private Obj2Jom m_JomObjMappings;

            /// <summary>
            /// Every converter shares the global object mapper. The delegate may be null, as
            /// GetBoxed passes null.
            /// </summary>
            public Convert(CreateJomInstance jomCreateDelegate)
            {
                m_JomObjMappings = Global.GetGlobals().g_ObjectMapper;
                m_JomCreateDelegate = jomCreateDelegate;
            }

            static unsafe public void AddMapping(object obj, ShortDskObjectId* pOid)
            {
                
                    ManagedShortOid oid = new ManagedShortOid(pOid);
                    Global.GetGlobals().g_ObjectMapper.Add(obj, oid);
            }

            public delegate ManagedShortOid CreateJomInstance(object obj);

            /// <summary>
            /// Names the known host format codes. Any other code is returned as its decimal text,
            /// so 12 gives "12".
            /// </summary>
            private string JadeTypeString(Int16 format)
            {
                switch (format)
                {
                    case 3:
                        return "Object";

                    case 4:
                        return "Integer";

                    case 5:
                        return "Any";

                    case 7:
                        return "Boolean";

                    case 18:
                        return "Timestamp";

                    case 51:
                        return "StringUtf8";

                }

                return format.ToString();
            }
            /// <summary>
            /// Reads the raw value using the enum's underlying integral type and then boxes it as
            /// the enum. For an unhandled type code the value stays null, and Enum.ToObject throws
            /// ArgumentNullException.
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
                            // Narrowing casts keep only the low bits. For example, 0x1FF read as a
                            // byte-based enum becomes 0xFF.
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
