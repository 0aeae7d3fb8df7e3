/*
 * Stores a DateTime as the one Int64 from ToBinary and restores it with FromBinary, ignoring the
 * constraint.
 */
using System;
using System.IO;

namespace Evdevo.BrisaRa
{
    public sealed class DateTimeSerializer : TypeSerializerBase<DateTime>
    {
        public override void SerializeType(BinaryWriter writer, DateTime obj, ConstraintAttribute constraint = null)
        {
            writer.Write(obj.ToBinary());
        }

        public override DateTime DeserializeType(BinaryReader reader, ConstraintAttribute constraint = null)
        {
            // Reads the eight bytes written by SerializeType.
            return DateTime.FromBinary(reader.ReadInt64());
        }
    }
}
