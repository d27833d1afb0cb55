/*
 * Abstract base for Git repository credentials; each subtype reports its Type, which is excluded
 * from JSON.
 */
using System;
using Newtonsoft.Json;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing;

public abstract record ExecutionsGitRepositoryAccessCredential
{
    [JsonIgnore]
    public abstract ExecutionsGitRepositoryAccessCredentialType Type { get; }
}
