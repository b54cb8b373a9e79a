/*
 * Accepts a server certificate only when the problem code passed in is zero, meaning no validation
 * problem was reported.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;


namespace WebDKS
{
    public class TrustAllCertificatePolicy : ICertificatePolicy
    {
        #region ICertificatePolicy Members

        public bool CheckValidationResult(ServicePoint sp, X509Certificate cert,
                                          WebRequest req, int problem)
        {
            return problem == 0;
        }

        #endregion
    }
}
