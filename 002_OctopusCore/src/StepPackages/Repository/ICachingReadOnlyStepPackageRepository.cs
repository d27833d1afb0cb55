namespace Octopus.Core.StepPackages.Repository;

/// <summary>
/// The step package repository read through a memory cache of contents and of metadata, shared for
/// the server's lifetime; the step package registry reads through it.
/// </summary>
public interface ICachingReadOnlyStepPackageRepository : IReadOnlyStepPackageRepository
{
}
