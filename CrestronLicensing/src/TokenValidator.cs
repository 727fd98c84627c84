using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace CrestronLicensing
{
    /// <summary>
    /// Verifies RSA-SHA256 signed license tokens. The token format is:
    /// base64url(payload) + "." + base64url(rsa_sha256_signature)
    ///
    /// The driver embeds the RSA public key (XML format) — never the private key.
    /// Uses the built-in RSACryptoServiceProvider.
    /// </summary>
    internal class TokenValidator
    {
        private readonly string _rsaPublicKeyXml;

        public TokenValidator(string rsaPublicKeyXml)
        {
            _rsaPublicKeyXml = rsaPublicKeyXml;
        }

        /// <summary>
        /// Validate a signed token against the embedded public key.
        /// Returns the payload if valid, or null if invalid.
        /// </summary>
        public TokenPayload Validate(string token, string expectedMac, string expectedDriverId)
        {
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(_rsaPublicKeyXml))
                return null;

            try
            {
                // Split token into payload and signature
                string[] parts = token.Split('.');
                // Exactly one dot is required; a token with three parts is rejected.
                if (parts.Length != 2) return null;

                string payloadB64 = parts[0];
                string sigB64 = parts[1];

                // Verify RSA-SHA256 signature
                byte[] payloadInput = Encoding.UTF8.GetBytes(payloadB64);
                // The signature covers the base64url payload text exactly as received, not the
                // decoded JSON. Re-encoding the payload would break verification.
                byte[] signatureInput = Base64UrlDecode(sigB64);

                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(_rsaPublicKeyXml);
                    using (var sha256 = SHA256.Create())
                    {
                        byte[] sigHash = sha256.ComputeHash(payloadInput);
                        // Verifies a precomputed SHA-256 hash with PKCS#1 v1.5 padding. A
                        // malformed key or signature throws and ends as null in the catch.
                        if (!rsa.VerifyHash(sigHash, CryptoConfig.MapNameToOID("SHA256"), signatureInput))
                            return null;
                    }
                }

                // Decode payload
                string payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(payloadB64));
                var payload = JsonConvert.DeserializeObject<TokenPayload>(payloadJson);

                if (payload == null) return null;

                // Verify MAC matches this processor
                string normalizedExpectedMac = NormalizeMac(expectedMac);
                // A payload without a mac normalizes to empty and so never matches a real MAC.
                string normalizedTokenMac = NormalizeMac(payload.Mac);
                if (!string.Equals(normalizedExpectedMac, normalizedTokenMac, StringComparison.OrdinalIgnoreCase))
                    return null;

                // Verify driver ID matches
                if (!string.Equals(payload.DriverId, expectedDriverId, StringComparison.OrdinalIgnoreCase))
                    return null;

                // No expiration check - tokens are long-lived until revoked
                return payload;
            }
            catch
            {
                // Any exception, including malformed base64 or JSON, means the token is invalid.
                return null;
            }
        }

        private static string NormalizeMac(string mac)
        {
            if (string.IsNullOrEmpty(mac)) return "";
            return mac.Replace(":", "").Replace("-", "").Replace(".", "").Replace(" ", "").ToLowerInvariant();
        }

        internal static string Base64UrlEncode(byte[] data)
        {
            return Convert.ToBase64String(data)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        internal static byte[] Base64UrlDecode(string encoded)
        {
            string b64 = encoded.Replace('-', '+').Replace('_', '/');
            // Restores padding stripped by Base64UrlEncode: length mod 4 of 2 gets "==" and of 3
            // gets "=", e.g. 22 characters become 24. Mod 1 is not valid base64 and throws.
            switch (b64.Length % 4)
            {
                case 2: b64 += "=="; break;
                case 3: b64 += "="; break;
            }
            return Convert.FromBase64String(b64);
        }
    }

    /// <summary>
    /// The payload embedded inside a cloud-issued signed token.
    /// </summary>
    public class TokenPayload
    {
        /// <summary>
        /// Short JSON names are part of the signed payload format and must match what the issuer
        /// writes.
        /// </summary>
        [JsonProperty("mac")]
        public string Mac { get; set; }

        [JsonProperty("did")]
        public string DriverId { get; set; }

        [JsonProperty("iat")]
        public long IssuedAt { get; set; }

        [JsonProperty("typ")]
        public string LicenseType { get; set; }
    }
}
