/*
 * Checks that loading documents related to a tag set returns each matching channel only once. It
 * keeps only links for the table asked for and the tag set given, and leaves out the default
 * channel.
 */
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.RelatedDocuments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.RelatedDocuments;
using Octopus.Core.Persistence;

namespace Octopus.Tests.Core;

public class RelatedDocumentLoaderTests
{
    /// <summary>
    /// Stubs a read-only store whose Query returns the given documents as an in-memory queryable;
    /// the lambda builds a fresh queryable on each call, so repeated queries start from the
    /// beginning.
    /// </summary>
    static IReadOnlyDocumentStore<T, string> Store<T>(params T[] documents) where T : class, Octopus.Data.Model.IId<string>
    {
        var store = Substitute.For<IReadOnlyDocumentStore<T, string>>();
        store.Query().Returns(_ => documents.AsQueryable());
        return store;
    }

    static Channel Channel(string id) => new(new SpaceId("Spaces-1"), new ChannelId(id), id.ToLowerInvariant(), id);

    [Fact]
    public async Task Related_documents_load_the_tagged_documents_of_the_asked_table_once_and_never_a_default_one()
    {
        var table = TableName.For(typeof(Channel));
        // The links hold a duplicate, a default channel, another tag set and another table, so
        // only Channels-1 passes every check.
        var loader = new RelatedDocumentLoader(Store(
            new RelatedDocument("Channels-1", table, "TagSets-1", "TagSet"),
            new RelatedDocument("Channels-1", table, "TagSets-1", "TagSet"),
            new RelatedDocument("Channels-DEFAULT", table, "TagSets-1", "TagSet"),
            new RelatedDocument("Channels-2", table, "TagSets-2", "TagSet"),
            new RelatedDocument("Channels-3", "Other", "TagSets-1", "TagSet")));
        var channels = Store(Channel("Channels-1"), Channel("Channels-2"), Channel("Channels-3"), Channel("Channels-DEFAULT"));

        var loaded = await loader.LoadDocumentsRelatedToTag<Channel, string>(channels, "TagSets-1", CancellationToken.None);

        Assert.Equal(new[] { "Channels-1" }, loaded.Select(c => c.Id));
    }
}
