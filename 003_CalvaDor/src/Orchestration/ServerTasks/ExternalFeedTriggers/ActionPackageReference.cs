/*
 * Wraps a package reference with the deployment action package it belongs to. Identity fields go
 * through the base constructor; version, step-package inputs id and properties are copied
 * afterwards.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.HostServices.Model;

namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers;

public class ActionPackageReference : PackageReference
{
    public ActionPackageReference(DeploymentActionPackage deploymentActionPackage, PackageReference packageReference)
        : base(packageReference.Id, packageReference.Name, packageReference.PackageId, packageReference.FeedIdOrName, packageReference.AcquisitionLocation)
    {
        DeploymentActionPackage = deploymentActionPackage;
        Version = packageReference.Version;
        StepPackageInputsReferenceId = packageReference.StepPackageInputsReferenceId;
        // Properties are not a base constructor argument, so they are copied entry by entry once
        // construction finishes.
        foreach (var property in packageReference.Properties)
            Properties[property.Key] = property.Value;
    }

    public DeploymentActionPackage DeploymentActionPackage { get; }
}
