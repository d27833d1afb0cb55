/*
 * Restricts gRPC client documents, kept at system level under GrpcClientId, through the builder's
 * SystemRunnerOnly shortcut. It sets no per-operation conventions and adds no custom restriction.
 */
using Octopus.Core.Model.Grpc;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class GrpcClientRestrictionDefinition : SystemDocumentRestrictionDefinition<GrpcClient, GrpcClientId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<GrpcClient, GrpcClientId> restrictionBuilder)
        {
            return restrictionBuilder.SystemRunnerOnly();
        }
    }
}
