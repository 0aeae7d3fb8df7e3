/*
 * Sends the requested JAR file as a Java archive, with a version header equal to the jar version
 * that WebStartHandler writes into the JNLP file.
 */
using System.Web;

namespace Evdevo.BrisaRa
{
    public class JarHandler : SingletonHandler
    {
        public override void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/java-archive";
            context.Response.AppendHeader("x-java-jnlp-version-id", "4.4.7175.5302");
            context.Response.WriteFile(context.Request.PhysicalPath);
        }
    }
}
