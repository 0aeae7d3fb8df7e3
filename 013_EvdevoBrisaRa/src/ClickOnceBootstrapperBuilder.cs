namespace Evdevo.BrisaRa
{
  /// <summary>
  /// Installs the framework prerequisite, then has the executor launch the application at
  /// ApplicationUrl.
  /// </summary>
  public class ClickOnceBootstrapperBuilder : BootstrapperBuilder
  {
    public ClickOnceBootstrapperBuilder()
      : base("RunClickOnceExecutor.exe")
    {
      PrerequisiteCodes.Add("Microsoft.Net.Framework.2.0");
    }

    public string ApplicationUrl
    {
      get { return applicationUrl; }
      set { applicationUrl = value; }
    }

    protected override void AddExecutorResources(ResourceUpdater resourceUpdater)
    {
      // If ApplicationUrl is null, Encoding.GetBytes throws during Build.
      resourceUpdater.AddPropertyResource(ApplicationUrlPropertyName, ApplicationUrl);
    }

    private string applicationUrl;

    private const string ApplicationUrlPropertyName = "APPLICATIONURL";
  }
}
