namespace Evdevo.BrisaRa
{
	/// <summary>
	/// Immutable snapshot of one setting's configured value next to its manifest default and
	/// description.
	/// </summary>
	public class ExtensionRuntimeSettingInfo
	{
		public ExtensionRuntimeSettingInfo(string name, string configurationValue, string defaultValue, string description)
		{
			this.Name = name;
			this.ConfigurationValue = configurationValue;
			this.DefaultValue = defaultValue;
			this.Description = description;
		}

		public string Name { get; private set; }

		public string ConfigurationValue { get; private set; }

		public string DefaultValue { get; private set; }

		public string Description { get; private set; }
	}
}
