/*
 * Plain data shapes for per-type document counts, grouped into global, infrastructure, project and
 * library sections that a ServerDocumentCounts instance holds together. Every count is an int that
 * defaults to zero, and none of these types compute anything.
 */
namespace Octopus.Core.Features.ServerStatus;

/// <summary>
/// The null! initializers only silence nullable warnings, so a new instance has all four sections
/// null until each one is assigned.
/// </summary>
public class ServerDocumentCounts
{
    public GlobalDocumentCounts Global { get; set; } = null!;
    public InfrastructureDocumentCounts Infrastructure { get; set; } = null!;
    public ProjectDocumentCounts Project { get; set; } = null!;
    public LibraryDocumentCounts Library { get; set; } = null!;
}

public class GlobalDocumentCounts
{
    public int Spaces { get; set; }
    public int Users { get; set; }
    public int Teams { get; set; }
}

public class InfrastructureDocumentCounts
{
    public int Environments { get; set; }
    public int Tenants { get; set; }
    public int DeploymentTargets { get; set; }
    public int Workers { get; set; }
    public int WorkerPools { get; set; }
}

public class ProjectDocumentCounts
{
    public int Projects { get; set; }
    public int Releases { get; set; }
    public int Deployments { get; set; }
    public int Runbooks { get; set; }
    public int RunbookRuns { get; set; }
}

public class LibraryDocumentCounts
{
    public int Certificates { get; set; }
    public int VariableSets { get; set; }
    public int Packages { get; set; }
}
