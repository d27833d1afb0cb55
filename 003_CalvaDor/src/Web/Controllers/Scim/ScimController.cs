/*
 * Maps the SCIM 2.0 user and group endpoints, each under an identityProvider route segment, onto
 * mediator commands, with replies produced as application/scim+json. Every concrete controller
 * derives from the abstract ScimJsonController. That base class fixes the content type, hides the
 * endpoints from API exploration and routes exceptions through ScimExceptionFilter. Create actions
 * answer 201 with the Location taken from the response's Meta. Deletes and group modification
 * answer 204. Reads, user modification and replacement return the handler's response as the body.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Scim._2._0;
using Octopus.Core.Features.Scim._2._0.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Infrastructure.Scim;

namespace CalvaDor.Web.Controllers.Scim
{
    /// <summary>
    /// Catches any request under scim/ that no more specific SCIM route matched, for every HTTP
    /// verb listed on the action.
    /// </summary>
    public class ScimController : v2._0.ScimJsonController
    {
        [HttpGet]
        [HttpPost]
        [HttpPut]
        [HttpDelete]
        [HttpPatch]
        [HttpHead]
        [HttpOptions]
        [Route("scim/{*path}")]
        public void CatchAll(string path, CancellationToken cancellationToken)
        {
            // Throwing rather than returning NotFound() sends the 404 through the inherited
            // ScimExceptionFilter, the same path that handler exceptions take.
            throw new ScimException($"The SCIM endpoint '{path}' was not found.", System.Net.HttpStatusCode.NotFound);
        }
    }

    namespace v2._0
    {
        /// <summary>
        /// IgnoreApi keeps these endpoints out of API explorer output. TypeFilter creates
        /// ScimExceptionFilter through dependency injection, so the filter can take constructor
        /// dependencies; all three attributes are inherited by every derived controller.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [Produces(ContentType)]
        [TypeFilter(typeof(ScimExceptionFilter))]
        public abstract class ScimJsonController : SystemScopedApiController
        {
            /// <summary>
            /// Read by the Produces attribute above, which makes output formatting use this media
            /// type for all derived controllers.
            /// </summary>
            public const string ContentType = "application/scim+json";
        }

        public class CreateGroupController : ScimJsonController
        {
            private readonly IMediator mediator;

            public CreateGroupController(IMediator mediator)
            {
                this.mediator = mediator;
            }

            [HttpPost("scim/v2/{identityProvider}/groups")]
            public async Task<CreatedResult<CreateGroupResponse>> CreateGroup(CreateGroupCommand command, CancellationToken cancellationToken)
            {
                var response = await mediator.Do<CreateGroupCommand, CreateGroupResponse>(command, cancellationToken);
                // The null-forgiving operator assumes the handler always fills Meta.Location; the
                // full group response is also returned as the body.
                return Created(response.Meta.Location!, response);
            }
        }

        public class CreateUserController : ScimJsonController
        {
            private readonly IMediator mediator;

            public CreateUserController(IMediator mediator)
            {
                this.mediator = mediator;
            }

            [HttpPost("scim/v2/{identityProvider}/users")]
            public async Task<CreatedResult<CreateUserResponse>> CreateUser(CreateUserCommand command, string identityProvider, CancellationToken cancellationToken)
            {
                var response = await mediator.Do<CreateUserCommand, CreateUserResponse>(command, cancellationToken);
                return Created(response.Meta.Location!, response);
            }
        }

        public class DeleteGroupController : ScimJsonController
        {
            private readonly IMediator mediator;

            public DeleteGroupController(IMediator mediator)
            {
                this.mediator = mediator;
            }

            [HttpDelete("scim/v2/{identityProvider}/groups/{groupId}")]
            public async Task DeleteGroup(DeleteGroupCommand command, CancellationToken cancellationToken)
            {
                await mediator.Do<DeleteGroupCommand, DeleteGroupResponse>(command, cancellationToken);
                // The status is set only after the await, so a handler exception leaves it
                // untouched for the exception filter; with no result object, the body stays empty.
                Response.StatusCode = 204; // No content
            }
        }

        public class DeleteUserController : ScimJsonController
        {
            private readonly IMediator mediator;

            public DeleteUserController(IMediator mediator)
            {
                this.mediator = mediator;
            }

            [HttpDelete("scim/v2/{identityProvider}/users/{userId}")]
            public async Task DeleteUser(DeleteUserCommand command, string identityProvider, CancellationToken cancellationToken)
            {
                await mediator.Do<DeleteUserCommand, DeleteUserResponse>(command, cancellationToken);
                // Same pattern as DeleteGroup: 204 is set only once the delete command has
                // completed.
                Response.StatusCode = 204; // No content
            }
        }

        public class GetGroupController : ScimJsonController
        {
            private readonly IMediator mediator;

            public GetGroupController(IMediator mediator)
            {
                this.mediator = mediator;
            }

            [HttpGet("scim/v2/{identityProvider}/groups/{groupId}")]
            public async Task<GetGroupResponse> GetGroup(GetGroupCommand command, CancellationToken cancellationToken)
            {
                // Reads also go through mediator.Do with command types, whereas the runbook and
                // scheduler controllers use mediator.Request for queries.
                return await mediator.Do<GetGroupCommand, GetGroupResponse>(command, cancellationToken);
            }
        }

        public class GetGroupsController : ScimJsonController
        {
            private readonly IMediator mediator;

            public GetGroupsController(IMediator mediator)
            {
                this.mediator = mediator;
            }

            [HttpGet("scim/v2/{identityProvider}/groups")]
            public async Task<GetGroupsResponse> GetGroups(GetGroupsCommand command, CancellationToken cancellationToken)
            {
                // The whole handler response is the body, so any list envelope comes from
                // GetGroupsResponse itself.
                return await mediator.Do<GetGroupsCommand, GetGroupsResponse>(command, cancellationToken);
            }
        }

        public class GetUserController : ScimJsonController
        {
            private readonly IMediator mediator;

            public GetUserController(IMediator mediator)
            {
                this.mediator = mediator;
            }

            [HttpGet("scim/v2/{identityProvider}/users/{userId}")]
            public async Task<GetUserResponse> GetUser(GetUserCommand command, CancellationToken cancellationToken)
            {
                return await mediator.Do<GetUserCommand, GetUserResponse>(command, cancellationToken);
            }
        }

        public class GetUsersController : ScimJsonController
        {
            private readonly IMediator mediator;

            public GetUsersController(IMediator mediator)
            {
                this.mediator = mediator;
            }

            [HttpGet("scim/v2/{identityProvider}/users")]
            public async Task<GetUsersResponse> GetUsers(GetUsersCommand command, CancellationToken cancellationToken)
            {
                return await mediator.Do<GetUsersCommand, GetUsersResponse>(command, cancellationToken);
            }
        }

        public class ModifyGroupController : ScimJsonController
        {
            private readonly IMediator mediator;

            public ModifyGroupController(IMediator mediator)
            {
                this.mediator = mediator;
            }

            [HttpPatch("scim/v2/{identityProvider}/groups/{groupId}")]
            public async Task<NoContentResult> ModifyGroup(ModifyGroupCommand command, CancellationToken cancellationToken)
            {
                await mediator.Do<ModifyGroupCommand, ModifyGroupResponse>(command, cancellationToken);
                // The ModifyGroupResponse is discarded and NoContent yields 204, whereas
                // ModifyUser below returns its response as the body.
                return NoContent();
            }
        }

        public class ModifyUserController : ScimJsonController
        {
            private readonly IMediator mediator;

            public ModifyUserController(IMediator mediator)
            {
                this.mediator = mediator;
            }

            [HttpPatch("scim/v2/{identityProvider}/users/{userId}")]
            public async Task<ModifyUserResponse> ModifyUser(ModifyUserCommand command, CancellationToken cancellationToken)
            {
                // The handler's ModifyUserResponse is returned with the default 200 status.
                return await mediator.Do<ModifyUserCommand, ModifyUserResponse>(command, cancellationToken);
            }
        }

        public class ReplaceUserController : ScimJsonController
        {
            private readonly IMediator mediator;

            public ReplaceUserController(IMediator mediator)
            {
                this.mediator = mediator;
            }

            [HttpPut("scim/v2/{identityProvider}/users/{userId}")]
            public async Task<ReplaceUserResponse> ReplaceUser(ReplaceUserCommand command, string identityProvider, CancellationToken cancellationToken)
            {
                // The PUT route returns the handler's ReplaceUserResponse with the default 200
                // status.
                return await mediator.Do<ReplaceUserCommand, ReplaceUserResponse>(command, cancellationToken);
            }
        }
    }
}
