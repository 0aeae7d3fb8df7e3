using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace Evdevo.BrisaRa
{
	public class ExtensionContext
	{
		private ExtensionRuntime runtime;

		private ExtensionContext(ExtensionRuntime runtime)
		{
			this.runtime = runtime;
		}

		/// <summary>
		/// Walks up from the current request's directory to the nearest folder whose name looks
		/// like a GUID. A request outside any extension folder, or for an inactive extension,
		/// throws.
		/// </summary>
		public static ExtensionContext Current
		{
			get
			{
				Guid extensionID;

				System.IO.DirectoryInfo directoryInfo = new System.IO.DirectoryInfo(HttpContext.Current.Request.MapPath("."));
				while (directoryInfo != null && !Regex.IsMatch(directoryInfo.Name, @"[a-z0-9]{8}-[a-z0-9]{4}-[a-z0-9]{4}-[a-z0-9]{4}-[a-z0-9]{12}"))
					directoryInfo = directoryInfo.Parent;

				extensionID = new Guid(directoryInfo.Name);

				ExtensionRuntime runtime = ExtensionRuntime.GetActiveExtensionRuntimes().Where(er => er.ExtensionID == extensionID).First();

				return new ExtensionContext(runtime);
			}
		}

		public Guid ExtensionID
		{
			get { return runtime.ExtensionID; }
		}

		/// <summary>
		/// Throws when the name is absent from the returned setting values.
		/// </summary>
		public string GetSettingValue(string name)
		{
			return runtime.GetSettingValues(true)[name];
		}
	}
}
