using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Writes a message as its [Message] code byte followed by its properties, base class first,
    /// each in declaration order. Values of a type with a serializer of its own (an ITypeSerializer
    /// of T in this assembly) go through it; arrays, byte segments and strings are refused past
    /// their [MaxSize]; other classes nest their properties after a presence flag, and abstract or
    /// coded ones nest as a whole message.
    /// </summary>
    public sealed class MessageSerializer : Singleton<MessageSerializer>
    {
        readonly Dictionary<byte, Type> messageTypes = new Dictionary<byte, Type>();
        readonly Dictionary<Type, ITypeSerializer> serializers = new Dictionary<Type, ITypeSerializer>();

        MessageSerializer()
        {
            foreach (var type in typeof(MessageSerializer).Assembly.GetTypes())
            {
                var attribute = (MessageAttribute)Attribute.GetCustomAttribute(type, typeof(MessageAttribute), false);

                if (attribute != null)
                {
                    if (this.messageTypes.ContainsKey(attribute.Code))
                        throw new InvalidOperationException(string.Format("Message code {0} is given to both {1} and {2}", attribute.Code, this.messageTypes[attribute.Code], type));

                    this.messageTypes.Add(attribute.Code, type);
                }

                if (!type.IsAbstract && !type.IsGenericTypeDefinition && type.GetConstructor(Type.EmptyTypes) != null)
                    foreach (var serializerInterface in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ITypeSerializer<>)))
                        this.serializers[serializerInterface.GetGenericArguments()[0]] = (ITypeSerializer)Activator.CreateInstance(type);
            }

            this.AddPrimitive((w, v) => w.Write(v), r => r.ReadBoolean());
            this.AddPrimitive((w, v) => w.Write(v), r => r.ReadByte());
            this.AddPrimitive((w, v) => w.Write(v), r => r.ReadSByte());
            this.AddPrimitive((w, v) => w.Write(v), r => r.ReadInt16());
            this.AddPrimitive((w, v) => w.Write(v), r => r.ReadUInt16());
            this.AddPrimitive((w, v) => w.Write(v), r => r.ReadInt32());
            this.AddPrimitive((w, v) => w.Write(v), r => r.ReadUInt32());
            this.AddPrimitive((w, v) => w.Write(v), r => r.ReadInt64());
            this.AddPrimitive((w, v) => w.Write(v), r => r.ReadUInt64());
            this.AddPrimitive((w, v) => w.Write(v), r => r.ReadSingle());
            this.AddPrimitive((w, v) => w.Write(v), r => r.ReadDouble());
            this.AddPrimitive((w, v) => w.Write(v), r => r.ReadChar());
            this.AddPrimitive((w, v) => w.Write(v.ToByteArray()), r => new Guid(r.ReadBytes(16)));
            this.AddPrimitive((w, v) => w.Write(v.Ticks), r => new TimeSpan(r.ReadInt64()));
        }

        public byte GetMessageCode(Type messageType)
        {
            var attribute = (MessageAttribute)Attribute.GetCustomAttribute(messageType, typeof(MessageAttribute), false);

            if (attribute == null)
                throw new ArgumentException(messageType + " has no message code");

            return attribute.Code;
        }

        public void Serialize(BinaryWriter writer, object message)
        {
            var type = message.AssertArgumentNonNull().GetType();
            writer.Write(this.GetMessageCode(type));
            this.GetTypeSerializer(type, true).Serialize(writer, message);
        }

        public object Deserialize(BinaryReader reader)
        {
            return this.Deserialize(reader, typeof(object));
        }

        /// <summary>
        /// Reads a message that must be of the expected type or derive from it.
        /// </summary>
        public object Deserialize(BinaryReader reader, Type expectedType)
        {
            var code = reader.ReadByte();
            Type type;

            if (!this.messageTypes.TryGetValue(code, out type))
                throw new InvalidDataException("Unknown message code " + code);

            if (!expectedType.IsAssignableFrom(type))
                throw new InvalidDataException(string.Format("Message {0} is not a {1}", type.Name, expectedType.Name));

            return this.GetTypeSerializer(type, true).Deserialize(reader);
        }

        void AddPrimitive<T>(Proc<BinaryWriter, T> write, Func<BinaryReader, T> read)
        {
            this.serializers[typeof(T)] = new DelegateSerializer<T>(write, read);
        }

        ITypeSerializer GetTypeSerializer(Type type, bool asMessageBody = false)
        {
            lock (this.serializers)
            {
                ITypeSerializer serializer;

                if (!asMessageBody && this.serializers.TryGetValue(type, out serializer))
                    return serializer;

                if (type.IsEnum)
                    serializer = new EnumSerializer(type, this.GetTypeSerializer(Enum.GetUnderlyingType(type)));
                else if (type == typeof(string))
                    serializer = new StringSerializer();
                else if (type == typeof(Version))
                    serializer = new VersionSerializer();
                else if (type == typeof(ArraySegment<byte>))
                    serializer = new ByteSegmentSerializer();
                else if (type.IsArray)
                    serializer = new ArraySerializer(type.GetElementType(), this.GetTypeSerializer(type.GetElementType()));
                else if (Nullable.GetUnderlyingType(type) != null)
                    serializer = new NullableSerializer(this.GetTypeSerializer(Nullable.GetUnderlyingType(type)));
                else if (!asMessageBody && !type.IsValueType && (type.IsAbstract || Attribute.IsDefined(type, typeof(MessageAttribute), false)))
                    serializer = new NestedMessageSerializer(this);
                else
                    serializer = new ObjectSerializer(type, this, asMessageBody || type.IsValueType);

                if (!asMessageBody)
                    this.serializers[type] = serializer;

                return serializer;
            }
        }

        static int CheckSize(int count, ConstraintAttribute constraint, bool allowNull)
        {
            var maxSize = constraint as MaxSizeAttribute;

            if (count < (allowNull ? -1 : 0) || (maxSize != null && count > maxSize.MaxSize))
                throw new InvalidDataException(string.Format("Size {0} is past the maximum of {1}", count, maxSize == null ? 0 : maxSize.MaxSize));

            return count;
        }

        sealed class DelegateSerializer<T> : TypeSerializerBase<T>
        {
            readonly Proc<BinaryWriter, T> write;
            readonly Func<BinaryReader, T> read;

            public DelegateSerializer(Proc<BinaryWriter, T> write, Func<BinaryReader, T> read)
            {
                this.write = write;
                this.read = read;
            }

            public override void SerializeType(BinaryWriter writer, T obj, ConstraintAttribute constraint = null) { this.write(writer, obj); }
            public override T DeserializeType(BinaryReader reader, ConstraintAttribute constraint = null) { return this.read(reader); }
        }

        sealed class EnumSerializer : ITypeSerializer
        {
            readonly Type enumType;
            readonly ITypeSerializer underlyingSerializer;

            public EnumSerializer(Type enumType, ITypeSerializer underlyingSerializer)
            {
                this.enumType = enumType;
                this.underlyingSerializer = underlyingSerializer;
            }

            public void Serialize(BinaryWriter writer, object obj, ConstraintAttribute constraint = null)
            {
                this.underlyingSerializer.Serialize(writer, Convert.ChangeType(obj, Enum.GetUnderlyingType(this.enumType)));
            }

            public object Deserialize(BinaryReader reader, ConstraintAttribute constraint = null)
            {
                return Enum.ToObject(this.enumType, this.underlyingSerializer.Deserialize(reader));
            }

            public int? GetFixedSize() { return this.underlyingSerializer.GetFixedSize(); }
        }

        /// <summary>
        /// A length in characters (-1 for null), then the UTF-8 text.
        /// </summary>
        sealed class StringSerializer : TypeSerializerBase<string>
        {
            public override void SerializeType(BinaryWriter writer, string obj, ConstraintAttribute constraint = null)
            {
                writer.Write(CheckSize(obj == null ? -1 : obj.Length, constraint, true));

                if (obj != null)
                    writer.Write(obj.ToCharArray());
            }

            public override string DeserializeType(BinaryReader reader, ConstraintAttribute constraint = null)
            {
                var length = CheckSize(reader.ReadInt32(), constraint, true);
                return length < 0 ? null : new string(reader.ReadChars(length));
            }
        }

        sealed class VersionSerializer : TypeSerializerBase<Version>
        {
            readonly StringSerializer stringSerializer = new StringSerializer();

            public override void SerializeType(BinaryWriter writer, Version obj, ConstraintAttribute constraint = null)
            {
                this.stringSerializer.SerializeType(writer, obj == null ? null : obj.ToString());
            }

            public override Version DeserializeType(BinaryReader reader, ConstraintAttribute constraint = null)
            {
                var text = this.stringSerializer.DeserializeType(reader);
                return text == null ? null : new Version(text);
            }
        }

        sealed class ByteSegmentSerializer : TypeSerializerBase<ArraySegment<byte>>
        {
            public override void SerializeType(BinaryWriter writer, ArraySegment<byte> obj, ConstraintAttribute constraint = null)
            {
                writer.Write(CheckSize(obj.Array == null ? -1 : obj.Count, constraint, true));

                if (obj.Array != null)
                    writer.Write(obj.Array, obj.Offset, obj.Count);
            }

            public override ArraySegment<byte> DeserializeType(BinaryReader reader, ConstraintAttribute constraint = null)
            {
                var count = CheckSize(reader.ReadInt32(), constraint, true);

                if (count < 0)
                    return default(ArraySegment<byte>);

                var bytes = reader.ReadBytes(count);

                if (bytes.Length < count)
                    throw new EndOfStreamException();

                return new ArraySegment<byte>(bytes);
            }
        }

        sealed class ArraySerializer : ITypeSerializer
        {
            readonly Type elementType;
            readonly ITypeSerializer elementSerializer;

            public ArraySerializer(Type elementType, ITypeSerializer elementSerializer)
            {
                this.elementType = elementType;
                this.elementSerializer = elementSerializer;
            }

            public void Serialize(BinaryWriter writer, object obj, ConstraintAttribute constraint = null)
            {
                var array = (Array)obj;
                writer.Write(CheckSize(array == null ? -1 : array.Length, constraint, true));

                if (array != null)
                    foreach (var item in array)
                        this.elementSerializer.Serialize(writer, item);
            }

            public object Deserialize(BinaryReader reader, ConstraintAttribute constraint = null)
            {
                var length = CheckSize(reader.ReadInt32(), constraint, true);

                if (length < 0)
                    return null;

                var array = Array.CreateInstance(this.elementType, length);

                for (int i = 0; i < length; i++)
                    array.SetValue(this.elementSerializer.Deserialize(reader), i);

                return array;
            }

            public int? GetFixedSize() { return null; }
        }

        sealed class NullableSerializer : ITypeSerializer
        {
            readonly ITypeSerializer valueSerializer;

            public NullableSerializer(ITypeSerializer valueSerializer)
            {
                this.valueSerializer = valueSerializer;
            }

            public void Serialize(BinaryWriter writer, object obj, ConstraintAttribute constraint = null)
            {
                writer.Write(obj != null);

                if (obj != null)
                    this.valueSerializer.Serialize(writer, obj, constraint);
            }

            public object Deserialize(BinaryReader reader, ConstraintAttribute constraint = null)
            {
                return reader.ReadBoolean() ? this.valueSerializer.Deserialize(reader, constraint) : null;
            }

            public int? GetFixedSize() { return null; }
        }

        /// <summary>
        /// A presence flag, then the value as a whole message with its own code.
        /// </summary>
        sealed class NestedMessageSerializer : ITypeSerializer
        {
            readonly MessageSerializer owner;

            public NestedMessageSerializer(MessageSerializer owner)
            {
                this.owner = owner;
            }

            public void Serialize(BinaryWriter writer, object obj, ConstraintAttribute constraint = null)
            {
                writer.Write(obj != null);

                if (obj != null)
                    this.owner.Serialize(writer, obj);
            }

            public object Deserialize(BinaryReader reader, ConstraintAttribute constraint = null)
            {
                return reader.ReadBoolean() ? this.owner.Deserialize(reader) : null;
            }

            public int? GetFixedSize() { return null; }
        }

        /// <summary>
        /// The readable and writable properties, base class first; a class that isn't a message
        /// body starts with a presence flag.
        /// </summary>
        sealed class ObjectSerializer : ITypeSerializer
        {
            readonly Type type;
            readonly bool alwaysPresent;
            readonly Tuple<PropertyInfo, ConstraintAttribute, ITypeSerializer>[] properties;

            public ObjectSerializer(Type type, MessageSerializer owner, bool alwaysPresent)
            {
                this.type = type;
                this.alwaysPresent = alwaysPresent;
                this.properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && !Attribute.IsDefined(p, typeof(MessageSerializerIgnoreAttribute)))
                    .OrderBy(p => GetDepth(p.DeclaringType))
                    .ThenBy(p => p.MetadataToken)
                    .Select(p => Tuple.Create(p, (ConstraintAttribute)Attribute.GetCustomAttribute(p, typeof(ConstraintAttribute)), owner.GetTypeSerializer(p.PropertyType)))
                    .ToArray();
            }

            static int GetDepth(Type type)
            {
                return type.BaseType == null ? 0 : GetDepth(type.BaseType) + 1;
            }

            public void Serialize(BinaryWriter writer, object obj, ConstraintAttribute constraint = null)
            {
                if (!this.alwaysPresent)
                    writer.Write(obj != null);

                if (obj != null)
                    foreach (var property in this.properties)
                        property.Item3.Serialize(writer, property.Item1.GetValue(obj, null), property.Item2);
            }

            public object Deserialize(BinaryReader reader, ConstraintAttribute constraint = null)
            {
                if (!this.alwaysPresent && !reader.ReadBoolean())
                    return null;

                var obj = Activator.CreateInstance(this.type, true);

                foreach (var property in this.properties)
                    property.Item1.SetValue(obj, property.Item3.Deserialize(reader, property.Item2), null);

                return obj;
            }

            public int? GetFixedSize() { return null; }
        }
    }
}
