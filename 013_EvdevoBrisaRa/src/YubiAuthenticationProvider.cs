/*
 * Validates a hardware-token code against a remote verification service. The user key holds one or
 * more registered keys separated by '|'. Each key whose first 12 characters equal the code's first
 * 12 triggers a verification request, and the first request that succeeds accepts the code.
 * Nothing is prepared beforehand, because PrepareOneTimePassword keeps its base no-op.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.UI.WebControls;

namespace Evdevo.BrisaRa
{
    public class YubiAuthenticationProvider : OneTimePasswordAuthenticationProvider
    {
        const int PrefixIDLength = 12;

        const int NonceLength = 16;

        const string ValidateUrl = "https://api.yubico.com/wsapi/2.0/verify";

        const string ClientID = "YUBICO_CLIENT_ID";

        public override bool ValidateOneTimePassword(string userName, string userKey, string oneTimePassword)
        {
            var userKeys = userKey.Split('|');

            foreach (var possibleUserKey in userKeys)
            {
                // A stored key or a submitted code shorter than 12 characters matches nothing.
                if (possibleUserKey.Length >= PrefixIDLength && oneTimePassword.Length >= PrefixIDLength && possibleUserKey.Substring(0, PrefixIDLength) == oneTimePassword.Substring(0, PrefixIDLength))
                {
                    var nonceBytes = new byte[NonceLength];
                    // A fresh random nonce for each request lets the reply be tied to that request
                    // through the echoed-nonce check below.
                    new RNGCryptoServiceProvider().GetBytes(nonceBytes);

                    var requestParameters = new NameValueCollection();

                    requestParameters["id"] = ClientID;
                    requestParameters["otp"] = oneTimePassword;
                    var nonce = nonceBytes.ToHexString();

                    requestParameters["nonce"] = nonce;
                    requestParameters["timestamp"] = "1";

                    // The request carries the client id, the code, the hex nonce and timestamp=1
                    // as URL parameters; network or HTTP errors from OpenRead are not caught here
                    // and reach the caller.
                    var requestUrl = ValidateUrl.EncodeUrl(requestParameters);

                    using (var stream = new WebClient().OpenRead(requestUrl))
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            string status = null, echoedOtp = null, echoedNonce = null;

                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                var equalsIndex = line.IndexOf('=');

                                if (equalsIndex == -1)
                                    continue;

                                var name = line.Substring(0, equalsIndex);
                                // The value is everything after the first '=', so values that
                                // contain '=' stay whole, and a repeated name keeps its last
                                // value.
                                var value = line.Substring(equalsIndex + 1);

                                if (name == "status")
                                    status = value;
                                else if (name == "otp")
                                    echoedOtp = value;
                                else if (name == "nonce")
                                    echoedNonce = value;
                            }

                            // The code is accepted only when the service reports OK and echoes
                            // both this code and this nonce; otherwise the next matching key, if
                            // any, is tried.
                            if (status == "OK" && echoedOtp == oneTimePassword && echoedNonce == nonce)
                                return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
