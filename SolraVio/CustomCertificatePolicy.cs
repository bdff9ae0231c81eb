/*
 * Accepts a server certificate only when the reported problem code is zero, and rejects any
 * certificate for which a check reported an error.
 */
using System.Net;

namespace SolraVio
{
    public class CustomCertificatePolicy : System.Net.ICertificatePolicy
    {
        public bool CheckValidationResult(
            ServicePoint sp, System.Security.Cryptography.X509Certificates.X509Certificate cert, WebRequest req, int problem)    
        {            
            return problem == 0;            
        }
    }
}
