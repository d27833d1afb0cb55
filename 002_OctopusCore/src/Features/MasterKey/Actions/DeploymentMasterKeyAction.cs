/*
 * Master key action for deployments, keyed by DeploymentId. The base class does the work, and the
 * override selects only deployments that carry a state object.
 */
using System.Linq.Expressions;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class DeploymentMasterKeyAction : AbstractMasterKeyAction<Deployment, DeploymentId>
{
    public DeploymentMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }

    protected override bool ShouldHandle(Deployment deployment)
    {
        // Only whether StateObject is present is checked, not what it contains.
        return deployment.StateObject != null;
    }
}
