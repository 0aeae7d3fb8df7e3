/*
 * Time-based codes with 6 digits, 30-second steps and a tolerance of 2 steps either way; the
 * stored key text is decoded with ParseBase32String.
 */
using System.Security.Cryptography;
using System.Web.UI.WebControls;

namespace Evdevo.BrisaRa
{
    public class GoogleAuthenticationProvider : Rfc6238AuthenticationProvider
    {
        public GoogleAuthenticationProvider()
            : base(6, 30, 2)
        {
        }

        protected override byte[] GetUserKeyBytes(string userKey)
        {
            return userKey.ParseBase32String();
        }
    }
}
