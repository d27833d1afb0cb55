using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    /// <summary>
    /// Records what a step wrote to the Git sources of an Argo CD application (the
    /// "argocd-files-updated" service message): for each source, by its index in the application,
    /// the commit made and the files replaced or patched in it.
    /// </summary>
    [MessageContract]
    public class UpdateArgoCDApplicationGitStateCommand : ICommand<UpdateArgoCDApplicationGitStateCommand, UpdateArgoCDApplicationGitStateResponse>, ISpaceScoped
    {
        /// <summary>
        /// Serializer
        /// </summary>
        protected UpdateArgoCDApplicationGitStateCommand()
        {
        }

        public UpdateArgoCDApplicationGitStateCommand(SpaceId spaceId, ArgoCDGatewayId gatewayId, string applicationName, List<SourceDetail> sources)
        {
            SpaceId = spaceId;
            GatewayId = gatewayId;
            ApplicationName = applicationName;
            Sources = sources;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = default!;

        [Required]
        public ArgoCDGatewayId GatewayId { get; set; } = default!;

        [Required]
        public string ApplicationName { get; set; } = default!;

        [Required]
        public List<SourceDetail> Sources { get; set; } = new();
    }

    [MessageContract]
    public class UpdateArgoCDApplicationGitStateResponse
    {
    }

    /// <summary>
    /// One Git source of an Argo CD application as the service message reports it (JSON with
    /// camel-case names): its index in the application, the commit written, and the files replaced
    /// (with their content hash) or patched (with their JSON patch).
    /// </summary>
    public class SourceDetail
    {
        [JsonPropertyName("sourceIndex")]
        public int SourceIndex { get; set; }

        [JsonPropertyName("commitSha")]
        public string CommitSha { get; set; } = default!;

        [JsonPropertyName("replacedFiles")]
        public List<FileDetail> ReplacedFiles { get; set; } = new();

        [JsonPropertyName("patchedFiles")]
        public List<FileDetail> PatchedFiles { get; set; } = new();
    }

    /// <summary>
    /// A file in a Git source and what the service message says about it: the hash of a replaced
    /// file, or the JSON patch applied to a patched one.
    /// </summary>
    public class FileDetail
    {
        [JsonPropertyName("filePath")]
        public string FilePath { get; set; } = default!;

        [JsonPropertyName("content")]
        public string Content { get; set; } = default!;
    }
}
