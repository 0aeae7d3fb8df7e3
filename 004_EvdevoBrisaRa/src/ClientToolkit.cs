using ICSharpCode.SharpZipLib.Zip.Compression;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// The client's platform services: on Windows the native zlib of 008, on Mono a managed
    /// inflater (SharpZipLib), since the bundled zlib is a Windows library.
    /// </summary>
    [SingletonType(Platform.Windows, "Evdevo.BrisaRa.WindowsClientToolkit", "Evdevo.BrisaRa.Windows")]
    [SingletonType(Platform.Mono, "Evdevo.BrisaRa.MonoClientToolkit", "Evdevo.BrisaRa.Mono")]
    public abstract class ClientToolkit : Singleton<ClientToolkit>
    {
        /// <summary>
        /// An inflater for raw deflate data (no zlib header) that the other end sync-flushes.
        /// </summary>
        public abstract IDeflateBase CreateInflater();
    }

    public class MonoClientToolkit : ClientToolkit
    {
        public override IDeflateBase CreateInflater()
        {
            return new ManagedInflater();
        }

        class ManagedInflater : IDeflateBase
        {
            readonly Inflater inflater = new Inflater(true);

            public bool NeedsInput
            {
                get { return inflater.IsNeedingInput; }
            }

            public int Process(byte[] buffer, int offset, int count, DeflaterFlushType flushType)
            {
                return buffer == null || count == 0 ? 0 : inflater.Inflate(buffer, offset, count);
            }

            public void SetInput(byte[] buffer, int offset, int count)
            {
                inflater.SetInput(buffer.AssertArgumentNonNull(), offset, count);
            }

            public void Dispose()
            {
            }
        }
    }
}
