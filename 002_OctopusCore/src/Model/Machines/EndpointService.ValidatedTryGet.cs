// Missing half of the partial class EndpointService: the TryGet overload taking a validator, which its other half calls.
using System.Diagnostics.CodeAnalysis;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines
{
    public partial class EndpointService
    {
        /// <summary>
        /// Succeeds only when the endpoint has capability T and the value read from it passes the
        /// validator; otherwise the result is the default.
        /// </summary>
        static bool TryGet<T, TResult>(Endpoint endpoint,
                                       Func<T, TResult> retriever,
                                       Func<TResult, bool> validator,
                                       [MaybeNullWhen(false)] out TResult result)
        {
            if (endpoint is T capability)
            {
                var value = retriever(capability);
                if (validator(value))
                {
                    result = value;
                    return true;
                }
            }

            result = default;
            return false;
        }
    }
}
