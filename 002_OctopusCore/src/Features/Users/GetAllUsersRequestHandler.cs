/*
 * Answers a request for all users by reading every user record from the read-only store, ordered
 * by username, and mapping each one to a UserResource.
 */
using System.Linq;
using Octopus.Core.Features.Users.Mapping;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Users
{
    internal class GetAllUsersRequestHandler : IHandleRequest<GetAllUsersRequest, GetAllUsersResponse>
    {
        private readonly IReadOnlyDocumentStore<User, UserId> userDocumentStore;
        private readonly ICreateUserResourceFromUser userResourceCreator;

        public GetAllUsersRequestHandler(IReadOnlyDocumentStore<User, UserId> userDocumentStore,
            ICreateUserResourceFromUser userResourceCreator)
        {
            this.userDocumentStore = userDocumentStore;
            this.userResourceCreator = userResourceCreator;
        }
        
        /// <summary>
        /// The query runs without change tracking and as split queries, sorts by username in the
        /// store and materializes the list before mapping in memory. An empty store yields an empty
        /// array.
        /// </summary>
        public async Task<GetAllUsersResponse> Handle(GetAllUsersRequest request, CancellationToken cancellationToken)
            => new GetAllUsersResponse((await userDocumentStore.Query()
                .AsNoTracking()
                .AsSplitQuery()
                .OrderBy(x => x.Username)
                .ToListAsync(cancellationToken))
                .Select(u => userResourceCreator.Create(u))
                .ToArray());
    }
}
