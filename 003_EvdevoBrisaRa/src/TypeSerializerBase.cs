/*
 * Base for typed serializers: subclasses implement the T-typed SerializeType and DeserializeType,
 * and the object-typed Serialize and Deserialize that ITypeSerializer<T> requires forward to them.
 */
using System.IO;
namespace Evdevo.BrisaRa {
    public abstract class TypeSerializerBase<T> : ITypeSerializer<T> {
        public abstract void SerializeType(BinaryWriter writer, T obj, ConstraintAttribute constraint = null);
        public abstract T DeserializeType(BinaryReader reader, ConstraintAttribute constraint = null);
        public void Serialize(BinaryWriter writer, object obj, ConstraintAttribute constraint = null)
        {
            // The cast throws InvalidCastException when obj is not a T, and NullReferenceException
            // for null when T is a non-nullable value type.
            this.SerializeType(writer, (T)obj, constraint);
        }
        public object Deserialize(BinaryReader reader, ConstraintAttribute constraint = null)
        {
            return this.DeserializeType(reader, constraint);
        }
        /// <summary>
        /// Returns null unless a subclass overrides it.
        /// </summary>
        public virtual int? GetFixedSize()
        {
            return null;
        }
    }
}
