/*
 * Checks that collecting referenced ids skips a null reference collection and returns only the id
 * held in the string property.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Model;

namespace Octopus.Tests.Core.Model;

public class ReferencedDocumentsConventionTests
{
    public class Arguments
    {
        public string EnvironmentId { get; set; } = "Environments-1";
        public ReferenceCollection<ProjectId>? ProjectIds { get; set; }
    }

    [Fact]
    public void A_null_reference_collection_of_ids_adds_no_ids()
    {
        var ids = ReferencedDocumentsConvention.GetAllReferencedIds(new Arguments());

        Assert.Equal("Environments-1", Assert.Single(ids).Id);
    }
}
