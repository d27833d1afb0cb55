/*
 * Maps step and git-resource names to git refs given as delimited strings, then answers ref
 * lookups with those overrides. Add parses each string into one entry per step and resource pair.
 * ResolveGitRef returns the default branch when no entry exists or the stored ref is the wildcard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Git;

public class GitResourceGitRefResolver : IGitResourceGitRefResolver
{
    static readonly char[] Delimiters = new[] { ':', '=' };
    const string WildCard = "*";
    readonly Dictionary<(string ResolveActionName, string GitResourceName), GitUnknownRef> gitResourceRefs = new();

    public void Add(string gitResourceDelimitedIdentifier)
    {
        if (string.IsNullOrWhiteSpace(gitResourceDelimitedIdentifier))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(gitResourceDelimitedIdentifier));
        }

        // The first delimiter found in Delimiters order wins, so a string holding both ':' and '='
        // is split on ':'.
        char? delimiter = Delimiters.Where(gitResourceDelimitedIdentifier.Contains).Select(d => (char?)d).FirstOrDefault();
        if (delimiter is null)
        {
            throw new ArgumentException($"The gitResource argument '{gitResourceDelimitedIdentifier}' must use either the ':' or '=' delimiter.");
        }

        // RemoveEmptyEntries drops empty segments, so 'Deploy::main' splits into two parts and is
        // read as StepName:GitRef.
        var parts = gitResourceDelimitedIdentifier.Split(delimiter.Value, StringSplitOptions.RemoveEmptyEntries);

        var stepName = parts[0];
        string gitResourceName;
        string gitRef;

        switch (parts.Length)
        {
            // StepName:GitRef
            case 2:
                // A step-only entry is keyed with an empty resource name, so a lookup must pass an
                // empty name to match it.
                gitResourceName = string.Empty;
                gitRef = parts[1];
                break;
            // StepName:GitResourceName:GitRef
            case 3:
                gitResourceName = parts[1];
                gitRef = parts[2];
                break;
            default:
                throw new ArgumentException($"The gitResource argument '{gitResourceDelimitedIdentifier}' does not use the expected format of {{Step Name}}{delimiter}{{GitRef}} or {{StepName}}{delimiter}{{GitResourceName}}{delimiter}{{GitRef}}");
        }

        // Dictionary.Add throws if the same step and resource pair is added twice.
        gitResourceRefs.Add((stepName, gitResourceName), gitRef.ToGitUnknownRef());
    }

    public GitUnknownRef ResolveGitRef(string actionName, string gitResourceName, string defaultBranch)
    {
        var defaultRef = defaultBranch.ToGitUnknownRef();
        if (!gitResourceRefs.TryGetValue((actionName, gitResourceName), out var gitRef))
        {
            return defaultRef;
        }

        // A stored '*' means the default branch is used.
        return gitRef.Equals(WildCard.ToGitUnknownRef()) ? defaultRef : gitRef;
    }
}
