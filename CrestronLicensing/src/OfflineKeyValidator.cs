using System;
using System.Security.Cryptography;
using System.Text;

namespace CrestronLicensing
{
    /// <summary>
    /// Validates offline license keys entered manually (HMAC-based).
    /// Used when the Crestron processor has no internet access (air-gapped sites).
    /// </summary>
    internal class OfflineKeyValidator
    {
        private readonly string _secret;

        public OfflineKeyValidator(string secret)
        {
            _secret = secret;
        }

        /// <summary>
        /// Check whether the entered key is valid for the given MAC + driver.
        /// </summary>
        public bool Validate(string enteredKey, string mac, string driverId)
        {
            // An empty secret rejects every key instead of computing an HMAC with an empty key.
            if (string.IsNullOrEmpty(enteredKey) || string.IsNullOrEmpty(_secret))
                return false;

            string expected = GenerateKey(mac, driverId);
            // Dashes, spaces, surrounding whitespace and case are ignored, so "ab12-cd34" and
            // "AB12CD34" compare the same.
            return string.Equals(
                enteredKey.Replace("-", "").Replace(" ", "").Trim(),
                expected.Replace("-", ""),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Generate the expected offline key for a given MAC + driver combination.
        /// </summary>
        public string GenerateKey(string mac, string driverId)
        {
            // The message is the normalized MAC, a colon, then the lowercased driver id, e.g.
            // "001a2b3c4d5e:mydriver".
            string message = NormalizeMac(mac) + ":" + driverId.ToLowerInvariant();
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_secret)))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));
                var sb = new StringBuilder(24 + 5); // 24 hex chars + 5 dashes
                // Uses the first 12 of the 32 hash bytes, giving 24 hex digits with a dash every
                // 4: XXXX-XXXX-XXXX-XXXX-XXXX-XXXX.
                for (int i = 0; i < 12; i++)
                {
                    if (i > 0 && i % 2 == 0) sb.Append('-');
                    sb.Append(hash[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        private static string NormalizeMac(string mac)
        {
            return mac.Replace(":", "").Replace("-", "").Replace(".", "").Replace(" ", "").ToLowerInvariant();
        }
    }
}
