/*
 * Tests that the bulk delete handler filters the fetched build information by space: the store
 * returns a record that belongs to Spaces-2, the command targets Spaces-1, so no Remove call may
 * happen.
 */
using Octopus.Core.Features.BuildInformation;
using Octopus.Core.Features.BuildInformation.MessageContracts;
using Octopus.Core.Model.Packages;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Tests.Core.Features;

public class BulkDeleteBuildInformationCommandHandlerTests
{
    [Fact]
    public async Task Build_information_of_another_space_is_not_deleted()
    {
        var otherSpaceRecord = new BuildInformationPersistenceModel(new SpaceId("Spaces-2"), new BuildInformationId("BuildInformation-1"));
        var store = Substitute.For<IDocumentStore<BuildInformationPersistenceModel, string>>();
        store.TryGetManyAsync(Arg.Any<IReadOnlyCollection<string>>(), Arg.Any<CancellationToken>()).Returns([otherSpaceRecord]);

        await new BulkDeleteBuildInformationCommandHandler(store).Handle(
            new BulkDeleteBuildInformationCommand([new BuildInformationId("BuildInformation-1")], new SpaceId("Spaces-1")), CancellationToken.None);

        // DidNotReceiveWithAnyArgs checks that Remove was never called with any arguments; the
        // default values only select the overload.
        await store.DidNotReceiveWithAnyArgs().Remove(default!, default, default);
    }
}
