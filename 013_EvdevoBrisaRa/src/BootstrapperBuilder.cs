using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Reflection;
using System.Text;
using Microsoft.Build.Tasks.Deployment.Bootstrapper;

namespace Evdevo.BrisaRa
{
  /// <summary>
  /// Base for building one setup executable. The outer setup program embeds the generated platform
  /// bootstrapper and a subclass-specific executor as resources. Subclasses choose the executor and
  /// add its resources.
  /// </summary>
  public abstract class BootstrapperBuilder
  {
    public const string ContentType = "application/octet-stream";
    public const string FileExtension = ".exe";

    private readonly string executorInputFileName;
    private string applicationName;
    private IList<string> prerequisiteCodes;
    private string outputBaseFileName;

    protected BootstrapperBuilder(string executorInputFileName)
    {
      this.executorInputFileName = executorInputFileName;

      PrerequisiteCodes = new List<string>();
    }

    public string ApplicationName
    {
      get { return applicationName; }
      set { applicationName = value; }
    }

    protected IList<string> PrerequisiteCodes
    {
      get { return prerequisiteCodes; }
      private set { prerequisiteCodes = value; }
    }

    public string OutputBaseFileName
    {
      get { return outputBaseFileName; }
      set { outputBaseFileName = value; }
    }

    public void Build(Stream stream)
    {
      stream.AssertArgumentNonNull();

      // The extracted bootstrapper files are shared by builds and kept between them. Only the
      // per-build output directory is deleted.
      var tempDirectoryPath = Path.GetTempPath();
      var bootstrapperDirectoryPath = Path.Combine(tempDirectoryPath, bootstrapperDirectoryName);
      EnsureBootstrapperDirectory(bootstrapperDirectoryPath);

      var bootstrapperBuilder = new Microsoft.Build.Tasks.Deployment.Bootstrapper.BootstrapperBuilder {Path = bootstrapperDirectoryPath};

      BuildSettings settings = new BuildSettings();
      // Each build gets a new GUID directory, so concurrent builds never write into the same
      // files.
      settings.OutputPath = Path.Combine(tempDirectoryPath, Guid.NewGuid().ToString());
      settings.ApplicationFile = ExecutorFileName;
      settings.ApplicationName = ApplicationName;

      foreach (string prerequisiteCode in PrerequisiteCodes)
      {
        Product product = bootstrapperBuilder.Products.Product(prerequisiteCode);
        // An unknown code stops the build before anything is generated.
        if (product == null)
        {
          string exceptionMessage = string.Format("Prerequisite product with code '{0}' does not exist.", prerequisiteCode);
          throw new InvalidOperationException(exceptionMessage);
        }

        settings.ProductBuilders.Add(product.ProductBuilder);
      }

      // This is created before the try block. If it fails, there is nothing to clean up yet.
      Directory.CreateDirectory(settings.OutputPath);

      try
      {
        BuildResults results = bootstrapperBuilder.Build(settings);
        if (!results.Succeeded)
        {
          StringBuilder resultsStringBuilder = new StringBuilder();
          foreach (BuildMessage resultMessage in results.Messages)
            resultsStringBuilder.AppendLine(string.Format("{0}: {1}", resultMessage.Severity, resultMessage.Message));

          throw new InvalidOperationException(resultsStringBuilder.ToString());
        }

        var microsoftBootstrapperPath = Path.Combine(settings.OutputPath, MicrosoftBootstrapperFileName);

        var uberBootstrapperInputPath = Path.Combine(bootstrapperDirectoryPath, UberBootstrapperFileName);
        var uberBootstrapperOutputPath = Path.Combine(settings.OutputPath, UberBootstrapperFileName);

        var executorInputPath = Path.Combine(bootstrapperDirectoryPath, executorInputFileName);
        var executorOutputPath = Path.Combine(settings.OutputPath, ExecutorFileName);

        File.Copy(uberBootstrapperInputPath, uberBootstrapperOutputPath);
        File.Copy(executorInputPath, executorOutputPath);

        // Disposing commits the executor's resources. This must happen before the executor file is
        // embedded below, or the embedded copy would lack them.
        using (var executorResourceUpdater = new ResourceUpdater(executorOutputPath))
          AddExecutorResources(executorResourceUpdater);

        using (var bootstrapperResourceUpdater = new ResourceUpdater(uberBootstrapperOutputPath))
        {
          bootstrapperResourceUpdater.AddFileResource(MicrosoftBootstrapperResourceName, microsoftBootstrapperPath);
          bootstrapperResourceUpdater.AddFileResource(ExecutorFileResourceName, executorOutputPath);
        }

        // The caller's stream is written from its current position and is left open.
        using (FileStream fileSystemStream = File.OpenRead(uberBootstrapperOutputPath))
          fileSystemStream.WriteTo(stream, fileSystemStream.Length);
      }
      finally
      {
        // Runs whether the build succeeded or threw.
        Extensions.Try(() => Directory.Delete(settings.OutputPath, true));
      }
    }

    /// <summary>
    /// Copies each part of the embedded zip under directoryPath. Files that already exist are left
    /// untouched, so a repeated call only checks directories.
    /// </summary>
    private void EnsureBootstrapperDirectory(string directoryPath)
    {
      using (Stream resourceStream = typeof(BootstrapperBuilder).Assembly.GetManifestResourceStream("Evdevo.BrisaRa.Properties.Bootstrapper.zip"))
      using (ZipPackage package = (ZipPackage)Package.Open(resourceStream))
      {
        foreach (PackagePart part in package.GetParts())
        {
          // Part URIs begin with "/". Dropping it keeps Path.Combine from treating the path as
          // rooted, so "/a/b.exe" becomes "a/b.exe".
          var relativePath = part.Uri.OriginalString.Substring(1);
          var fullPath = Path.Combine(directoryPath, relativePath);

          var outputDirectory = Path.GetDirectoryName(fullPath);
          outputDirectory.EnsureDirectoryExists();

          if (File.Exists(fullPath))
            continue;

          using (Stream partStream = part.GetStream(FileMode.Open, FileAccess.Read))
          using (Stream fileStream = new FileStream(fullPath, FileMode.Create, FileAccess.Write))
            partStream.WriteTo(fileStream, partStream.Length);
        }
      }
    }

    protected abstract void AddExecutorResources(ResourceUpdater resourceUpdater);

    /// <summary>
    /// The name includes the assembly version, so a new version extracts into a new directory
    /// instead of reusing older files.
    /// </summary>
    private static readonly string bootstrapperDirectoryName = string.Format("Bootstrapper_{0}", typeof(ClickOnceBootstrapHandler).Assembly.GetName().Version);
    private const string ExecutorFileName = "executor.exe";
    private const string UberBootstrapperFileName = "UberSetup.exe";
    private const string MicrosoftBootstrapperFileName = "setup.exe";

    private const string BootstrapperTempDirectoryFormat = "Bootstrapper_{0}";
    private const string ExecutorFileResourceName = "EXECUTORFILE";
    private const string MicrosoftBootstrapperResourceName = "MICROSOFTBOOTSTRAPPER";
  }
}
