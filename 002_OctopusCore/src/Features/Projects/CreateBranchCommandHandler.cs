/*
 * Handles the obsolete CreateBranchCommand. It enforces the deprecation policy, translates the
 * request into CreateBranchCommandV2 and sends that through the mediator. It then wraps the V2
 * resource in the old response type.
 */
using System;
using System.Threading.Tasks;
using Octopus.Core.Features.Deprecations.CreateBranchDeprecation;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects;

using System.Threading;

[Obsolete("Use CreateBranchCommandV2")]
public class CreateBranchCommandHandler : IHandleCommand<CreateBranchCommand, CreateBranchResponse>
{
    private readonly IMediator mediator;
    private readonly CreateBranchDeprecation deprecation;

    public CreateBranchCommandHandler(IMediator mediator, CreateBranchDeprecation deprecation)
    {
        this.mediator = mediator;
        this.deprecation = deprecation;
    }

    public async Task<CreateBranchResponse> Handle(CreateBranchCommand command, CancellationToken cancellationToken)
    {
        // Deprecation enforcement runs before any branch work, so a call rejected by it creates
        // nothing.
        await deprecation.Enforce(command, cancellationToken);

        // The new name is normalised to a short branch name, and the current branch name becomes
        // the base ref that the new branch is created from.
        var commandV2 = new CreateBranchCommandV2(
            command.SpaceId,
            command.ProjectId,
            command.NewBranchName.ToGitBranch().ToShortName(),
            command.CurrentBranchName.ToGitBranch());

        // Delegating through the mediator means the V2 handler's permission check and branch
        // creation also apply to old-style calls.
        var response = await mediator.Do(commandV2, cancellationToken);

        return new(response.Resource);
    }
}
