using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace Evdevo.BrisaRa {
	/// <summary>
	/// Contents with a signature over them. The signature is RSA over the SHA-1 of the contents
	/// as MessageSerializer writes them, made with the private half of the strong-name key of the
	/// assembly that checks it; an assembly without a strong name holds no key, so nothing it
	/// checks is valid.
	/// </summary>
	[Serializable]
	public class Envelope<T> where T : class {
		public T Contents { get; set; }
		public byte[] Signature { get; set; }

		public bool VerifySignature(Assembly assembly) {
			// A strong-name public key is a 12-byte header followed by the key blob.
			var publicKey = assembly.AssertArgumentNonNull().GetName().GetPublicKey();
			if (publicKey == null || publicKey.Length <= 12 || Contents == null || Signature == null) return false;
			using (var rsa = new RSACryptoServiceProvider()) {
				rsa.ImportCspBlob(publicKey.Skip(12).ToArray());
				return rsa.VerifyData(GetContentsBytes(), new SHA1CryptoServiceProvider(), Signature);
			}
		}

		byte[] GetContentsBytes() {
			var stream = new MemoryStream();
			using (var writer = new BinaryWriter(stream)) MessageSerializer.Instance.Serialize(writer, Contents);
			return stream.ToArray();
		}
	}
}
