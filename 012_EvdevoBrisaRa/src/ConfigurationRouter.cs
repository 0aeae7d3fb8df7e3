using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace Evdevo.BrisaRa
{
    public class ConfigurationRouter : Router
    {
        RoutingConfiguration configuration;

        public ConfigurationRouter()
        {
            configuration = ConfigurationManager.GetSection("brisara.routing")
                .To<RoutingConfiguration>()
                .Else(() => new RoutingConfiguration());
        }

        /// <summary>
        /// Listen URIs may be prefixes; each can expand to several end points.
        /// </summary>
        public override void Startup()
        {
            Startup(configuration.ListenUris
                .SafeEnumerate()
                .Select2(lu => lu.ParsePossibleUriPrefix())
                .SelectMany(lu => lu.GetListenEndPoints()));
        }

        protected override void GetActionAsync(IPEndPoint localEndPoint, Uri originalUri, Proc<RoutingActionType, Uri> proc)
        {
            // The first matching rule in configuration order wins, so more specific rules must
            // come first.
            RoutingRule routingRule = configuration.Rules.SafeEnumerate()
                .Where(r => IsMatch(originalUri, r))
                .FirstOrDefault();

            if (routingRule == null)
            {
                TypeTrace<Router>.TraceWarning("Unable to find a rule matching URI: {0}", originalUri);
                proc(RoutingActionType.None, null);
                return;
            }

            TypeTrace<Router>.TraceMessage("Using rule to process URI: {0}", originalUri);

            ResolveActionAsync(originalUri, routingRule.ActionType, routingRule.ActionData, proc);
        }

        void ResolveActionAsync(Uri originalUri, RoutingActionType actionType, string actionData, Proc<RoutingActionType, Uri> proc)
        {
            Uri uri = actionData.SafeNav(ad =>
                ad.Replace("\\$([A-Z]+)",
                    (m, i) => m.Groups[1].Value
                        .SafeNav<string, string>(t =>
                            t == "SCHEME" ? originalUri.Scheme
                            : t == "HOST" ? originalUri.Host
                            : t == "PORT" ? originalUri.Port.ToString()
                            : t == "PATH" ? originalUri.AbsolutePath
                            : t == "QUERY" ? originalUri.Query
                            : String.Empty)))
                .SafeNav(ad => ad.TryParseUri());

            switch (actionType)
            {
                case RoutingActionType.HttpCallback:
                    // No action data or no valid URI leaves nothing to call back.
                    if (uri == null)
                    {
                        proc(RoutingActionType.None, null);
                        break;
                    }
                    WebClient callbackWebClient = new WebClient();
                    callbackWebClient.DownloadStringCompleted += (sender, e) =>
                    {
                        callbackWebClient.Dispose();
                        if (e.Error != null)
                        {
                            TypeTrace<Router>.TraceException(e.Error);
                            proc(RoutingActionType.None, null);
                            return;
                        }

                        // The callback answers with whitespace-separated tokens: an action type,
                        // then optional action data. The result is resolved again, so a callback
                        // may chain to another callback.
                        string[] resultTokens = e.Result.Split();
                        RoutingActionType nextActionType = resultTokens
                            .Select(p => p.TryParseEnum<RoutingActionType>())
                            .FirstOrDefault();

                        string nextActionData = resultTokens.Skip(1).FirstOrDefault();

                        ResolveActionAsync(originalUri, nextActionType, nextActionData, proc);
                    };
                    callbackWebClient.DownloadStringAsync(uri);
                    break;
                default:
                    proc(actionType, uri);
                    break;
            }
        }

        bool IsMatch(Uri uri, RoutingRule routingRule)
        {
            try
            {
                // An empty expression matches anything. The patterns are unanchored, so "abc"
                // matches any host containing it.
                return (String.IsNullOrEmpty(routingRule.SchemeExpression) || Regex.IsMatch(uri.Scheme, routingRule.SchemeExpression))
                    && (String.IsNullOrEmpty(routingRule.HostExpression) || Regex.IsMatch(uri.Host, routingRule.HostExpression))
                    && (String.IsNullOrEmpty(routingRule.PortExpression) || Regex.IsMatch(uri.Port.ToString(), routingRule.PortExpression))
                    && (String.IsNullOrEmpty(routingRule.PathExpression) || Regex.IsMatch(uri.AbsolutePath, routingRule.PathExpression))
                    && (String.IsNullOrEmpty(routingRule.QueryExpression) || Regex.IsMatch(uri.Query, routingRule.QueryExpression));
            }
            catch (Exception e)
            {
                TypeTrace<Router>.TraceException(e);
                // An invalid pattern counts as no match, so evaluation moves on to the next rule.
                return false;
            }
        }
    }
}
