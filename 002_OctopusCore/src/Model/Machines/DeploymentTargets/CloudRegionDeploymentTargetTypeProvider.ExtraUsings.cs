/*
 * Deployment target type provider for cloud region endpoints. It reports the target type and API
 * resource type and supports no account types. Its feature usage is a count of cloud region
 * endpoints. The constructor creates one mapper and one validator, and that same mapper is handed
 * out for every lifetime scope.
 */
using System.Collections.Generic;
using System.Linq;
using Autofac;
using FluentValidation;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Root;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tasks;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.Extensions.Mappings.Tasks;
using CalvaDor.Extensibility.Resources.Machines;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines.DeploymentTargets;

internal partial class CloudRegionDeploymentTargetTypeProvider : IDeploymentTargetTypeProvider
{
    public DeploymentTargetType DeploymentTargetType => CloudRegionEndpoint.CloudRegionDeploymentTargetType;
    public System.Type ApiType => typeof(CloudRegionEndpointResource);
    public IEnumerable<AccountType> SupportedAccountTypes
    {
        // yield break produces an empty sequence, so cloud region targets accept no account type.
        get { yield break; } 
    }

    public IEnumerable<(string, object)> GetFeatureUsage(IEndpointMetricContext context)
    {
        // A single usage pair; for example, three cloud region endpoints in the context yield
        // ("cloudregions", 3).
        yield return ("cloudregions", context.GetEndpoints<CloudRegionEndpoint>().Count());
    }
    
    public CloudRegionDeploymentTargetTypeProvider()
    {
        mapper = new CloudRegionEndpointMapper();
        Validator = new CloudRegionEndpointValidator();
    }
    
    /// <summary>
    /// The lifetime scope is ignored; each call returns the instance built in the constructor.
    /// </summary>
    public IMapEndpoint GetMapper(ILifetimeScope lifetimeScope) => mapper;

    /// <summary>
    /// No rules are added, so FluentValidation reports every CloudRegionEndpoint as valid.
    /// </summary>
    class CloudRegionEndpointValidator : AbstractValidator<CloudRegionEndpoint>
    {
        public CloudRegionEndpointValidator()
        {
        }
    }
}
