/*
 * Extends MembershipProvider with a settings description: subclasses list their setting names and
 * types, return a setting's value by name, and write a setting into a configuration collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web.Security;

namespace Evdevo.BrisaRa
{
    public abstract class MembershipProviderBase : MembershipProvider
    {
        public abstract IEnumerable<Tuple<string, Type>> GetSettingsInfos();

        public abstract object GetSettingsValue(string parameterName);

        public abstract void SaveSettingToConfiguration(NameValueCollection config, string name, string value);
    }
}
