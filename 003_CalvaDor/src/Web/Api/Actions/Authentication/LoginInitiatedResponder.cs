/*
 * Reports whether an external login was started, given the encoded query string sent in the
 * request body. A missing body yields a bad request. Otherwise the handlers are asked in turn,
 * lazily, and the first that recognises the string supplies the provider name; later handlers are
 * not called. With no match, the default resource is returned with WasLoginInitiated false.
 */
using System.Linq;
using Octopus.CoreUtilities;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Authentication
{
    public class LoginInitiatedResponder : CustomActionResponder<LoginInitiatedResponder>
    {
        private readonly System.Collections.Generic.IEnumerable<ICanHandleLoginParameters> loginParameterHandlers;

        private static readonly OctopusJsonRegistration<LoginInitiatedResource> ResultRegistration =
            RegisterReturnedResponse<LoginInitiatedResource>(Nancy.HttpStatusCode.OK);

        private static readonly BadRequestRegistration NoData = RegisterBadRequest("No request body was supplied.");


        public LoginInitiatedResponder(System.Collections.Generic.IEnumerable<ICanHandleLoginParameters> loginParameterHandlers)
        {
            this.loginParameterHandlers = loginParameterHandlers;
        }

        protected override Octopus.Core.Resources.Permission ActionLevelPermission { get; } = Octopus.Core.Resources.Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var loginInitiatedResource = new LoginInitiatedResource();

            var encodedQueryStringFromPortal = Bind<LoginInitiatedRequest>();
            if (encodedQueryStringFromPortal.None())
                return NoData.Response();

            // Test each of the login parameters
            var result = loginParameterHandlers
                .Select(x => x.WasExternalLoginInitiated(encodedQueryStringFromPortal.Value.EncodedQueryString))
                .FirstOrDefault(x => x.Some());

            // FirstOrDefault gives null, not an empty Maybe, when no handler matched.
            if (result != null)
            {
                loginInitiatedResource = new LoginInitiatedResource(result.Value.ProviderName);
            }

            return ResultRegistration.ReturnOctopusJson(this, loginInitiatedResource);
        }
    }

    public class LoginInitiatedRequest
    {
        public string EncodedQueryString { get; set; }
    }

    public class LoginInitiatedResource : Octopus.Data.Resources.Resource
    {
        /// <summary>
        /// Leaves WasLoginInitiated false and ProviderName null.
        /// </summary>
        public LoginInitiatedResource()
        {
        }

        /// <summary>
        /// Setting a provider name always marks the login as initiated.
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
