/*
 * Answers an HTTP challenge by looking up the response stored for the token in the request and
 * returning it as plain text. Any caller can reach it, because it needs no permission.
 */
using Octopus.Core.Repositories;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using Nancy;
using CalvaDor.Web.Infrastructure;

namespace CalvaDor.Web.Api.Actions
{
    public class LetsEncryptHttpChallengeResponder : CustomActionResponder<LetsEncryptHttpChallengeResponder>
    {
        readonly ILetsEncryptChallengeRepository letsEncryptChallengeRepository;

        static readonly ParameterProperty<string> tokenParameter = RegisterParameter<string>("token", "LetsEncrypt response token", true);
        static readonly StatusCodeRegistration resultRegistration = RegisterResponse(HttpStatusCode.OK);

        protected override Permission ActionLevelPermission => Permission.None;

        public LetsEncryptHttpChallengeResponder(ILetsEncryptChallengeRepository letsEncryptChallengeRepository)
        {
            this.letsEncryptChallengeRepository = letsEncryptChallengeRepository;
        }

        protected override IResponseProvider ExecuteRegistered()
        {
            var token = tokenParameter.GetValue(this);

            // A missing, empty or whitespace-only token returns the registered bad-request
            // response without calling the repository.
            if (string.IsNullOrWhiteSpace(token)) return tokenParameter.BadRequestRegistration().Response();
            
            Response response = letsEncryptChallengeRepository.GetResponseFor(token);

            // The content type is set on whatever response the repository returned, so the
            // challenge reply is always plain text.
            response.ContentType = "text/plain";
            
            return resultRegistration.Response(response);
        }
    }
}
