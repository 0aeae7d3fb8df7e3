using System.IO;

namespace Evdevo.BrisaRa
{
	[ContentType("application/octet-stream")]
	[FileExtension(".exe")]
	public class WindowsBootstrapInstallerBuilder : InstallerFileBuilder
	{
		/// <summary>
		/// Writes the configured MSI into an in-memory stream first, because the bootstrap exe
		/// needs the full payload bytes before it can save.
		/// </summary>
		public override void BuildFile(Stream stream, string binDirectoryPath, byte[] publicKey, ClientLaunchParameters clientLaunchParameters)
		{
			string resourcePath = Path.Combine(binDirectoryPath, "Evdevo.BrisaRa.ClientSetup.msi");
			string bootstrapResourcePath = Path.Combine(binDirectoryPath, "Evdevo.BrisaRa.ClientSetup.exe");

			MemoryStream clientStream = new MemoryStream();
			resourcePath.ModifyWindowsInstallerUsingClientConfig(clientStream, publicKey, clientLaunchParameters);

			using (FileStream fs = File.OpenRead(bootstrapResourcePath))
			{
				var exeFile = new ExeFile(fs);
				// Embeds the configured MSI inside a copy of the bootstrap executable and writes
				// the result to the output stream.
				exeFile.SetWindowsInstallerPayload(false, clientStream.GetAllBytes());
				exeFile.Save(stream);
			}
		}
	}

	[ContentType("application/x-msi")]
	[FileExtension(".msi")]
	public class WindowsInstallerBuilder : InstallerFileBuilder
	{
		/// <summary>
		/// Writes the configured MSI straight to the output stream, with no bootstrap wrapper.
		/// </summary>
		public override void BuildFile(Stream stream, string binDirectoryPath, byte[] publicKey, ClientLaunchParameters clientLaunchParameters)
		{
			string windowsInstallerPath = Path.Combine(binDirectoryPath, "Evdevo.BrisaRa.ClientSetup.msi");

			windowsInstallerPath.ModifyWindowsInstallerUsingClientConfig(stream, publicKey, clientLaunchParameters);
		}
	}
}
