/*
 * Converters, one per type, that read a value of type T from a data record, turn it into the value
 * stored in the database and into a value for display, and report the .NET type on each side.
 * TryCreate returns an enum converter for enum types. Otherwise it uses reflection to find a
 * nested private converter class whose base type's generic argument is T, and returns null when
 * there is none. The base DbTypeConverter<T> passes values through unchanged and reports T for
 * both sides, so the nested classes override only what differs: enums are stored as their
 * underlying integer and shown by name, and IP addresses are stored as address bytes and shown as
 * text.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;

namespace Evdevo.BrisaRa
{
    public abstract class DbTypeConverter
    {
        public static DbTypeConverter<T> TryCreate<T>()
        {
            if (typeof(T).IsEnum)
                return new EnumDbTypeConverter<T>();
            // EnumDbTypeConverter<T> is generic, so its base type's argument is a generic
            // parameter that never equals a concrete T, and the enum converter is reached only
            // through the check above.
            return typeof(DbTypeConverter).GetNestedTypes(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Where(t => !t.IsAbstract && t.BaseType.GetGenericArguments().FirstOrDefault() == typeof(T))
                .Select(t => (DbTypeConverter<T>)Activator.CreateInstance(t)).FirstOrDefault();
        }

        class StringGetter : DbTypeConverter<String>
        {
            public override string GetObjectValueFromDataRecord(System.Data.IDataRecord dataRecord, int index)
            {
                return dataRecord.GetString(index);
            }
        }

        class Int32Getter : DbTypeConverter<Int32>
        {
            public override int GetObjectValueFromDataRecord(System.Data.IDataRecord dataRecord, int index)
            {
                return dataRecord.GetInt32(index);
            }
        }

        class Int64Getter : DbTypeConverter<Int64>
        {
            public override long GetObjectValueFromDataRecord(System.Data.IDataRecord dataRecord, int index)
            {
                return dataRecord.GetInt64(index);
            }
        }

        class ByteGetter : DbTypeConverter<Byte>
        {
            public override byte GetObjectValueFromDataRecord(System.Data.IDataRecord dataRecord, int index)
            {
                return dataRecord.GetByte(index);
            }
        }

        class DateTimeGetter : DbTypeConverter<DateTime>
        {
            public override DateTime GetObjectValueFromDataRecord(System.Data.IDataRecord dataRecord, int index)
            {
                return dataRecord.GetDateTime(index);
            }
        }

        class GuidGetter : DbTypeConverter<Guid>
        {
            public override Guid GetObjectValueFromDataRecord(System.Data.IDataRecord dataRecord, int index)
            {
                return dataRecord.GetGuid(index);
            }
        }

        class BooleanGetter : DbTypeConverter<Boolean>
        {
            public override Boolean GetObjectValueFromDataRecord(System.Data.IDataRecord dataRecord, int index)
            {
                return dataRecord.GetBoolean(index);
            }
        }

        class EnumDbTypeConverter<T> : DbTypeConverter<T>
        {
            /// <summary>
            /// Computed once per instance; for an enum with no declared base type this is Int32.
            /// </summary>
            System.Type underlyingType = Enum.GetUnderlyingType(typeof(T));

            public override T GetObjectValueFromDataRecord(System.Data.IDataRecord dataRecord, int index)
            {
                // Reads the column as Int64 whatever the underlying type, then Enum.ToObject turns
                // it into T. For example, a stored 2 with members A = 1 and B = 2 gives B; a
                // number with no named member still converts.
                return (T)Enum.ToObject(typeof(T), dataRecord.GetInt64(index));
            }

            public override object GetDbValueFromObjectValue(T objectValue)
            {
                // Convert.ChangeType turns the boxed enum into its number in the underlying type,
                // so an int-based B = 2 becomes the Int32 2.
                return Convert.ChangeType(objectValue, underlyingType);
            }

            public override object GetUserValueFromObjectValue(T objectValue)
            {
                // Displays the member name, or the number when no member matches.
                return objectValue.ToString();
            }

            public override Type GetDbDataType()
            {
                return underlyingType;
            }

            public override Type GetUserDataType()
            {
                return typeof(String);
            }
        }

        class ByteArrayGetter : DbTypeConverter<byte[]>
        {
            public override byte[] GetObjectValueFromDataRecord(System.Data.IDataRecord dataRecord, int index)
            {
                // Takes the whole stored blob from GetValue as one array.
                return (byte[])dataRecord.GetValue(index);
            }

            /// <summary>
            /// Marks binary values as not displayable; the base class default is true.
            /// </summary>
            public override bool CanDisplayValue
            {
                get
                {
                    return false;
                }
            }
        }

        class IPAddressGetter : DbTypeConverter<IPAddress>
        {
            public override IPAddress GetObjectValueFromDataRecord(System.Data.IDataRecord dataRecord, int index)
            {
                // The stored length decides the address family: 4 bytes give IPv4 and 16 give
                // IPv6. The IPAddress constructor throws on any other length.
                return new IPAddress((byte[])dataRecord.GetValue(index));
            }

            public override object GetDbValueFromObjectValue(IPAddress objectValue)
            {
                // GetAddressBytes produces the same 4- or 16-byte form that the read side turns
                // back into an address, so values round-trip.
                return objectValue.GetAddressBytes();
            }

            public override System.Type GetDbDataType()
            {
                return typeof(byte[]);
            }

            public override object GetUserValueFromObjectValue(IPAddress objectValue)
            {
                return objectValue.ToString();
            }

            public override Type GetUserDataType()
            {
                return typeof(string);
            }
        }
    }

    /// <summary>
    /// Defaults pass values through unchanged and report T as both the database type and the
    /// display type.
    /// </summary>
    public abstract class DbTypeConverter<T> : DbTypeConverter
    {
        /// <summary>
        /// The implementations here use typed getters such as GetString or GetInt32, which expect a
        /// non-NULL column value.
        /// </summary>
        public abstract T GetObjectValueFromDataRecord(IDataRecord dataRecord, int index);

        public virtual Object GetDbValueFromObjectValue(T objectValue)
        {
            return objectValue;
        }

        public virtual Object GetUserValueFromObjectValue(T objectValue)
        {
            return objectValue;
        }

        public virtual Boolean CanDisplayValue
        {
            get
            {
                return true;
            }
        }

        public virtual Type GetDbDataType()
        {
            return typeof(T);
        }

        public virtual Type GetUserDataType()
        {
            return typeof(T);
        }
    }
}
