/*
 * Defines the V2 command and response for checking a Git reference on a project, plus the handler
 * that performs the check. The handler works through a fixed sequence and returns at the first
 * failure. The project must be Git-persisted, the remote must be reachable, the ref must resolve,
 * and the transaction for the resolved ref must report itself initialised. Each failure maps to
 * its own response type with a message. The initialisation failure still carries the resolved ref
 * so callers can see which ref was checked.
 */
using System;
#nullable enable
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Routes.Api;
using Octopus.Core.VersionControlSystemStorage.Git.Internals;
using Octopus.Data;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects
{
    [MessageContract]
    public class ValidateGitRefCommandV2 : ICommand<ValidateGitRefCommandV2, ValidateGitRefResponseV2>
    {
        /// <summary>
        /// Leaves the required properties unset; outside derived types, instances are built through
        /// the public constructor.
        /// </summary>
        protected ValidateGitRefCommandV2()
        {
        }

        public ValidateGitRefCommandV2(ProjectId projectId, GitUnknownRef gitRef)
        {
            ProjectId = projectId;
            GitRef = gitRef;
        }

        /// <summary>
        /// Not set by the public constructor and not read by the handler below.
        /// </summary>
        [Optional]
        public SpaceId? SpaceId { get; set; }

        [Required]
        public ProjectId ProjectId { get; set; }
        [Required]
        public GitUnknownRef GitRef { get; set; }
    }

    [MessageContract]
    public class ValidateGitRefResponseV2
    {
        protected ValidateGitRefResponseV2()
        {
        }

        public ValidateGitRefResponseV2(ValidateGitRefV2ResponseType type)
        {
            Type = type;
        }

        [Required]
        public ValidateGitRefV2ResponseType Type { get; set; }
        [Optional]
        public ValidatedGitReferenceResource? GitRef { get; set; }
        [Optional]
        public string? Message { get; set; }
    }

    public class ValidateGitRefCommandV2Handler : IHandleCommand<ValidateGitRefCommandV2, ValidateGitRefResponseV2>
    {
        private readonly IDocumentStore<Project, string> projectDocumentStore;
        private readonly IGitRepositoryFactory gitRepositoryFactory;
        private readonly IGitTransactionFactory gitTransactionFactory;

        public ValidateGitRefCommandV2Handler(IDocumentStore<Project, string> projectDocumentStore, IGitRepositoryFactory gitRepositoryFactory, IGitTransactionFactory gitTransactionFactory)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.gitRepositoryFactory = gitRepositoryFactory;
            this.gitTransactionFactory = gitTransactionFactory;
        }

        public async Task<ValidateGitRefResponseV2> Handle(ValidateGitRefCommandV2 command, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
            if (project!.PersistenceSettings is not GitPersistenceSettings)
            {
                return new ValidateGitRefResponseV2(ValidateGitRefV2ResponseType.ProjectNotVersionControlled)
                {
                    Message = $"{project.Name} is not a version controlled project"
                };
            }

            // Repository lookup is by project id only; the ref is checked against it afterwards.
            var repository = await gitRepositoryFactory.GetOrCreate(command.ProjectId, cancellationToken);

            try
            {
                // Any exception from the connectivity check is caught and reported as
                // ConnectionFailed with the exception message instead of being thrown.
                await repository!.EnsureCanConnectToRemote(cancellationToken);
            }
            catch (Exception e)
            {
                return new ValidateGitRefResponseV2(ValidateGitRefV2ResponseType.ConnectionFailed)
                {
                    Message = $"Failed to connect to git repository: {e.Message}"
                };
            }

            // A null result means the supplied name matched no ref in the repository.
            var resolvedGitRef = await repository!.ResolveGitRefOrNull(command.GitRef.Value, cancellationToken);
            if (resolvedGitRef == null)
            {
                return new ValidateGitRefResponseV2(ValidateGitRefV2ResponseType.GitRefNotFound)
                {
                    Message = $"The git ref \"{command.GitRef.Value}\" does not exist"
                };
            }

            // The transaction is scoped to the project and the resolved reference, not to the raw
            // name supplied in the command.
            var transaction = gitTransactionFactory.BeginOrAdoptExisting(new ProjectPathWithGitRef(command.ProjectId, resolvedGitRef.Reference!));

            var ocl = await transaction.IsInitialized(cancellationToken);
            // The failure's error string becomes the message, and the resolved ref is still
            // returned alongside it.
            if (ocl is IFailureResult failure)
                return new ValidateGitRefResponseV2(ValidateGitRefV2ResponseType.OclNotFound)
                    {
                        Message = failure.ErrorString,
                        GitRef = ConvertToGitRefResource(project, resolvedGitRef.Reference)
                    };
            
            // The success response carries only the ref; Message stays null.
            return new ValidateGitRefResponseV2(ValidateGitRefV2ResponseType.Success)
            {
                GitRef = ConvertToGitRefResource(project, resolvedGitRef.Reference),
            };
        }

        /// <summary>
        /// Returns null for a null ref, otherwise picks a resource by concrete type; branches and
        /// named refs also report whether they are protected for this project, and any other ref
        /// type throws InvalidOperationException.
        /// </summary>
        public ValidatedGitReferenceResource? ConvertToGitRefResource(Project project, GitRef? gitRef)
        {
            if (gitRef is null)
            {
                return null;
            }
            
            var links = GitLinksHelper.GetLinks(project, gitRef);
            return gitRef switch
            {
                GitBranch gitBranch => new GitBranchResource(gitBranch.ToShortName(), gitBranch.ToCanonicalName(),  gitBranch.IsProtectedForProject(project)){Links = links},
                GitTag gitTag => new GitTagResource(gitTag.ToShortName(), gitTag.ToCanonicalName()) {Links = links},
                GitCommit gitCommit => new GitCommitResource(gitCommit.ToShortName(), gitCommit.ToCanonicalName()) {Links = links},
                GitNamedRef namedRef => new GitNamedRefByNameResource(namedRef.ToShortName(), namedRef.ToCanonicalName(), namedRef.IsProtectedForProject(project)) {Links = links},
                _ => throw new InvalidOperationException("Unable to map response to resource")
            };
        }
    }
}
