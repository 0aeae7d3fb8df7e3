/*
 * Wraps the framework SMTP client so that, when network delivery is set and no host is given, a
 * message goes straight to the recipient domain's mail exchangers instead of through a relay. The
 * constructor fixes a ten second timeout and takes the SSL flag from cached settings. Send checks
 * for a single recipient, looks up exchangers through ServerToolkit, tries each one on port 25,
 * and afterwards puts back the caller's host, port and SSL settings.
 */
namespace Evdevo.BrisaRa
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Mail;

    public class SmtpClient : System.Net.Mail.SmtpClient
    {
        public SmtpClient()
        {
            Timeout = 10000;
            EnableSsl = AppSettingsCache.SmtpEnableSsl;
        }

        /// <summary>
        /// Because `new` hides the base property, the empty-to-space mapping applies only when the
        /// setter is reached through this type.
        /// </summary>
        public new string Host
        {
            get
            {
                return base.Host;
            }
            set
            {
                // An empty host is stored as a single space, which the base setter takes (Mono keeps
                // it as it is); Send's blank-host check then picks direct delivery.
                base.Host = string.IsNullOrEmpty(value) ? " " : value;
            }
        }

        public new void Send(MailMessage message)
        {
            message.AssertArgumentNonNull();

            // Direct delivery is chosen only for network delivery with a blank or whitespace host;
            // any other delivery method or a configured host uses the plain base send.
            if (DeliveryMethod == SmtpDeliveryMethod.Network && string.IsNullOrWhiteSpace(Host))
            {
                // The exchangers are looked up for the first To address's domain alone, so CC, BCC
                // or a second To address are refused.
                if (message.To.Count != 1 || message.CC.Count != 0 || message.Bcc.Count != 0)
                {
                    throw new InvalidOperationException("Mail message can only have single recipient for direct delivery.");
                }

                // Port and SSL flag are saved so the finally block can restore them after the loop
                // overwrites Host and Port.
                int port = Port;
                bool enableSsl = EnableSsl;

                IList<string> mailExchangeRecords = null;
                // Both a lookup error and an empty result become an InvalidOperationException
                // naming the domain, with the cause kept as inner exception.
                try
                {
                    mailExchangeRecords = Singleton<ServerToolkit>.Instance.LookupMailExchangeRecords(message.To[0].Host);
                    if (mailExchangeRecords.Count == 0)
                        throw new InvalidOperationException("No mail exchange records found.");
                }
                catch (Exception ex)
                {
                    string message2 = string.Format("Cannot find mail exchange records for domain '{0}': {1}", message.To[0].Host, ex.Message);
                    throw new InvalidOperationException(message2, ex);
                }

                try
                {
                    // Exchangers are tried in list order; the first success stops the loop. An
                    // empty list was refused above.
                    for (int i = 0; i < mailExchangeRecords.Count; i++)
                    {
                        Host = mailExchangeRecords[i];
                        Port = 25;

                        try
                        {
                            base.Send(message);
                            break;
                        }
                        catch (SmtpException ex2)
                        {
                            // On these codes the loop moves on to the next exchanger; any other
                            // code, or any failure on the last exchanger, is rethrown as it is.
                            // Example: with three exchangers, ServiceNotAvailable from the first
                            // moves to the second, and MailboxUnavailable from the second is
                            // rethrown at once.
                            SmtpStatusCode[] temporaryFailureStatusCodes = new[] { SmtpStatusCode.GeneralFailure, SmtpStatusCode.ClientNotPermitted, SmtpStatusCode.ServiceNotAvailable, SmtpStatusCode.TransactionFailed };

                            if (i == mailExchangeRecords.Count - 1 || !temporaryFailureStatusCodes.Contains(ex2.StatusCode))
                            {
                                throw;
                            }
                        }
                    }
                }
                finally
                {
                    // This class's setter stores null as a single space, so the client stays in
                    // direct-delivery mode for later sends.
                    Host = null;
                    Port = port;
                    EnableSsl = enableSsl;
                }
            }
            else
            {
                base.Send(message);
            }
        }
    }
}
