/*
 * Picks projects that carry secret-bearing settings for master-key processing and leaves
 * everything else to the base action.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class ProjectMasterKeyAction : AbstractMasterKeyAction<Project, string>
{
    public ProjectMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }

    protected override bool ShouldHandle(Project project)
    {
        // A sensitive template counts only if it also has a default. Git persistence settings
        // qualify on their own, and so does either feature-toggle signing key being non-null.
        return project.Templates.Any(t => t.IsSensitive() && t.HasDefault) ||
               project.PersistenceSettings is GitPersistenceSettings ||
               project.PrimaryFeatureToggleClientIdentifierSigningKey is not null ||
               project.ExpiringFeatureToggleClientIdentifierSigningKey is not null;
    }
}
