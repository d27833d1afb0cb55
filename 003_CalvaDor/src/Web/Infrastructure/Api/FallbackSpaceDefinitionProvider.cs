/*
 * Chooses the fallback space partitions for a request. URLs without "/tasks" get system-only. A
 * task request whose bound TaskResource names a built-in space task users can queue gets the
 * default space. Any other bound task gets all partitions, with system-only as the SelectValueOr
 * fallback.
 */
using System.Linq;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Web.Api.Actions;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class FallbackSpaceDefinitionProvider : IFallbackSpaceDefinitionProvider
    {
        readonly IModelBinder modelBinder;
        readonly IRequestUrlProvider requestUrlProvider;

        public FallbackSpaceDefinitionProvider(IModelBinder modelBinder,
            IRequestUrlProvider requestUrlProvider)
        {
            this.modelBinder = modelBinder;
            this.requestUrlProvider = requestUrlProvider;
        }

        /// <summary>
        /// This is a case-insensitive substring test, so "/tasks" anywhere in the URL selects the
        /// binding path.
        /// </summary>
        public SpacePartitionsDefinition FallbackSpaceDefinition =>
            !requestUrlProvider.Url.ToString().ToLower().Contains("/tasks")
                ? SpacePartitionsDefinition.SystemOnly()
                : modelBinder.Bind<TaskResource>().SelectValueOr(t => BuiltInTasks.SpaceTasksThatCanBeQueuedByUsers().Contains(t.Name)
                    ? SpacePartitionsDefinition.DefaultSpace()
                    : SpacePartitionsDefinition.AllPartitions(), SpacePartitionsDefinition.SystemOnly());
    }
}
