/*
 * Extends the framework SmtpClient with a 10-second timeout, SSL taken from application settings,
 * and direct delivery. When sending over the network with no host set, it looks up the recipient
 * domain's mail exchange hosts and tries each on port 25. Certain failures move on to the next
 * host, and the host, port and SSL setting are restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;

namespace Evdevo.BrisaRa
{
  public class SmtpClient: System.Net.Mail.SmtpClient
  {
    public SmtpClient()
    {
      Timeout = 10000;
      EnableSsl = AppSettingsCache.SmtpEnableSsl;
    }

    new public string Host
    {
      get { return base.Host; }
      // The base setter rejects null and empty strings, so these are stored as a single space,
      // which Send treats as no host.
      set { base.Host = string.IsNullOrEmpty(value) ? " " : value; }
    }

    new public void Send(MailMessage message)
    {
      message.AssertArgumentNonNull();
      if (DeliveryMethod == SmtpDeliveryMethod.Network && string.IsNullOrWhiteSpace(Host))
      {
        if (message.To.Count() != 1 || message.CC.Count() != 0 || message.Bcc.Count() != 0)
          throw new InvalidOperationException("Mail message can only have single recipient for direct delivery.");

        int originalPort = Port;
        bool originalEnableSsl = EnableSsl;
        IList<string> mailExchangeHosts = null;
        try
        {
          mailExchangeHosts = Singleton<ServerToolkit>.Instance.LookupMailExchangeRecords(message.To[0].Host);
        }
        catch (Exception exception)
        {
          string errorMessage = string.Format("Cannot find mail exchange records for domain '{0}': {1}", message.To[0].Host, exception.Message);
          throw new InvalidOperationException(errorMessage, exception);
        }

        try
        {
          // Hosts are tried in the order returned; an empty list sends nothing and raises no
          // error.
          for (int i = 0; i < mailExchangeHosts.Count(); i++)
          {
            Host = mailExchangeHosts[i];
            Port = 25;

            try
            {
              base.Send(message);
              break; //if we get here, we were successful, abort the loop
            }
            catch (SmtpException smtpException)
            {
              SmtpStatusCode[] testCodes = new[]
              {
                SmtpStatusCode.GeneralFailure,
                SmtpStatusCode.ClientNotPermitted,
                SmtpStatusCode.ServiceNotAvailable,
                SmtpStatusCode.TransactionFailed,
            };

              // The failure from the last host, or any status outside the four listed, propagates.
              // With three hosts, a ServiceNotAvailable from the first moves on to the second.
              if (i == mailExchangeHosts.Count() - 1 || !testCodes.Contains(smtpException.StatusCode))
                throw;

              //otherwise, we swallow this exception and try the next mail exchange host
            }
          }
        }
        finally
        {
          // Setting null goes through the Host override and stores a space, so the next Send again
          // takes the direct path.
          Host = null;
          Port = originalPort;
          EnableSsl = originalEnableSsl;
        }
      }
      else
      {
        base.Send(message);
      }
    }
  }
}
