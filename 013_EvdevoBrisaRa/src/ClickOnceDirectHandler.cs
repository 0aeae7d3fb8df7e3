/*
 * Streams the Evdevo.BrisaRa.Client.application manifest found beside the requested path, then
 * appends each ClickOnce attachment as two XML comments: its key, then its Base64-encoded bytes.
 */
using System;
using System.Net.Mail;
using System.Resources;
using System.Security.Cryptography;
using System.Web;

namespace Evdevo.BrisaRa
{
    public class ClickOnceDirectHandler : LaunchHandler
    {
        public override void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/x-ms-application";

            using (var stream = OpenFileRead(context, "Evdevo.BrisaRa.Client", ".application"))
                stream.WriteTo(context.Response.OutputStream, 65536L);

            // The attachments are written after the manifest stream has been copied and closed, so
            // they follow the manifest text in the response.
            foreach (var pair in ClientConfig.GetAttachments(ClientType.ClickOnce))
            {
                var base64Value = Convert.ToBase64String(pair.Value);

                context.Response.WriteXmlComment(pair.Key);
                context.Response.WriteXmlComment(base64Value);
            }
        }
    }
}
