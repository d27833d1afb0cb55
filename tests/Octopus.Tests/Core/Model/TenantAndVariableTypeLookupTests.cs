/*
 * Covers two lookups: whether a channel applies to a tenant given its tenant tags, and how the
 * variable type registry maps the worker pool variable type to a document type and back.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Variables;

namespace Octopus.Tests.Core.Model;

public class TenantAndVariableTypeLookupTests
{
    [Fact]
    public void A_channel_with_no_tenant_tags_applies_to_every_tenant_and_a_tagged_one_only_to_matching_tenants()
    {
        var tenant = new TenantTags(new TenantId("Tenants-1"), new[] { "TagSets-1/Tags-1" });
        // The tester holds one tenant tagged TagSets-1/Tags-1; the untagged channel applies to it,
        // while the channel that requires Tags-2 does not.
        var tester = new TenantTagsTester(new[] { (tenant, new TagTester(new AllTags([]), tenant.Tags)) });
        var untagged = new Channel(new SpaceId("Spaces-1"), new ChannelId("Channels-1"), "default", "Default", isDefault: true);
        var tagged = new Channel(new SpaceId("Spaces-1"), new ChannelId("Channels-2"), "beta", "Beta");
        tagged.TenantTags.Add(new TagCanonicalIdOrName("TagSets-1/Tags-2"));

        Assert.True(untagged.AppliesToTenant(tester));
        Assert.False(tagged.AppliesToTenant(tester));
    }

    [Fact]
    public void A_worker_pool_variable_refers_to_worker_pool_documents()
    {
        // With an empty provider list, the worker pool mapping must still resolve in both
        // directions.
        var registry = new VariableTypeRegistry(Array.Empty<IVariableTypeProvider>());

        Assert.Equal(DocumentType.WorkerPool, registry.GetDocumentType(VariableType.WorkerPool));
        Assert.Contains(VariableType.WorkerPool, registry.GetVariableTypesForDocument(DocumentType.WorkerPool));
    }
}
