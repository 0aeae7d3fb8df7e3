/*
 * Base for handlers whose single instance ASP.NET may reuse across requests.
 */
using System.Web;

namespace Evdevo.BrisaRa
{
	public abstract class SingletonHandler : IHttpHandler
	{
		public bool IsReusable
		{
			get
			{
				return true;
			}
		}
		public abstract void ProcessRequest(HttpContext context);
	}
}
