namespace Evdevo.BrisaRa
{
  /// <summary>
  /// Installs the framework and Windows Installer prerequisites, then has the executor run the
  /// bundled installer package.
  /// </summary>
  public class WindowsInstallerBootstrapperBuilder : BootstrapperBuilder
  {
    public WindowsInstallerBootstrapperBuilder()
      : base("InstallMsiExecutor.exe")
    {
      PrerequisiteCodes.Add("Microsoft.Net.Framework.2.0");
      PrerequisiteCodes.Add("Microsoft.Windows.Installer.3.1");
    }

    public string InstallerFilePath
    {
      get { return installerFilePath; }
      set { installerFilePath = value; }
    }

    public bool IsSilent
    {
      get { return isSilent; }
      set { isSilent = value; }
    }

    protected override void AddExecutorResources(ResourceUpdater resourceUpdater)
    {
      // The whole installer file is read into memory and copied into the executor.
      resourceUpdater.AddFileResource(InstallerResourceName, installerFilePath);

      // Silent mode is marked by a SILENT property holding "1". Otherwise the property is not
      // written at all.
      if (isSilent)
        resourceUpdater.AddPropertyResource(SilentPropertyName, "1");
    }

    private string installerFilePath;
    private bool isSilent;

    private const string InstallerResourceName = "MSIFILE";
    private const string SilentPropertyName = "SILENT";
  }
}
