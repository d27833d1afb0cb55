/*
 * Base class for custom actions that need an "id" route parameter. A null, empty or whitespace id
 * returns that parameter's bad-request response. Otherwise the id is passed to the
 * ExecuteRegistered(string) overload that subclasses implement.
 */
using Nancy;
using Nancy.Responses;
using Nevermore;
using Nevermore.Mapping;
using Octopus.Core.Resources;
using Octopus.Data;
using Octopus.Shared.Util;
using Octopus.Time;

namespace CalvaDor.Web.Infrastructure.Api
{
    public abstract class CustomActionWithIdResponder<TImplementation> : CustomActionResponder<TImplementation>
        where TImplementation : CustomActionResponder<TImplementation>
    {
        private static readonly ParameterProperty<string> idParameter = RegisterParameter<string>("id", "ID of the resource", true);

        protected override IResponseProvider ExecuteRegistered()
        {
            var id = idParameter.GetValue(this);
            if (string.IsNullOrWhiteSpace(id))
                return idParameter.BadRequestRegistration().Response();
        
            return ExecuteRegistered(id);
        }

        protected abstract IResponseProvider ExecuteRegistered(string id);
    }
}
