/*
 * Anything that can write itself out to a given stream.
 */
using System.IO;

namespace Evdevo.BrisaRa
{
    public interface IStreamSave
    {
        void Save(Stream stream);
    }
}
