/*
 * Identifies a variable set by a project and a Git ref. Ordering compares ProjectId first and uses
 * GitRef only on a tie; null sorts before the id, and other identifier kinds throw. The legacy
 * string id comes from the project alone, so two refs of the same project share one legacy id.
 */
using System;
using Octopus.Core.Model.Git;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.Variables
{
    public record VariableSetGitId(ProjectId ProjectId, GitRef GitRef) : VariableSetIdentifier, IProjectGitId
    {
        public override VariableSetIdentifierType Type => VariableSetIdentifierType.Git;

        public override int CompareTo(object? obj) => obj switch
            {
                null => 1,
                VariableSetGitId dbId => ProjectId.CompareTo(dbId.ProjectId) is var c && c != 0 
                    ? c 
                    : GitRef.CompareTo(dbId.GitRef),
                _ => throw new ArgumentException("Object is not a VariableSetGitId")
            };

        public override string ToLegacyStringId() => VariableSet.GetIdStringForOwner(ProjectId.Value);
        public override string ToString() => ToLegacyStringId();
    }
}
