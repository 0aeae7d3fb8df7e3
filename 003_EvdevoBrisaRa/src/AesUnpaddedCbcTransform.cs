using System;
using System.Security.Cryptography;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// AES in CBC mode without padding, so input must come in whole 16-byte blocks and the output
    /// is exactly as long as the input. The chaining value carries over from call to call.
    /// </summary>
    public class AesUnpaddedCbcTransform : ICryptoTransform
    {
        readonly ICryptoTransform transform;

        public AesUnpaddedCbcTransform(bool encrypt, byte[] key, byte[] iv)
        {
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;

                this.transform = encrypt ? aes.CreateEncryptor(key.AssertArgumentNonNull(), iv.AssertArgumentNonNull()) : aes.CreateDecryptor(key.AssertArgumentNonNull(), iv.AssertArgumentNonNull());
            }
        }

        public int InputBlockSize
        {
            get { return this.transform.InputBlockSize; }
        }

        public int OutputBlockSize
        {
            get { return this.transform.OutputBlockSize; }
        }

        public bool CanTransformMultipleBlocks
        {
            get { return this.transform.CanTransformMultipleBlocks; }
        }

        public bool CanReuseTransform
        {
            get { return this.transform.CanReuseTransform; }
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            return this.transform.TransformBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            return this.transform.TransformFinalBlock(inputBuffer, inputOffset, inputCount);
        }

        public void Dispose()
        {
            this.transform.Dispose();
        }
    }
}
