/*
 * Checks time-based codes. A code is accepted if it equals the code computed from the user's key
 * for the current time step, or for any step up to allowDeviationBySteps on either side. Each code
 * is an HMAC-SHA1 of the step counter, truncated to digitCount digits.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.UI.WebControls;

namespace Evdevo.BrisaRa
{
    public abstract class Rfc6238AuthenticationProvider : OneTimePasswordAuthenticationProvider
    {
        int digitCount, timeStepSeconds, allowDeviationBySteps;

        protected Rfc6238AuthenticationProvider(int digitCount, int timeStepSeconds, int allowDeviationBySteps)
        {
            this.digitCount = digitCount;
            this.timeStepSeconds = timeStepSeconds;
            this.allowDeviationBySteps = allowDeviationBySteps;
        }

        protected abstract byte[] GetUserKeyBytes(string userKey);

        public override bool ValidateOneTimePassword(string userName, string userKey, string oneTimePassword)
        {
            var now = DateTime.UtcNow;

            // With 30-second steps and a deviation of 2, five times are tried, from 60 seconds
            // before now to 60 seconds after.
            for (var deviationStep = -allowDeviationBySteps; deviationStep <= allowDeviationBySteps; deviationStep++)
            {
                var time = now + TimeSpan.FromSeconds(deviationStep * timeStepSeconds);

                if (oneTimePassword == GetOneTimePassword(userKey, time))
                    return true;
            }

            return false;
        }

        string GetOneTimePassword(string userKey, DateTime time)
        {
            var secretBytes = GetUserKeyBytes(userKey);

            // Whole seconds since the Unix epoch divided by the step length; 95 seconds with
            // 30-second steps is step 3.
            var step = (long)(time - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds / timeStepSeconds;

            // The counter must go in as 8 big-endian bytes, and Reverse turns BitConverter's
            // little-endian output around on little-endian machines.
            var stepBytes = BitConverter.GetBytes(step).Reverse().ToArray();

            byte[] hash;
            using (var hmac = new HMACSHA1(secretBytes, true))
                hash = hmac.ComputeHash(stepBytes);

            // The low four bits of the last of the 20 hash bytes pick an offset from 0 to 15, so
            // the four bytes read always lie inside the hash; clearing the top bit leaves a
            // non-negative 31-bit number.
            var index = hash[19] & 0x0f;

            var num = ((hash[index + 0] & 0x7f) << 24) |
                       ((hash[index + 1] & 0xff) << 16) |
                       ((hash[index + 2] & 0xff) << 8) |
                       (hash[index + 3] & 0xff);

            return GetFixedDigitString((uint)num, this.digitCount);
        }
    }
}
