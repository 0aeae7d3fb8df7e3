/*
 * Base for one-time password checks. A user's password question holds "provider:key".
 * ParsePasswordQuestion splits it, GetInstance maps the provider part to a provider instance, and
 * that provider's PrepareOneTimePassword and ValidateOneTimePassword then receive the key part.
 */
using System;
using System.Web.UI.WebControls;
using System.Resources;

namespace Evdevo.BrisaRa
{
    public abstract class OneTimePasswordAuthenticationProvider
    {
        static readonly ConcurrentTypeInstanceMap<OneTimePasswordAuthenticationProvider> map = new ConcurrentTypeInstanceMap<OneTimePasswordAuthenticationProvider>();

        public static bool RequiresOneTimePassword(string passwordQuestion)
        {
            // Any non-empty question, even one without a colon, counts as requiring a code.
            return !String.IsNullOrEmpty(passwordQuestion);
        }

        public static bool ParsePasswordQuestion(string passwordQuestion, out string userKey, out string providerKey)
        {
            var colonIndex = passwordQuestion == null
                                 ? -1
                                 : passwordQuestion.IndexOf(':');

            // Splits at the first colon, so "goog:A:B" gives provider "goog" and key "A:B"; a null
            // question, or one without a colon, returns false with both outputs null.
            providerKey = colonIndex == -1 ? null : passwordQuestion.Substring(0, colonIndex);
            userKey = colonIndex == -1 ? null : passwordQuestion.Substring(colonIndex + 1);

            return colonIndex != -1;
        }

        public static OneTimePasswordAuthenticationProvider GetInstance(string providerKey)
        {
            var providerType = GetType(providerKey);

            return map.GetInstance(providerType);
        }

        public static Type GetType(string providerKey)
        {
            // Matching ignores case; a null key throws from ToLowerInvariant, and an unknown key
            // throws NotSupportedException.
            switch (providerKey.ToLowerInvariant())
            {
                case "goog": return typeof(GoogleAuthenticationProvider);
                case "yubi": return typeof(YubiAuthenticationProvider);
                case "email": return typeof(EmailAuthenticationProvider);
            }

            throw new NotSupportedException();
        }

        protected string GetFixedDigitString(uint value, int digitCount)
        {
            // Keeps the last digitCount decimal digits and pads with zeros: with 6 digits, 1234567
            // gives "234567" and 42 gives "000042".
            return (value % (int)Math.Pow(10, digitCount)).ToString(new string('0', digitCount));
        }

        /// <summary>
        /// Does nothing by default; only providers that issue codes themselves override it.
        /// </summary>
        public virtual void PrepareOneTimePassword(string userName, string userKey, ResourceManager resources) {}
        public abstract bool ValidateOneTimePassword(string userName, string userKey, string oneTimePassword);
    }
}
