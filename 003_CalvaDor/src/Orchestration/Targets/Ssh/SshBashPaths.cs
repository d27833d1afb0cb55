/*
 * Builds the remote paths for an SSH target under "$HOME/.octopus", joined with "/" and with $HOME
 * left for the remote shell to expand. With slug "web" and task id "T1", TentacleHome is
 * "$HOME/.octopus/web" and WorkingDirectory is "$HOME/.octopus/web/Work/T1". The variable files
 * live inside that working directory, which is task-specific.
 */
using Octopus.Core.Model;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.Targets.Ssh;

public class SshBashPaths : IBashPaths
{
    const string DirectorySeparator = "/";
    const string OctopusDirectory = "$HOME/.octopus";
    readonly string? slug;
    readonly ScriptTicket scriptTicket;

    public delegate SshBashPaths Factory(ScriptTicket scriptTicket, IHaveSlug slugInstance);

    public SshBashPaths(ScriptTicket scriptTicket, string slug)
    {
        this.scriptTicket = scriptTicket;
        this.slug = slug;
    }

    public SshBashPaths(ScriptTicket scriptTicket, IHaveSlug slugInstance) : this(scriptTicket, slugInstance.Slug)
    {
    }

    public virtual string TentacleHome => BuildPath(OctopusDirectory, slug);

    public virtual string TentacleApplications => BuildPath(OctopusDirectory, "Applications", slug);

    public virtual string TentacleJournal => BuildPath(TentacleHome, "DeploymentJournal.xml");

    public virtual string WorkingDirectory => BuildPath(TentacleHome, "Work", scriptTicket.TaskId);

    /// <summary>
    /// Returns the slug as given, so it can be null if a null slug was supplied.
    /// </summary>
    public string TentacleInstanceName => slug;

    public string PlatformVariablesFilename => BuildPath(WorkingDirectory, "Variables.Bash.secret");
    public string CommonVariablesFilename => BuildPath(WorkingDirectory, "Variables.secret");

    /// <summary>
    /// Joins the parts as they are, with no normalisation: "a/" and "b" give "a//b", and a null
    /// part becomes an empty segment.
    /// </summary>
    public string BuildPath(params string[] paths)
    {
        return string.Join(DirectorySeparator, paths);
    }
}
