/*
 * Delivers one-time codes by email; the codes have 6 digits and expire 5 minutes after they are
 * issued.
 */
using System;
using System.Net.Mail;
using System.Resources;
using System.Text;

namespace Evdevo.BrisaRa
{
    public class EmailAuthenticationProvider : CommunicationBasedAuthenticationProvider
    {
        public EmailAuthenticationProvider()
            : base(TimeSpan.FromMinutes(5), 6)
        {
        }

        /// <summary>
        /// The user key is the recipient address, the subject and body come from resource format
        /// strings filled with the code, and SmtpClient takes its server settings from application
        /// configuration.
        /// </summary>
        protected override void SendOneTimePassword(string userName, string userKey, string oneTimePassword, ResourceManager resources)
        {
            using (var message = new MailMessage())
            {
                message.To.Add(userKey);
                message.Subject = resources.GetString("EmailAuthenticationProviderSubjectFormat").FormatV(oneTimePassword);
                message.Body = resources.GetString("EmailAuthenticationProviderBodyFormat").FormatV(oneTimePassword);

                using (var smtpClient = new SmtpClient())
                    smtpClient.Send(message);
            }
        }
    }
}
