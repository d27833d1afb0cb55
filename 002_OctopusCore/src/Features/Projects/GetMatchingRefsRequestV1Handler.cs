/*
 * Lists the Git references in a project's repository that match any of the request's patterns, and
 * returns one page of them as typed resources. Handle loads every ref and filters the whole list.
 * It then pages the filtered list with Skip and Take, so the count covers all matches while only
 * the page is converted.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Projects;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects;

public class GetMatchingRefsRequestV1Handler : IHandleRequest<GetMatchingRefsRequestV1, GetMatchingRefsResponseV1>
{
    readonly IGitRepositoryFactory gitRepositoryFactory;


    public GetMatchingRefsRequestV1Handler(IGitRepositoryFactory gitRepositoryFactory)
    {
        this.gitRepositoryFactory = gitRepositoryFactory;
    }

    public async Task<GetMatchingRefsResponseV1> Handle(GetMatchingRefsRequestV1 request, CancellationToken cancellationToken)
    {
        var repository = await gitRepositoryFactory.GetOrCreate(request.ProjectId, cancellationToken);
        var refs = await repository.ListReferences(cancellationToken);

        // A ref is kept when at least one pattern matches it. With an empty Patterns list, Any is
        // false for every ref and the result is empty.
        var allMatchingRefs = refs.Where(@ref =>
            {
                return request.Patterns.Any(pattern =>
                    GitRefRuleMatcher.Matches(pattern, @ref));
            })
            .ToList();

        // Paging runs on the already materialised matches. For example, 30 matches with Skip 20
        // and Take 10 yield matches 21 to 30, and a Skip past the end yields an empty page.
        var selectedRefs = allMatchingRefs.Skip(request.Skip).Take(request.Take);

        var resources = selectedRefs.Select<GitRef, ValidatedGitReferenceResource>(@ref =>
                {
                    // Branches and named refs get false as their third constructor argument here,
                    // not a per-project check. Any ref type other than branch, tag or named ref
                    // stops the request with an exception.
                    return @ref switch
                    {
                        GitBranch branch => new GitBranchResource(branch.ToShortName(), branch.ToCanonicalName(), false),
                        GitTag tag => new GitTagResource(tag.ToShortName(), tag.ToCanonicalName()),
                        GitNamedRef namedRef => new GitNamedRefByNameResource(namedRef.ToShortName(), namedRef.ToCanonicalName(), false),
                        _ => throw new InvalidOperationException("Unexpected reference type " + @ref.GetType().Name),
                    };
                })
                .ToList();

        // The total is the count of all matches before paging, not the size of the returned page.
        return new GetMatchingRefsResponseV1(allMatchingRefs.Count, resources);
    }
}
