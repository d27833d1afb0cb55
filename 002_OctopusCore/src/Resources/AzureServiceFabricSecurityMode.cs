/*
 * Lists three security modes: unsecured, client certificate, and Azure AD.
 */
namespace Octopus.Core.Resources
{
    public enum AzureServiceFabricSecurityMode
    {
        Unsecure,
        SecureClientCertificate,
        SecureAzureAD
    }
}
