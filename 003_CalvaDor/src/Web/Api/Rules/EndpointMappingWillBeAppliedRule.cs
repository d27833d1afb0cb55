/*
 * After a machine resource is mapped and before it is stored, validates the resource's Endpoint
 * and maps it onto the machine model's Endpoint. A resource in the older format without an
 * Endpoint gets a listening tentacle endpoint built from its root Thumbprint and Uri.
 * GetEndpointType on the endpoint resource names the model type to use. If a validator exists for
 * the resource type and rejects it, the request is vetoed with a bad request. Otherwise the
 * model's endpoint is either replaced with a new instance of that type or updated in place.
 */
using System;
using Nancy.Validation;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Endpoints;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Mapping;

namespace CalvaDor.Web.Api.Rules
{
    public class EndpointMappingWillBeAppliedRule : PersistenceRule<Machine, MachineResource>
    {
        public override string Description =>
            "Several communication-related properties including CommunicationStyle, Uri and Thumbprint have moved from the root Machine resource to the Endpoint property. The obsolete resource format is still supported for 2.x compatibility but will be removed in 3.x - new code should use Endpoint.";

        public IResourceMapper ResourceMapper { get; set; }
        public IModelValidatorLocator ValidatorLocator { get; set; }

        protected override void AfterMapBeforeStore(Machine machine, MachineResource resource, ISpecialRuleContext context)
        {
            // In older versions of the API the endpoint details are still on the root machine model. Create a new ListeningTentacleEndpointResource with those details
            if (resource.Endpoint == null)
                resource.Endpoint = new ListeningTentacleEndpointResource {Thumbprint = resource.Thumbprint, Uri = resource.Uri};

            // When GetEndpointType does not return a Type, for example when it returns null,
            // control goes to the exception below.
            if (resource.Endpoint.GetEndpointType() is Type endpointType)
            {
                ValidateAndMap(endpointType, machine, resource.Endpoint, context);
            }
            else
            {
                throw new Exception($"The endpoint {resource.Endpoint.GetType()} most likely does not have the [Endpoint] attribute");
            }
        }

        private void ValidateAndMap(Type endpointType, Machine machine, object resource, ISpecialRuleContext context)
        {
            // When no validator is registered for the resource type, validation is skipped and
            // mapping goes ahead.
            var validator = ValidatorLocator.GetValidatorForType(resource.GetType());

            if (validator != null)
            {
                var validationResult = validator.Validate(resource, context.NancyContext);
                if (!validationResult.IsValid)
                {
                    // Returning after the veto leaves machine.Endpoint untouched.
                    context.VetoResponse = ErrorResponse.BadRequest(validationResult);
                    return;
                }
            }

            var existingEndpoint = machine.Endpoint;

            // if the Endpoint isn't the right type, remap from resource to model type
            if (existingEndpoint?.GetType() != endpointType)
            {
                machine.Endpoint = (Endpoint) ResourceMapper.ApplyToNew(resource, endpointType);
                return;
            }
            
            // else just map across
            ResourceMapper.ApplyToExisting<Endpoint>(resource, existingEndpoint);
        }
    }
}
