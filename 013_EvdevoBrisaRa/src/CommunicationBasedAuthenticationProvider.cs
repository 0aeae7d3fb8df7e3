/*
 * Issues short numeric one-time codes and leaves their delivery to a subclass.
 * PrepareOneTimePassword draws a random code, records it with an expiry under the user name, then
 * calls SendOneTimePassword. ValidateOneTimePassword later accepts that code once, before it
 * expires, and both methods share the dictionary under a lock.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Resources;

namespace Evdevo.BrisaRa
{
    public abstract class CommunicationBasedAuthenticationProvider : OneTimePasswordAuthenticationProvider
    {
        /// <summary>
        /// Maps a user name to its pending code and UTC expiry; names compare case-insensitively,
        /// so each user has at most one pending code.
        /// </summary>
        readonly Dictionary<string, Tuple<string, DateTime>> map;

        TimeSpan validForTime;

        int digitCount;

        protected CommunicationBasedAuthenticationProvider(TimeSpan validForTime, int digitCount)
        {
            this.map = new Dictionary<string, Tuple<string, DateTime>>(StringComparer.InvariantCultureIgnoreCase);
            this.validForTime = validForTime;
            this.digitCount = digitCount;
        }

        public override void PrepareOneTimePassword(string userName, string userKey, ResourceManager resources)
        {
            var numberBytes = new byte[4];
            using (var random = new RNGCryptoServiceProvider())
                random.GetBytes(numberBytes);
            var number = BitConverter.ToUInt32(numberBytes, 0);
            // Four random bytes give a value up to 4294967295, which is cut to digitCount digits;
            // with 6 digits that maximum becomes "967295".
            var oneTimePassword = GetFixedDigitString(number, digitCount);

            lock (map)
                map[userName] = Tuple.Create(oneTimePassword, DateTime.UtcNow + validForTime);

            SendOneTimePassword(userName, userKey, oneTimePassword, resources);
        }

        public override bool ValidateOneTimePassword(string userName, string userKey, string oneTimePassword)
        {
            lock (map)
            {
                var value = map.TryGetValue(userName);

                // Expiry is strict, so a code checked exactly at its expiry fails; a wrong or
                // expired code leaves the entry as it is, while a match removes it so the code
                // works only once.
                if (value != null && DateTime.UtcNow < value.Item2 && oneTimePassword == value.Item1)
                {
                    map.Remove(userName);

                    return true;
                }
            }

            return false;
        }

        protected abstract void SendOneTimePassword(string userName, string userKey, string oneTimePassword, ResourceManager resources);
    }
}
