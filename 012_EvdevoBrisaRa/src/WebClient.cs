/*
 * Adds a Timeout property, in milliseconds, that is copied onto each WebRequest the base client
 * creates.
 */
using System;
using System.Net;

namespace Evdevo.BrisaRa
{
    public class WebClient : System.Net.WebClient
    {
        public int Timeout
        {
            get; set;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);

            // Zero leaves the request's own default timeout.
            if (this.Timeout != 0)
            {
                request.Timeout = this.Timeout;
            }

            return request;
        }
    }
}
