/*
 * Resolves the process template that a process template step points to, for a given space. For one
 * step it checks that the share record for the step's slug covers the space, then picks the newest
 * published version that matches the step's version mask, then loads the template document keyed
 * by that version. LoadProcessTemplateStepReferences does this for each template step of a
 * process, and whether the process is a runbook only changes the wording of the not-shared error.
 * TransformVersionMaskForQuery turns a mask into either the "prerelease" marker or a text prefix
 * for StartsWith. Every read from the three stores goes through AsUserWithAllPermissions.
 */
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates;

public class ProcessTemplateLoader : IProcessTemplateLoader
{
    private readonly IReadOnlyDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore;
    private readonly IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionsDocumentStore;
    private readonly IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore;
    /// <summary>
    /// {0} is filled with the step's template slug; the runbook wording below is chosen when the
    /// process is a RunbookProcess.
    /// </summary>
    private const string DeploymentNoLongerSharedError = "{0} is no longer being shared with this space.\nExisting releases can still be deployed, but future releases can’t be deployed unless the template is removed from the process.";
    private const string RunbookNoLongerSharedError = "{0} is no longer being shared with this space.\nExisting snapshots can still be run, but future snapshots can’t be run unless the template is removed from the process.";
    /// <summary>
    /// {0} is filled with the step's name, not its slug.
    /// </summary>
    private const string ProcessTemplateNotFound = "Could not find process template for step {0}";

    public ProcessTemplateLoader(
        IReadOnlyDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore,
        IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionsDocumentStore,
        IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore)
    {
        this.processTemplateDocumentStore = processTemplateDocumentStore;
        this.processTemplateVersionsDocumentStore = processTemplateVersionsDocumentStore;
        this.processTemplateShareDocumentStore = processTemplateShareDocumentStore;
    }

    /// <summary>
    /// Steps are loaded one at a time in process order and non-template steps are skipped; the
    /// first step that fails throws and no partial list is returned.
    /// </summary>
    public async Task<List<ProcessTemplateStepReference>> LoadProcessTemplateStepReferences(IProcess process, SpaceId spaceId, CancellationToken cancellationToken)
    {
        var processTemplateStepReferences = new List<ProcessTemplateStepReference>();

        var isRunbook = process is RunbookProcess;
        var processTemplateSteps = process.Steps.Where(step => step.IsProcessTemplateStep());
        foreach (var step in processTemplateSteps)
        {
            processTemplateStepReferences.Add(new ProcessTemplateStepReference(await LoadProcessTemplate(step, spaceId, isRunbook, cancellationToken), step));
        }

        return processTemplateStepReferences;
    }

    /// <summary>
    /// Throws InvalidOperationException for a non-template step, and DomainException when the share
    /// is missing or no version matches the mask.
    /// </summary>
    public async Task<ProcessTemplate> LoadProcessTemplate(DeploymentStep step, SpaceId spaceId, bool isRunbook, CancellationToken cancellationToken)
    {
        if (!step.IsProcessTemplateStep())
        {
            throw new InvalidOperationException("Attempted to load a process template from a non-process template step");
        }

        // The share is found by slug alone; if several match, whichever FirstOrDefaultAsync
        // returns is used.
        var processTemplateShare = await processTemplateShareDocumentStore
            .AsUserWithAllPermissions("Process template consumers don't require PlatformHubView")
            .Query()
            .FirstOrDefaultAsync(s => s.ProcessTemplateSlug == step.GetProcessTemplateSlug(), cancellationToken);

        // A missing share and a share that does not cover this space produce the same message.
        if (processTemplateShare == null || !processTemplateShare.IsSharedToSpace(spaceId))
        {
            throw new DomainException(GetNoLongerSharedErrorMessage(isRunbook, step.GetProcessTemplateSlug()));
        }

        // The query is not run yet; ordering newest PublishedDate first makes FirstOrDefaultAsync
        // in either branch pick the latest matching version.
        var processTemplateVersions =
            processTemplateVersionsDocumentStore
                .AsUserWithAllPermissions("Process template consumers don't require PlatformHubView")
                .Query()
                .OrderByDescending(v => v.PublishedDate)
                .Where(v => v.ProcessTemplateSlug == step.GetProcessTemplateSlug());

        ProcessTemplateVersion? processTemplateVersion;
        var processTemplateVersionMask = step.GetProcessTemplateVersionMask();
        var queryableVersionMask = TransformVersionMaskForQuery(processTemplateVersionMask);

        // The "prerelease" mask takes the newest prerelease whatever its version number.
        if (queryableVersionMask == "prerelease")
        {
            processTemplateVersion = await processTemplateVersions.Where(v => v.IsPreRelease).FirstOrDefaultAsync(cancellationToken);
        }
        else
        {
            // The mask is a plain text prefix ending at a dot when wildcards were dropped, so "1.2."
            // does not match "1.20.0"; prereleases are excluded.
            Expression<Func<ProcessTemplateVersion, bool>> versionMatching = v => v.IsPreRelease == false && v.Version.StartsWith(queryableVersionMask);

            processTemplateVersion = await processTemplateVersions
                .Where(versionMatching).FirstOrDefaultAsync(cancellationToken);
        }

        // No version matched the mask, even though the template is shared to the space.
        if (processTemplateVersion == null)
        {
            throw new DomainException(string.Format(ProcessTemplateNotFound, step.Name));
        }

        // The template document key comes from the chosen version, so the version picked above
        // decides which template content is returned.
        return await processTemplateDocumentStore.AsUserWithAllPermissions("Process template consumers don't require PlatformHubView").GetAsync(processTemplateVersion.ToProcessTemplateIdentifier(), cancellationToken);
    }

    private static string GetNoLongerSharedErrorMessage(bool isRunbook, string processTemplateSlug)
    {
        return string.Format(isRunbook ? RunbookNoLongerSharedError : DeploymentNoLongerSharedError, processTemplateSlug);
    }

    public static string TransformVersionMaskForQuery(string versionMask)
    {
        if (string.IsNullOrEmpty(versionMask))
        {
            throw new ArgumentException("No version mask provided");
        }

        if (versionMask.Equals("prerelease", StringComparison.CurrentCultureIgnoreCase))
        {
            return "prerelease";
        }

        var splitVersionMask = versionMask.Split('.');
        if (splitVersionMask.Length > 3)
        {
            throw new ArgumentException("Invalid format for version mask");
        }

        // Wildcard parts are dropped: "1.x.x" becomes "1.", "1.2.x" becomes "1.2.", and "x.x.x"
        // becomes empty, which matches every release version.
        var fixedParts = splitVersionMask.Where(part => part.ToLower() != "x").ToArray();
        var joinedMask = string.Join('.', fixedParts);
        // The trailing dot is added only when some, but not all, parts were wildcards; "1.2.3" has
        // no wildcard and comes back unchanged, without a dot.
        return fixedParts.Length > 0 && fixedParts.Length < splitVersionMask.Length ? joinedMask + "." : joinedMask;
    }
}
