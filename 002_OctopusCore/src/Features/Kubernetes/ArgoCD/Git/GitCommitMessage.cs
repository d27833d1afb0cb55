namespace Octopus.Core.Features.Kubernetes.ArgoCD.Git;

/// <summary>
/// The commit message a user gave for an image update: a one-line summary and an optional longer
/// body. The body also becomes the user's part of a pull request's description.
/// </summary>
public record GitCommitMessage(string Summary, string? Body);
