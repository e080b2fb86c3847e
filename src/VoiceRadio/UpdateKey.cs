using System;
using System.Security.Cryptography;

namespace VoiceRadio
{
    internal static class UpdateKey
    {
        // The public half of the key that signed the update file. It's meant to be
        // read out loud -- nothing here is a secret, the signature is what stops a
        // server from putting anything else in the file.
        private const string Modulus =
            "7fpEywztJyPQ9oBluAQOXzMtysXiMjxU6YUHb53A/rGZ6Yth5XrR8w2ReVHYwsabqULhLBpC" +
            "+i0sf7wQbRQo4Zq7SVVTz/5ZWskWHUsC8ChWT0oeJspIzklJjhMNswngF0nm1AkSrI0BajvA" +
            "5+Lks6pB0gIpujywqzsnGZycU+EFC2J+H4i9vfsEOhnzMR9VjDx420rkHakvzNfIxLPEokbU" +
            "m4wRn2EZWzcRUsMeCffzcEuu0l2HzC89DPRXgzRc9eHJj/CBSq8VQKQIZWHTpdoDaotCVIKa" +
            "p+5dBbNF4pv8rIIW+9bPbaVPN9Z1FTYv7NBsLHVI/XBLIi3fbXY1Pct7H0H+xmfb9P5JOIAB" +
            "M7qrhK8dQABII6roiXvjPq3wWy/DqFrrFPrZbN06stacRcrnScFW3Hi2rANJSNql/Yi2BcCz" +
            "Ct0q2+apIv/5ftlrAYcOi+pAXkzUfqlfCj52dPVYrP6wDsRUDz8juP+1tL4hGtOEfJ4JBTdf" +
            "ez8Mk0lb";
        private const string Exponent = "AQAB";

        /// <summary>
        /// A new RSAParameters is built on every read, so no caller can alter a shared copy.
        /// </summary>
        public static RSAParameters Public
        {
            get
            {
                return new RSAParameters
                {
                    Modulus = Convert.FromBase64String(Modulus),
                    Exponent = Convert.FromBase64String(Exponent)
                };
            }
        }
    }
}
