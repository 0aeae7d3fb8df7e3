using System;
using System.IO;

namespace Evdevo.BrisaRa
{
    public sealed class DateTimeSerializer : ITypeSerializer<DateTime>
    {
        /// <summary>
        /// Stored as one Int64 through ToBinary, which keeps the Kind, so Local, Utc and
        /// Unspecified survive a round trip.
        /// </summary>
        public void Serialize(BinaryWriter writer, DateTime obj)
        {
            writer.Write(obj.ToBinary());
        }

        public DateTime Deserialize(BinaryReader reader)
        {
            return DateTime.FromBinary(reader.ReadInt64());
        }
    }
}
