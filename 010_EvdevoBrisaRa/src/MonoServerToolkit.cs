/*
 * Supplies the Mono host's server platform services. Firewall queries report everything as open.
 * When the client configuration system is in use, machine keys and appSettings are read straight
 * from the XML file. Services and tracing run in the console until a line is read, and saving
 * configuration rewrites the file through an embedded XSL and then unloads the AppDomain. It also
 * converts JSON call parameters, resolves mail exchangers through libresolv, and reaches private
 * socket state by reflection, caching that field in the class's one field.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Specialized;
using System.Configuration;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Xml.Linq;
using System.Xml.Xsl;
using System.Web;
using System.Diagnostics;
using System.Collections;
using System.Threading;
using System.Web.Script.Serialization;
using System.Net.Mail;

namespace Evdevo.BrisaRa
{
  public class MonoServerToolkit : ServerToolkit
  {
    /// <summary>
    /// No firewall port is opened; the returned object's Dispose does nothing.
    /// </summary>
    public override IDisposable TryTemporarilyOpenWindowsFirewallPort(int port, string description)
    {
      return new NoopDisposable();
    }

    public override bool IsWindowsFirewallEnabled()
    {
      return false;
    }

    /// <summary>
    /// Every executable and port is reported as allowed.
    /// </summary>
    public override bool IsWindowsFirewallTcpPortAllowed(string exePath, int port)
    {
      return true;
    }

    /// <summary>
    /// Reads the machineKey decryption and validation keys. Only when ConfigurationManager's
    /// non-public ConfigurationSystem is the client configuration system are the attributes read
    /// from that configuration's file by XPath; in any other case the base implementation is used.
    /// </summary>
    public override void GetConfigurationMachineSectionKeys(out string decryptionKeyString, out string validationKeyString)
    {
      object configurationSystem = typeof(ConfigurationManager).GetPropertyValue("ConfigurationSystem");
      
      if (configurationSystem == null || configurationSystem.GetType().Name != "ClientConfigurationSystem")
      {
        base.GetConfigurationMachineSectionKeys(out decryptionKeyString, out validationKeyString);

        return;
      }

      Configuration configuration = (Configuration)configurationSystem.GetPropertyValue("Configuration");

      XPathNavigator configurationFileNav = configuration.FilePath.LoadXPathNavigator();
      
      // The values are the attribute text as written in the file, not values taken from a parsed
      // MachineKeySection.
      decryptionKeyString = configurationFileNav.SelectSingleNode("/configuration/system.web/machineKey/@decryptionKey").Value;
      validationKeyString = configurationFileNav.SelectSingleNode("/configuration/system.web/machineKey/@validationKey").Value;
    }

    /// <summary>
    /// Builds the pairs by reading the file's XML directly: each child element of
    /// /configuration/appSettings adds its key and value attributes, whatever the element's name.
    /// NameValueCollection.Add keeps duplicate keys and joins their values with commas on lookup.
    /// </summary>
    public override NameValueCollection LoadConfigurationFileAppSettings(string configurationFilePath)
    {
      var dictionary = new NameValueCollection();

      foreach (XPathNavigator elementNav in configurationFilePath.LoadXPathNavigator().SelectSingleNode("/configuration/appSettings").SelectChildren(XPathNodeType.Element))
        dictionary.Add(elementNav.GetAttribute("key", elementNav.NamespaceURI), elementNav.GetAttribute("value", elementNav.NamespaceURI));

      return dictionary;
    }

    /// <summary>
    /// Starts the services in order. If signalProcessID is non-zero, that process is then sent
    /// signalNumber through libc kill. The thread then blocks on Console.ReadLine before stopping
    /// the services.
    /// </summary>
    public override void RunServicesInteractively(IEnumerable<ServiceBaseEx> services, int signalProcessID, int signalNumber)
    {
      foreach (ServiceBaseEx service in services)
        service.StartService();

      if (signalProcessID != 0)
        MonoNative.libc.Instance.kill(signalProcessID, signalNumber);

      Console.ReadLine();

      // Stopped last started first, as the service control manager does: a relay call left waiting
      // on a Session Manager that is gone would keep the process from ending.
      foreach (ServiceBaseEx service in services.Reverse())
        service.StopService();
    }

    /// <summary>
    /// Every source gets a console listener and SetLevel(-1) before the thread blocks on
    /// Console.ReadLine; the listeners stay attached after it returns.
    /// </summary>
    public override void RunTracingInteractively(params ITraceSource[] sources)
    {
      foreach (ITraceSource source in sources)
      {
        source.AddListener(new ConsoleTraceListener());
        source.SetLevel(-1);
      }

      Console.ReadLine();
    }

    /// <summary>
    /// Serialises the configuration into memory through a Save overload called by reflection. The
    /// result is merged with the current file through the embedded MonoConfigSave.xsl, and the
    /// transform output is written back with SafeSave. The AppDomain is set to unload 5000 ms after
    /// the work item is queued, so the application reloads with the saved file.
    /// </summary>
    public override void SaveConfiguration(Configuration configuration)
    {
      using (Stream configFileTransformStream = typeof(MonoServerToolkit).ExtractEmbeddedResourceToStream("MonoConfigSave.xsl"))
      {
        var memoryStream = new MemoryStream();

        try
        {
          // A TargetInvocationException from Save is swallowed, and the bytes already written to
          // the stream are used as they are.
          configuration.InvokeMethod("Save", memoryStream, ConfigurationSaveMode.Full, true);
        }
        catch (TargetInvocationException)
        {
        }

        // Only the written bytes: GetBuffer would also return the unused bytes past them.
        byte[] buffer = memoryStream.ToArray();

        // The stylesheet receives one document. Its root holds the existing file's top-level
        // elements under old and the newly serialised ones under new, e.g. root/old/appSettings
        // next to root/new/appSettings.
        XDocument combinedConfigDoc = new XDocument(
          new XElement("root",
            new XElement("old",
              XDocument.Load(configuration.FilePath).Root.Elements()),
            new XElement("new",
              XDocument.Load(new XmlTextReader(new MemoryStream(buffer))).Root.Elements())));

        using (XmlReader combinedConfigReader = combinedConfigDoc.CreateReader())
        {
          var db = new XslCompiledTransform();

          db.Load(new XmlTextReader(configFileTransformStream));

          // Both the watcher shutdown and the queued unload come before the write below, so the
          // unload runs about 5000 ms after queuing even if the write throws.
          typeof(HttpApplication).Assembly.GetType("System.Web.HttpApplicationFactory").TryInvokeMethod("DisableWatchers");

          ThreadPool.QueueUserWorkItem(state =>
            {
              Thread.Sleep(5000);

              HttpRuntime.UnloadAppDomain();
            });

          // SafeSave passes a stream to the callback, which writes the transform output into it;
          // the combined reader is still open because this runs inside its using block.
          configuration.FilePath.SafeSave(stream => db.Transform(combinedConfigReader, new XsltArgumentList(), stream));
        }
      }
    }

    public override ArraySegment<byte> EncodeFileIconAsImage(string path, bool isDirectory)
    {
      // The path is not inspected; only the directory flag chooses between the two embedded PNG
      // icons.
      string resourceName = isDirectory ? "ToolboxFolder.png" : "ToolboxFile.png";

      return GetType().ExtractEmbeddedResourceToBytes(resourceName);
    }

    /// <summary>
    /// An empty string or the literal null gives no parameters; otherwise the text must deserialize
    /// to a JSON array. Arrays nested in arrays, at any depth, become ArrayLists, e.g. [1,[2,[3]]]
    /// gives {1, ArrayList{2, ArrayList{3}}}. The outer array stays object[], and arrays inside
    /// JSON objects are left unchanged.
    /// </summary>
    public override object[] DeserializeToIntermediateObjects(JavaScriptSerializer serializer, string parametersString)
    {
      if (String.IsNullOrEmpty(parametersString) || parametersString == "null")
        return new object[] { };

      object[] parameters = (object[])serializer.DeserializeObject(parametersString);

      for (int parameterIndex = 0; parameterIndex < parameters.Length; parameterIndex++)
      {
        if (parameters[parameterIndex] is object[])
          parameters[parameterIndex] = RecursiveObjectArraysToArrayList((object[])parameters[parameterIndex]);
      }

      return parameters;
    }

    /// <summary>
    /// Converts depth first, replacing the elements of the passed array in place before copying it
    /// into the new ArrayList.
    /// </summary>
    private ArrayList RecursiveObjectArraysToArrayList(object[] array)
    {
      for (int index = 0; index < array.Length; index++)
      {
        if (array[index] is object[])
          array[index] = RecursiveObjectArraysToArrayList((object[])array[index]);
      }

      return new ArrayList(array);
    }

    /// <summary>
    /// Writes to standard output rather than an event log, e.g. "Event (Relay, Warning): text".
    /// </summary>
    public override void TryWriteEventLogEntry(string source, string message, EventLogEntryType entryType)
    {
      Console.WriteLine("Event ({0}, {1}): {2}", source, entryType, message);
    }

    /// <summary>
    /// Returns up to ten mail exchanger host names in answer-section order. res_search asks for
    /// class 1 and type 15, the DNS IN class and MX type, into a 4096-byte stack buffer. A negative
    /// length or a failed ns_initparse throws.
    /// </summary>
    public override unsafe IList<string> LookupMailExchangeRecords(string domain)
    {
      byte* answerBytes = stackalloc byte[4096];
      byte* nameBytes = stackalloc byte[4096];
      int answerLength = 0;
      var randomNameServers = new List<string>();

      int nsClass = 1;
      int nsType = 15;

      fixed (byte* domainBytes = domain.GetNullTerminatedAcsiiText())
        answerLength = MonoNative.libresolv.Instance.__res_search(domainBytes, nsClass, nsType, answerBytes, 4096);

      if (answerLength < 0)
        throw new Exception("Error in libresolv search.");

      var message = new MonoNative.libresolv.ns_msg();

      if (MonoNative.libresolv.Instance.ns_initparse(answerBytes, answerLength, &message) < 0)
        throw new Exception("Error in libresolv initparse.");

      var rr = new MonoNative.libresolv.ns_rr();

      // counts[1] is the answer section count, which matches the ns_s_an section parsed below.
      ushort answerCount = message.counts[1];

      // answerIndex moves on with every record, but i counts only records added, so records that
      // fail to parse or print are skipped without using up the limit of ten.
      for (int maxAnswerCount = 10, answerIndex = 0, i = 0; i < maxAnswerCount && answerIndex < answerCount; answerIndex++)
      {
        if (MonoNative.libresolv.Instance.ns_parserr(&message, MonoNative.libresolv.ns_sect.ns_s_an, answerIndex, &rr) != 0)
          continue;

        // ns_sprintrr renders the record as text, and the host is its last space-separated word,
        // e.g. "example.com. 300 IN MX 10 mail.example.com." yields "mail.example.com" once the
        // trailing dot is removed.
        int nameLength = MonoNative.libresolv.Instance.ns_sprintrr(&message, &rr, null, null, nameBytes, (IntPtr)4096);
        if (nameLength <= 0)
          continue;

        string rrText = new string((sbyte*)nameBytes, 0, nameLength, Encoding.ASCII);
        string[] rrWords = rrText.Split(new[] { ' ' });

        string randomNameServer = rrWords[rrWords.Length - 1].Trim();

        if (randomNameServer.EndsWith("."))
          randomNameServer = randomNameServer.Substring(0, randomNameServer.Length - 1);

        randomNameServers.Add(randomNameServer);
        i++;
      }

      return randomNameServers;
    }

    /// <summary>
    /// Only writes the URL to standard output, with no newline.
    /// </summary>
    public override void LaunchUrl(string url)
    {
      Console.Write(url);
    }

    public override int GetWebServerReloadDelaySeconds()
    {
      return 45;
    }

    /// <summary>
    /// From is taken from the smtp configuration section when its from attribute is set; otherwise
    /// it stays unset.
    /// </summary>
    public override MailMessage CreateMailMessage()
    {
      var message = new MailMessage();
      
      var smtpSection = WebConfigurationManager.GetSection<System.Net.Configuration.SmtpSection>();

      if (!String.IsNullOrEmpty(smtpSection.From))
        message.From = new MailAddress(smtpSection.From);

      return message;
    }

    public override string GetDefaultAccessibleHostName()
    {
      return "localhost";
    }

    public override bool ShouldKickStartServicesBeforeStart()
    {
      return true;
    }

    /// <summary>
    /// Sets RequestValidationMode to 2.0 on the non-public HttpRuntime.Section; the whole step runs
    /// inside Extensions.Try.
    /// </summary>
    public override void FixupHttpRuntime()
    {
      Extensions.Try(delegate
        {
          var section = (System.Web.Configuration.HttpRuntimeSection)typeof(HttpRuntime).GetPropertyValue("Section");
          section.SetPropertyValue("RequestValidationMode", new Version(2, 0));
        });
    }

    public override string GetVirtualPath(UriBuilder listenUri)
    {
      // e.g. a listen URI whose path is "/app/" gives "/app".
      return VirtualPathUtility.RemoveTrailingSlash(listenUri.Path);
    }

    /// <summary>
    /// Looks up the non-public curSocket field of SocketAsyncEventArgs by reflection on first use
    /// and keeps it for the get and set methods below.
    /// </summary>
    private void EnsureSocketAsyncEventArgsSocketField()
    {
      if (this.currentSocketField == null)
      {
        this.currentSocketField = typeof(SocketAsyncEventArgs).GetField("curSocket", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField);
      }
    }

    public override Socket GetSocketAsyncEventArgsSocket(SocketAsyncEventArgs socketAsyncEventArgs)
    {
      this.EnsureSocketAsyncEventArgsSocketField();

      return (Socket)this.currentSocketField.GetValue(socketAsyncEventArgs);
    }

    public override void SetSocketAsyncEventArgsSocket(SocketAsyncEventArgs socketAsyncEventArgs, Socket socket)
    {
      this.EnsureSocketAsyncEventArgsSocketField();

      this.currentSocketField.SetValue(socketAsyncEventArgs, socket);
    }

    private FieldInfo currentSocketField;
  }
}
