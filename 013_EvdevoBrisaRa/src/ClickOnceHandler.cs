using System;
using System.Web;

namespace Evdevo.BrisaRa
{
    public class ClickOnceHandler : LaunchHandler
    {
        public override void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/x-ms-application";
            // The manifest file is streamed unchanged first, so the attachments land after the
            // root element as trailing XML comments.
            context.Response.WriteFile(context.Request.PhysicalPath);

            foreach (var attachment in ClientConfig.GetAttachments(new[] { ClientType.ClickOnce }))
            {
                // Attachment bytes are Base64-encoded so arbitrary binary data fits inside a
                // comment; the key comment always precedes its value comment.
                var value = Convert.ToBase64String(attachment.Value);
                context.Response.WriteXmlComment(attachment.Key);
                context.Response.WriteXmlComment(value);
            }
        }
    }
}
