/*
 * Typed serializer layered on the untyped interface; both accept an optional constraint that
 * defaults to null.
 */
using System.IO;
namespace Evdevo.BrisaRa
{
    public interface ITypeSerializer<T> : ITypeSerializer
    {
        void SerializeType(BinaryWriter writer, T obj, ConstraintAttribute constraint = null);
        T DeserializeType(BinaryReader reader, ConstraintAttribute constraint = null);
    }
}
