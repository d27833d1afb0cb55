/*
 * Records which spaces one process template, identified by its slug, is shared to: either all
 * spaces through a flag, or an explicit set of space entries. The constructor checks the slug's
 * length. ShareToAllSpaces sets the flag and drops the set. ShareToSpaces clears the flag,
 * replaces the set with the given list and reports which spaces it added and removed.
 * IsSharedToSpace checks the flag first, then the set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.ProcessTemplates;

/// <summary>
/// Only one sharing record may exist per slug.
/// </summary>
[UniqueConstraint("ProcessTemplateShareUniquePerProcessTemplateSlug", "A process template with this slug has a sharing record.", new[] { nameof(ProcessTemplateSlug) })]
public class ProcessTemplateShare : Aggregate, IId<ProcessTemplateShareId>, IAmExcludedFromAuditFilterDocumentTypes
{
    private const int SlugMaxLength = 255; // Based on https://devblogs.microsoft.com/oldnewthing/20031118-00/?p=41783 and because windows has a "path" limit of 260 chars we have a little wiggle room
    // Entries are records, so equality is by SpaceId and the set holds at most one entry per
    // space.
    readonly HashSet<ProcessTemplateShareSpace> spaces = new();

    public ProcessTemplateShare(ProcessTemplateShareId id, string processTemplateSlug, bool sharedToAllSpaces)
    {
        Id = id;
        ProcessTemplateSlug = processTemplateSlug;
        SharedToAllSpaces = sharedToAllSpaces;
        // Validation runs after the properties are assigned, so the slug is checked against
        // SlugMaxLength.
        ValidateSlug();
    }

    public ProcessTemplateShareId Id { get; private set; }
    public string ProcessTemplateSlug { get; private set; }
    public bool SharedToAllSpaces { get; private set; }
    public IReadOnlySet<ProcessTemplateShareSpace> Spaces => spaces;

    public void ShareToAllSpaces()
    {
        SharedToAllSpaces = true;
        // Clear out individual space data, it's no longer required.
        spaces.Clear();
    }

    public bool IsSharedToSpace(SpaceId spaceId)
    {
        return SharedToAllSpaces || Spaces.Any(pts => pts.SpaceId == spaceId);
    }

    /// <summary>
    /// Share the process template to the individual spaces
    /// </summary>
    public ShareToSpacesChanges ShareToSpaces(List<SpaceId> spaceIds)
    {
        // The flag is cleared even when spaceIds is empty, which leaves the template shared to no
        // space.
        SharedToAllSpaces = false;

        var spacesRemove = new List<SpaceId>();
        var spacesAdd = new List<SpaceId>();

        // Removals are collected first and then applied with RemoveWhere, because changing the set
        // while enumerating it would throw.
        foreach (var space in Spaces)
        {
            if (!spaceIds.Contains(space.SpaceId))
            {
                spacesRemove.Add(space.SpaceId);
            }
        }

        spaces.RemoveWhere(s => spacesRemove.Contains(s.SpaceId));

        // Example: with existing {A, B} and input [B, C], A is removed and C is added, giving
        // added [C] and removed [A]. A duplicate in the input is added once, because the Any check
        // sees the earlier addition.
        foreach (var spaceId in spaceIds)
        {
            if (!Spaces.Any(pts => pts.SpaceId == spaceId))
            {
                var processTemplateShareSpace = new ProcessTemplateShareSpace(spaceId);
                spaces.Add(processTemplateShareSpace);
                spacesAdd.Add(spaceId);
            }
        }

        return new ShareToSpacesChanges(spacesAdd.ToArray(), spacesRemove.ToArray());
    }

    void ValidateSlug()
    {
        Ensure.LengthIsNotGreaterThan(ProcessTemplateSlug, SlugMaxLength, "Process template filename");
    }
}

public record ProcessTemplateShareSpace(SpaceId SpaceId);
public record ShareToSpacesChanges(SpaceId[] IndividuallySharedSpaceIds, SpaceId[] IndividuallyUnsharedSpaceIds);
