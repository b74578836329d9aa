/*
 * Certificate check for ServicePointManager that accepts a server certificate only when the
 * problem code it receives is zero.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Business.Logic
{
    public class TrustAllCertificatePolicy : ICertificatePolicy
    {
        public bool CheckValidationResult(ServicePoint sp, X509Certificate cert, WebRequest req,int problem)
        {
            return problem == 0;
        }
    }
}
