using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace IxveRo.Services.Payment.Hugin
{
    /// <summary>
    /// The fiscal device serves HTTPS with its own self-signed certificate on the LAN, so a chain
    /// error is accepted only for the configured device address, or for a pinned thumbprint.
    /// </summary>
    public static class HuginPcLinkCertificateValidator
    {
        public static bool Validate(
            string? ipAddress,
            string? pinnedThumbprint,
            HttpRequestMessage request,
            X509Certificate2? certificate,
            X509Chain? chain,
            SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None)
                return true;
            if (certificate == null)
                return false;

            if (!string.IsNullOrWhiteSpace(pinnedThumbprint))
                return string.Equals(certificate.Thumbprint, pinnedThumbprint.Replace(":", "").Trim(), StringComparison.OrdinalIgnoreCase);

            var host = request.RequestUri?.Host;
            return !string.IsNullOrWhiteSpace(ipAddress)
                && string.Equals(host, ipAddress.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
