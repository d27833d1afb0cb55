/*
 * Checks that deep cloning a bulk deployment row after CreationComplete keeps the row marked as
 * successfully created.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Core.Model.Projects.BulkDeployment;

namespace Octopus.Tests.Core.Projects;

public class BulkRequestedDeploymentTests
{
    [Fact]
    public void A_clone_of_a_created_row_is_still_created()
    {
        var row = new BulkRequestedDeployment(new DeploymentEnvironmentId("Environments-1"), null, [], [], null, null);
        row.CreationComplete();

        Assert.True(row.DeepClone().HasCreationSucceeded);
    }
}
