/*
 * Space ids newly shared and newly unshared by one ShareToSpaces call.
 */
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.ProjectTemplates;
public record ShareToSpacesChanges(SpaceId[] IndividuallySharedSpaceIds, SpaceId[] IndividuallyUnsharedSpaceIds);
