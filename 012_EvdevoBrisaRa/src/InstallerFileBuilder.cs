using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace Evdevo.BrisaRa
{
	/// <summary>
	/// Builds a client installer for download. Each kind is a subclass marked with the file
	/// extension it answers and the content type it sends.
	/// </summary>
	public abstract class InstallerFileBuilder
	{
		/// <summary>
		/// The builder whose FileExtensionAttribute is the extension (".msi", ".exe"; any case).
		/// </summary>
		public static InstallerFileBuilder Create(string fileExtension)
		{
			var builderType = typeof(InstallerFileBuilder).Assembly.GetTypes()
				.Where(t => t.IsSubclassOf(typeof(InstallerFileBuilder)) && !t.IsAbstract)
				.FirstOrDefault(t => string.Equals(t.GetCustomAttribute<FileExtensionAttribute>().SafeNav(a => a.FileExtension), fileExtension, StringComparison.OrdinalIgnoreCase));

			if (builderType == null)
				throw new ArgumentException("No installer is built with extension " + fileExtension, "fileExtension");

			return (InstallerFileBuilder)Activator.CreateInstance(builderType);
		}

		public string GetContentType()
		{
			return GetType().GetCustomAttribute<ContentTypeAttribute>().ContentType;
		}

		/// <summary>
		/// Builds with the relay's public key (the public half of the AsymmetricKey setting), with
		/// which the installed client sends the relay its session keys.
		/// </summary>
		public void BuildFile(Stream stream, string binDirectoryPath, ClientLaunchParameters clientLaunchParameters)
		{
			byte[] publicKey;
			using (var rsa = new RSACryptoServiceProvider())
			{
				rsa.ImportCspBlob(Convert.FromBase64String(ConfigurationManager.AppSettings["AsymmetricKey"].AssertNonNull()));
				publicKey = rsa.ExportCspBlob(false);
			}

			BuildFile(stream, binDirectoryPath, publicKey, clientLaunchParameters);
		}

		public abstract void BuildFile(Stream stream, string binDirectoryPath, byte[] publicKey, ClientLaunchParameters clientLaunchParameters);
	}
}
