using Nancy;
using Octopus.Core.Model.Users;

namespace CalvaDor.Web.Infrastructure.Api
{
    public interface ISpecialRuleContext
    {
        /// <summary>
        ///   Request associated with the exchange
        /// </summary>
        Request Request { get; }

        /// <summary>
        ///   Parameters passed into the operation from the raw URL.
        /// </summary>
        object Parameters { get; }

        /// <summary>
        /// The caller the request runs as.
        /// </summary>
        IOctopusPrincipalInternal Principal { get; }

        /// <summary>
        ///   Set this if Nancy should return a response immediately.
        /// </summary>
        Response VetoResponse { get; set; }

        /// <summary>
        /// The whole Nancy context, for rules that need more than the request.
        /// </summary>
        NancyContext NancyContext { get; }
    }
}
