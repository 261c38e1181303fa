using System;
using System.Security.Cryptography.X509Certificates;

namespace Box.Utilities.Certificates
{
    public static class CertificateUtils
    {
        private const string Publisher = "Example Corp";

        /// <summary>
        /// True only when the file carries an Authenticode signature of the publisher whose chain
        /// builds to a trusted root. Revocation is not checked, since the check has to work offline.
        /// An unsigned or unreadable file gives false.
        /// </summary>
        public static bool CheckSignature(string filePath)
        {
            try
            {
                using (X509Certificate2 certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
                {
                    if (certificate.GetNameInfo(X509NameType.SimpleName, false) != Publisher)
                    {
                        return false;
                    }

                    using (X509Chain chain = new X509Chain())
                    {
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        return chain.Build(certificate);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
