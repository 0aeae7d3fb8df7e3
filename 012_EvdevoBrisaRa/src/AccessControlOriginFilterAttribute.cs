using System;

namespace Evdevo.BrisaRa
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AccessControlOriginFilterAttribute : Attribute
    {
        /// <summary>
        /// Stores the filter string as given; it is not validated here.
        /// </summary>
        public AccessControlOriginFilterAttribute(string filter)
        {
            Filter = filter;
        }

        public string Filter { get; set; }
    }
}
