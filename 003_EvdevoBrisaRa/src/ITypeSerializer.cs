/*
 * Untyped binary serializer that writes and reads objects through BinaryWriter and BinaryReader,
 * optionally under a constraint, and reports a nullable fixed size.
 */
using System.IO;
namespace Evdevo.BrisaRa
{
    public interface ITypeSerializer
    {
        void Serialize(BinaryWriter writer, object obj, ConstraintAttribute constraint = null);
        object Deserialize(BinaryReader reader, ConstraintAttribute constraint = null);
        int? GetFixedSize();
    }
}
