using System;
using System.IO;
using System.Xml.Serialization;

namespace Evdevo.BrisaRa {
	/// <summary>
	/// The session manager's settings and files: a setting that must be there, and objects kept as
	/// XML files.
	/// </summary>
	public static partial class ServerExtensions {
		public static string AssertNonNull(string value) {
			return value.AssertNonNull();
		}

		/// <summary>
		/// The object read from the XML file, or null when the file is missing or cannot be read.
		/// </summary>
		public static T TryXmlLoad<T>(string filePath) where T : class {
			try {
				if (!File.Exists(filePath)) return null;
				using (var stream = File.OpenRead(filePath)) return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
			} catch (Exception ex) {
				Toolkit.Instance.TraceHandledException(ex);
				return null;
			}
		}

		/// <summary>
		/// Writes the object as XML through SafeSave, so a failed save leaves the old file whole. The
		/// file's folder is made when missing.
		/// </summary>
		public static void SafeXmlSave<T>(string filePath, T obj) {
			Directory.CreateDirectory(Path.GetDirectoryName(filePath));
			var serializer = new XmlSerializer(obj.GetType());
			filePath.SafeSave(stream => serializer.Serialize(stream, obj, ServerConstants.DefaultXmlNamespaces));
		}
	}
}
