/*
 * Portal-only resource saying whether an external login was started and through which provider.
 */
using Octopus.Core.Util.OctopusClientResourceValidation;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Authentication.MessageContracts
{
    [OctopusClientShouldNotImplementThis("This is very specific to the portal, for when it interacts with OAuth providers")]
    [MessageContract]
    public class LoginInitiatedResource : Resource
    {
        public LoginInitiatedResource()
        {
        }

        /// <summary>
        /// Passing a provider name marks the login as initiated. The empty constructor leaves the
        /// flag false.
        /// </summary>
        public LoginInitiatedResource(string providerName)
        {
            ProviderName = providerName;
            WasLoginInitiated = true;
        }

        public bool WasLoginInitiated { get; set; }

        public string ProviderName { get; set; }
    }
}
