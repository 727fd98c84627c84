namespace SchlageLockDriver
{
    /// <summary>
    /// Key material the driver hands to CrestronLicensing: the public half of the RSA key pair
    /// whose private half signs cloud licence tokens, and the secret behind offline keys.
    /// </summary>
    internal static class LicenseKeys
    {
        internal const string RsaPublicKey =
            "<RSAKeyValue><Modulus>tO17mjOctRtzT1mP4WsKyLfORiCCiSDQKoDnNqHWarih2VWp8KA+keP8JOXd3uxYyyEQP6RwpW6BOkk6MKFOBQ0GrYfhvtdp1AdzxoJP9WANMhoMJswEZnteQic1wLIcvjDEHtvctBYNaT/7rM4zLzfYoA3TDrittup7UjfiClk3tOBQuWAN9lfsLFPf8xRjJDrcAsxMk6fvE//Z/5kxiS9sMfs7IUEQiszlsEe9DQQPVMqlXlH1AAQhBB2XDeGTIYGx/bsRTDy/K162khwHeNxStGZe9HryYlKrINlgeNr6kKAh+Dc5/aJCh2Vi/e9YfazSBrmloSYzPHgSUZdiAQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        internal static string GetOfflineSecret()
        {
            return "00a2caaef011deedbdf69df5f8e2a4b6c56eac40b726db81669a5115668107ed";
        }
    }
}
