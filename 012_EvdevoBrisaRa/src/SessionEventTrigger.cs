/*
 * Defines serializable trigger settings: a named trigger holds an event filter string and an array
 * of actions, and each action runs by passing its configured text through a caller-supplied
 * formatter before sending. The SMTP action builds and sends a mail message, and the HTTP action
 * sends a web request with an optional body. Both actions add extra headers whose values go
 * through the same formatter. The attributes let both DataContractSerializer and XmlSerializer
 * read and write the Actions array, which holds derived action types behind the abstract base.
 */
using Evdevo.BrisaRa;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Evdevo.BrisaRa
{
  /// <summary>
  /// KnownType entries let DataContractSerializer read and write HttpTriggerAction and
  /// SmtpTriggerAction objects held in the Actions array, which is typed as the abstract base.
  /// </summary>
  [
     Serializable,
     DataContract(Namespace = "Evdevo.BrisaRa"),
     KnownType(typeof(HttpTriggerAction)),
     KnownType(typeof(SmtpTriggerAction))
  ]
  public class SessionEventTrigger
  {
    [DataMember, XmlAttribute]
    public string Name { get; set; }
    [DataMember, XmlAttribute]
    public string EventFilter { get; set; }
    [DataMember]
    public TriggerAction[] Actions { get; set; }
  }

  /// <summary>
  /// XmlInclude entries do the same for XmlSerializer, which otherwise rejects derived action types
  /// when it meets them through the abstract base type.
  /// </summary>
  [
     Serializable,
     DataContract(Namespace = "Evdevo.BrisaRa"),
     XmlInclude(typeof(HttpTriggerAction)),
     XmlInclude(typeof(SmtpTriggerAction))
  ]
  public abstract class TriggerAction
  {
    /// <summary>
    /// Implementations receive the formatter that expands configured templates; which fields each
    /// action expands differs, so check the override before assuming a field is expanded.
    /// </summary>
    public abstract void Run(Func<string, string> formatter);
  }

  [Serializable, DataContract(Namespace = "Evdevo.BrisaRa")]
  public abstract class WebTriggerAction : TriggerAction
  {
    /// <summary>
    /// Header names are used as given; only their values go through the formatter.
    /// </summary>
    [DataMember]
    public WebHeader[] ExtraHeaders { get; set; }
    [DataMember]
    public string Body { get; set; }
  }

  [Serializable, DataContract(Namespace = "Evdevo.BrisaRa")]
  public class SmtpTriggerAction : WebTriggerAction
  {
    [DataMember, XmlAttribute]
    public string From { get; set; }
    [DataMember, XmlAttribute]
    public string CC { get; set; }
    [DataMember, XmlAttribute]
    public string BCC { get; set; }
    [DataMember, XmlAttribute]
    public string To { get; set; }
    [DataMember, XmlAttribute]
    public string Subject { get; set; }
    /// <summary>
    /// With DefaultValue(false), XmlSerializer leaves the attribute out when the value is false.
    /// </summary>
    [DataMember, XmlAttribute, System.ComponentModel.DefaultValue(false)]
    public bool IsBodyHtml { get; set; }

    /// <summary>
    /// Each address field is expanded first. MailAddressCollection.Add parses the expanded To, CC
    /// and BCC text, so one field can hold a comma-separated list.
    /// </summary>
    public override void Run(Func<string, string> formatter)
    {
      string fromString = formatter(this.From);
      string toString = formatter(this.To);
      string ccString = formatter(this.CC);
      string bccString = formatter(this.BCC);

      MailMessage message = Singleton<ServerToolkit>.Instance.CreateMailMessage();
      if (!String.IsNullOrEmpty(fromString))
        message.From = new MailAddress(fromString);
      if (!String.IsNullOrEmpty(toString))
        message.To.Add(toString);
      if (!String.IsNullOrEmpty(ccString))
        message.CC.Add(ccString);
      if (!String.IsNullOrEmpty(bccString))
        message.Bcc.Add(bccString);
      // The fallback is tested on the expanded strings, so a template that expands to empty text
      // counts as no recipient; if the default address is empty too, the message goes out with no
      // recipient added here.
      if (String.IsNullOrEmpty(toString) && String.IsNullOrEmpty(ccString) && String.IsNullOrEmpty(bccString) && !String.IsNullOrEmpty(AppSettingsCache.DefaultMailToAddress))
        message.To.Add(AppSettingsCache.DefaultMailToAddress);
      message.Subject = formatter(this.Subject);
      message.IsBodyHtml = this.IsBodyHtml;
      message.Body = formatter(this.Body);

      foreach (WebHeader header in this.ExtraHeaders.SafeEnumerate())
        message.Headers.Add(header.Name, formatter(header.ValueFormat));

      // The SmtpClient is built with no arguments, so host and port come from application
      // configuration; send failures propagate to the caller. Client and message are disposed after.
      using (message)
      using (SmtpClient smtpClient = new SmtpClient())
        smtpClient.Send(message);
    }
  }

  [Serializable, DataContract(Namespace = "Evdevo.BrisaRa")]
  public class HttpTriggerAction : WebTriggerAction
  {
    [DataMember, XmlAttribute]
    public string Uri { get; set; }
    [DataMember, XmlAttribute]
    public string HttpMethod { get; set; }
    [DataMember, XmlAttribute]
    public string ContentType { get; set; }
    [DataMember]
    public WebCredential Credentials { get; set; }

    /// <summary>
    /// Only the URI, the body and the header values are expanded, while HttpMethod and ContentType
    /// are used literally. WebRequest.Create picks the request type from the URI scheme.
    /// </summary>
    public override void Run(Func<string, string> formatter)
    {
      string uriString = formatter(this.Uri);

      WebRequest request = WebRequest.Create(uriString);
      if (!String.IsNullOrEmpty(this.HttpMethod))
        request.Method = this.HttpMethod;
      request.ContentType = this.ContentType;
      request.Credentials = this.Credentials.SafeNav(wc => new NetworkCredential(wc.UserName, wc.Password));
      foreach (WebHeader header in this.ExtraHeaders.SafeEnumerate())
        request.Headers.Add(header.Name, formatter(header.ValueFormat));

      // The expanded body is written for every method but GET and HEAD (the default GET when
      // HttpMethod is empty), which carry none.
      if (request.Method != WebRequestMethods.Http.Get && request.Method != WebRequestMethods.Http.Head)
        using (Stream stream = request.GetRequestStream())
        using (StreamWriter writer = new StreamWriter(stream))
          writer.Write(formatter(Body));

      // The response is closed without being read, so only failures raised by GetResponse, such as
      // a WebException, reach the caller.
      request.GetResponse().Close();
    }
  }

  [Serializable, DataContract(Namespace = "Evdevo.BrisaRa")]
  public class WebHeader
  {
    [DataMember, XmlAttribute]
    public string Name { get; set; }
    /// <summary>
    /// ValueFormat is a template that the running action expands with its formatter on each run.
    /// </summary>
    [DataMember, XmlAttribute]
    public string ValueFormat { get; set; }
  }

  [Serializable, DataContract(Namespace = "Evdevo.BrisaRa")]
  public class WebCredential
  {
    [DataMember, XmlAttribute]
    public string UserName { get; set; }
    [DataMember, XmlAttribute]
    public string Password { get; set; }
  }

  /// <summary>
  /// XmlRoot names the root element when a list of triggers is serialized with XmlSerializer.
  /// </summary>
  [
     Serializable,
     XmlRoot("SessionEventTriggers")
  ]
  public class SessionEventTriggerCollection : List<SessionEventTrigger>
  {
  }
}
